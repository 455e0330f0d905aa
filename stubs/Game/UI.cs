using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Stand-in for the game's UI: HUD panels (each a UI document with the elements the code looks up
// by field name), the escape menu, the fabricator terminal, markers and the galaxy map's card
// elements.
namespace UI.Core
{
    /// <summary>One craftable entry of a fabricator list.</summary>
    public class CraftableItem
    {
        public ResourceAssets.CraftableItemRef CraftItemRef;
        public GUIDUnion AssetGuid => CraftItemRef != null ? CraftItemRef.AssetGuid : default;
    }

    /// <summary>A fabricator tier's list: its static entries and the ones added while the game runs.</summary>
    public class CraftableDataList
    {
        public List<CraftableItem> StaticCraftables = new List<CraftableItem>();
        private List<CraftableItem> runtimeCraftables = new List<CraftableItem>();

        public IEnumerable<CraftableItem> Craftables => runtimeCraftables.Count > 0 ? runtimeCraftables : StaticCraftables;

        public void ResetRuntimeData() => runtimeCraftables = new List<CraftableItem>(StaticCraftables);
        public void AddRuntimeCraftable(CraftableItem item) => runtimeCraftables.Add(item);
    }

    public class FabricatorTier
    {
        public CraftableDataList CraftableDataList;
    }

    public class FabricatorUpgradeData
    {
        public List<FabricatorTier> FabricatorTiers = new List<FabricatorTier>();
    }

    /// <summary>The table of runtime asset data: the fabricator tiers of each ship.</summary>
    public class RuntimeAssetTable
    {
        public FabricatorUpgradeData SurvivorFabricatorData = new FabricatorUpgradeData();
        public FabricatorUpgradeData EndlessFabricatorData = new FabricatorUpgradeData();

        /// <summary>What the endless run awards at each sector's end.</summary>
        public List<GUIDUnion> EndlessRewards = new List<GUIDUnion>();
    }
}

namespace UI.Core.Audio
{
    /// <summary>A clickable card element.</summary>
    public class SelectableVE : VisualElement
    {
        public event Action OnClick;
        public bool Selected { get; private set; }
        public void Select() => Selected = true;
        public void Unselect() => Selected = false;
        public void Click() => OnClick?.Invoke();
    }

    /// <summary>Hooks the UI sounds to an element.</summary>
    public static class UIAudioProvider
    {
        public static void AddSounds(VisualElement element, string set) { }
    }
}

namespace UI.MainHUD
{
    /// <summary>A HUD panel: a UI document with a container element.</summary>
    public class HudPanel : UIDocument
    {
        protected VisualElement container;

        protected virtual void Awake()
        {
            container = new VisualElement { name = GetType().Name };
            rootVisualElement.Add(container);
        }
    }

    /// <summary>The hover panel, and the carried-item panel (its card and keys) while something is carried.</summary>
    public class ContextInfoDisplay : HudPanel
    {
        private VisualElement carryableContainer;
        private Label carried;
        private CG.Objects.CarryableObject shown;

        protected override void Awake()
        {
            base.Awake();
            carryableContainer = new VisualElement { name = "carryable" };
            carryableContainer.Add(carried = new Label { name = "carried" });
            carryableContainer.Add(new Label { name = "keys", text = "[Q] Drop  [LMB hold] Throw" });
            container.Add(carryableContainer);
            carryableContainer.style.display = DisplayStyle.None;
        }

        private void Update()
        {
            var payload = CG.Game.Player.LocalPlayer.Instance != null ? CG.Game.Player.LocalPlayer.Instance.Payload : null;
            if (payload == shown) return;
            shown = payload;
            carried.text = payload != null ? "Carrying " + payload.name : "";
            carryableContainer.style.display = payload != null ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public class ReticleDisplayHUD : HudPanel
    {
        private VisualElement reticle;

        protected override void Awake()
        {
            base.Awake();
            reticle = new VisualElement { name = "reticle" };
            container.Add(reticle);
        }
    }

    public class MissionListUIController : HudPanel { }
    public class ShipInfoHUD : HudPanel { }
    public class JetpackHUD : HudPanel { }

    /// <summary>The escape menu, with its leave button.</summary>
    public class EscapeMenu : MonoBehaviour
    {
        public UIDocument UIDoc;

        private void Awake()
        {
            UIDoc = gameObject.AddComponent<UIDocument>();
            var list = new VisualElement { name = "menu" };
            list.Add(new Button { name = "button_resume", text = "RESUME" });
            var leave = new Button { name = "button_main_menu", text = "LEAVE" };
            leave.AddToClassList("menu-button");
            list.Add(leave);
            UIDoc.rootVisualElement.Add(list);
            UIDoc.rootVisualElement.style.display = DisplayStyle.None;
        }

        /// <summary>The menu opens.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnEnter() => UIDoc.rootVisualElement.style.display = DisplayStyle.Flex;

        public void OnExit() => UIDoc.rootVisualElement.style.display = DisplayStyle.None;

        /// <summary>Escape opens and closes it.</summary>
        private void Update()
        {
            if (!UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.Escape].wasPressedThisFrame) return;
            if (UIDoc.rootVisualElement.style.display.value == DisplayStyle.None) OnEnter();
            else OnExit();
        }
    }

