namespace CG.Game.Player
{
    public class Player { }
    public class LocalPlayer { }
    public class CustomCharacterHealth { }
    public class RemotePlayerOutline { }
}
