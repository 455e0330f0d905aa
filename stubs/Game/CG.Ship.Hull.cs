namespace CG.Ship.Hull
{
    public class AbstractDoor { }
}
