namespace Opsive.UltimateCharacterController.Traits
{
    public class Attribute { }
}
