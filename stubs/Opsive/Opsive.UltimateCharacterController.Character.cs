namespace Opsive.UltimateCharacterController.Character
{
    public class CharacterIK { }
}
