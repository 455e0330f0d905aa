namespace Opsive.Shared.Input
{
    public class PlayerInput { }
}
