namespace Opsive.UltimateCharacterController.Items
{
    public class CharacterItem { }
}
