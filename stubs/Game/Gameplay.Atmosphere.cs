namespace Gameplay.Atmosphere
{
    public class RoomPoint { }
}
