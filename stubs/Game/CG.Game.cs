namespace CG.Game
{
    public class ClientGame { }
}
