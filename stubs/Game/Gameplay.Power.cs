namespace Gameplay.Power
{
    public class PowerSystem { }
}
