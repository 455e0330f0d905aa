// Stand-in for VoidManager (the game's plug-in framework): the plug-in's registration record.
namespace VoidManager
{
    /// <summary>A mod's registration with VoidManager: who made it and where it may be used.</summary>
    public abstract class VoidPlugin
    {
        public virtual MPModChecks.MultiplayerType MPType => MPModChecks.MultiplayerType.Hidden;
        public virtual string Author => string.Empty;
        public virtual string Description => string.Empty;
    }
}

namespace VoidManager.MPModChecks
{
    /// <summary>Which sessions a mod may take part in.</summary>
    public enum MultiplayerType { Hidden, Client, Host, All }
}