    /// <summary>The stack of open menu screens.</summary>
    public class MenuScreenController
    {
        public static MenuScreenController Instance { get; set; }
        public void CloseTop(bool playSound) => UnityEngine.Object.FindObjectOfType<EscapeMenu>()?.OnExit();
    }

    /// <summary>The crew's name tags.</summary>
    public class PlayerMarkerProvider : MonoBehaviour
    {
        private Dictionary<CG.Game.Player.Player, VisualElement> _nameMarkers = new Dictionary<CG.Game.Player.Player, VisualElement>();
        private UIDocument doc;

        private void Awake() { doc = gameObject.AddComponent<UIDocument>(); }

        /// <summary>Each other player gets a name tag.</summary>
        private void Update()
        {
            foreach (var player in FindObjectsOfType<CG.Game.Player.Player>())
            {
                if (player is CG.Game.Player.LocalPlayer || _nameMarkers.ContainsKey(player)) continue;
                var tag = new VisualElement { name = "nametag" };
                var label = new Label { text = player.name };
                tag.Add(label);
                doc.rootVisualElement.Add(tag);
                _nameMarkers[player] = label;
            }
        }
    }

    /// <summary>The co-op crew panel.</summary>
    public class CoopBuddiesPanel : MonoBehaviour
    {
        private Dictionary<CG.Game.Player.Player, object> view = new Dictionary<CG.Game.Player.Player, object>();
    }
}

namespace UI.ObjectMarker
{
    public class ObjectMarkerData
    {
        public enum EMarkerType { BlueCrew, RedCrew, GreenCrew, PinkCrew, PurpleCrew, YellowCrew, OrangeCrew, TealCrew, Observatory, Bed, MainCrewCapsule }
    }

    /// <summary>The markers shown over objects, by type.</summary>
    public class ObjectMarkerViewer : MonoBehaviour
    {
        public static ObjectMarkerViewer Instance { get; private set; }
        public readonly HashSet<ObjectMarkerData.EMarkerType> Hidden = new HashSet<ObjectMarkerData.EMarkerType>();

        private void Awake() { Instance = this; }

        public void ToggleMarkerTypeVisibility(ObjectMarkerData.EMarkerType type, bool visible)
        {
            if (visible) Hidden.Remove(type);
            else Hidden.Add(type);
        }
    }
}

namespace UI.Fabricator
{
    /// <summary>A fabricator terminal: its list of entries.</summary>
    public class FabricatorTerminal : MonoBehaviour
    {
        public CG.Ship.Modules.FabricatorData Data = new CG.Ship.Modules.FabricatorData();
    }
}

namespace UI.Ping
{
    /// <summary>An object the crew can ping.</summary>
    public class PingableItem : MonoBehaviour { }
}

namespace Client.Player.Interactions
{
    /// <summary>The hover text of an object: icon, header and body.</summary>
    public class ContextInfo
    {
        public Sprite Icon;
        public string HeaderText;
        public string BodyText;

        public static ContextInfo Create(Sprite icon, string header, string body) => new ContextInfo { Icon = icon, HeaderText = header, BodyText = body };
    }

    /// <summary>The hover text as shown.</summary>
    public class ContextInfoViewModel
    {
        public string Header;
        public string Body;
    }

    /// <summary>Changes the shown hover text.</summary>
    public abstract class ContextInfoModifier
    {
        public virtual float ContinuousRefreshInterval => 0f;
        public virtual void Init(GameObject go) { }
        public abstract void Modify(ContextInfoViewModel c);
    }

    /// <summary>The hover text of an object, with its modifiers applied.</summary>
    public class ContextInfoProvider : MonoBehaviour
    {
        private bool overrideContextInfo;
        private ContextInfo overridenContextInfo;
        public List<ContextInfoModifier> Modifiers = new List<ContextInfoModifier>();

        /// <summary>What the hover panel shows for this object.</summary>
        public ContextInfoViewModel Show()
        {
            ContextInfo info = overrideContextInfo ? overridenContextInfo : null;
            if (info == null)
            {
                var obj = GetComponentInParent<CG.AbstractCloneStarObject>();
                if (obj != null && ResourceAssets.CloneStarObjectContainer.Instance.TryGetByGuid(obj.ContainerGuid, out var def)) info = def.ContextInfo;
            }
            var view = new ContextInfoViewModel { Header = info?.HeaderText ?? name, Body = info?.BodyText ?? "" };
            foreach (ContextInfoModifier m in Modifiers) m.Modify(view);
            return view;
        }
    }
}

namespace CG.Client.UserData
{
    /// <summary>The game's rich-text tags turned into display markup.</summary>
    public static class TextTags
    {
        public static string ReplaceTagsInString(this string text)
            => System.Text.RegularExpressions.Regex.Replace(text, "<(/?)(negative|warning|positive)>", m => m.Groups[1].Value.Length > 0 ? "</color>" : "<color=" + m.Groups[2].Value + ">");
    }
}
