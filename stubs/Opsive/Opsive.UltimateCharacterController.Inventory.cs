namespace Opsive.UltimateCharacterController.Inventory
{
    public class Inventory { }
}
