namespace Gameplay.SpacePlatforms
{
    public class MovingSpacePlatform { }
    public class SpacePlatformPoweredLight { }
    public class SpacePlatformPoweredDoor { }
    public class SpacePlatform { }
}
