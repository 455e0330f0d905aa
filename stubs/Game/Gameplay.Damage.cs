namespace Gameplay.Damage
{
    public class DamageType { }
    public class DefenseType { }
    public class BufferedEvents { public static class Impacts { public enum ImpactSize { Small, Medium, Large } } }
    public class DamageTypesTable { }
}
