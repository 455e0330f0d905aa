// Stand-in for VoidManager's mod settings window entry: drawn with IMGUI while the F5 window is
// open on it.
namespace VoidManager.CustomGUI
{
    /// <summary>One page of the mod settings window.</summary>
    public abstract class ModSettingsMenu
    {
        public abstract string Name();
        public abstract void Draw();
        public virtual void OnOpen() { }
        public virtual void OnClose() { }
    }
}
