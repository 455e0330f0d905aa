using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidManager.CustomGUI;

// Stand-in for VoidManager's mod settings window: F5 opens it with a button per registered
// settings menu; the chosen menu draws itself every frame through GUILayout until the window
// closes (F5 or "Close"), which calls its OnClose.
namespace VoidManager
{
    public class SettingsWindow : MonoBehaviour
    {
        public static SettingsWindow Instance { get; private set; }
        public bool Open { get; private set; }
        public ModSettingsMenu Shown { get; private set; }

        internal static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("VoidManager_SettingsWindow");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<SettingsWindow>();
        }

        private void Update()
        {
            if (Keyboard.current[Key.F5].wasPressedThisFrame) { if (Open) Close(); else Open = true; }
        }

        private void Close()
        {
            Open = false;
            Shown?.OnClose();
            Shown = null;
        }

        private void OnGUI()
        {
            if (!Open) return;
            GUILayout.BeginArea(new Rect(100, 80, 900, 900));
            GUILayout.Label("<b>Mod Settings</b>");
            GUILayout.BeginHorizontal();
            foreach (ModSettingsMenu menu in Registry.SettingsMenus)
                if (GUILayout.Button(menu.Name()) && Shown != menu)
                {
                    Shown?.OnClose();
                    Shown = menu;
                    menu.OnOpen();
                }
            if (GUILayout.Button("Close")) { Close(); GUILayout.EndHorizontal(); GUILayout.EndArea(); return; }
            GUILayout.EndHorizontal();
            Shown?.Draw();
            GUILayout.EndArea();
        }
    }
}
