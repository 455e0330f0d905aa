/*
 * Identity constants for the plugin: its unique ID, display name and version.
 */
namespace VoidGuns
{
    /// <summary>Plugin metadata constants.</summary>
    internal static class MyPluginInfo
    {
        public const string GUID = "VoidGuns";
        public const string Name = "Void Guns";
        public const string Version = "0.5.1";
    }
}
