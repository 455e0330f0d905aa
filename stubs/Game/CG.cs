namespace CG
{
    public class AbstractCloneStarObject { }
}
