namespace Opsive.UltimateCharacterController.Objects.CharacterAssist
{
    public class AbilityIKTarget { }
}
