/*
 * Elements form a tree through Add, Insert and RemoveFromHierarchy, searched depth first by
 * Descendants and Q; styles only store values, and scheduled actions wait in one shared list until
 * the host's RunDue call finds them due.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Stand-in for Unity's UI Toolkit: a tree of elements with names, classes, text and the style
// values the callers set. Nothing is laid out or drawn; the host clicks a Button (or a clickable
// element) by its text, which runs its handlers.
namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && this == o;
        public override int GetHashCode() => value.GetHashCode();
    }

    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleFloat(float v) { value = v; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleBackground
    {
        public Texture2D texture { get; }
        public StyleBackground(Texture2D v) { texture = v; }
        public StyleBackground(Sprite v) { texture = v != null ? v.texture : null; }
    }

    /// <summary>
    /// IStyle is a class here, not the interface that UI Toolkit declares.
    /// </summary>
    public class IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleFloat opacity { get; set; } = 1f;
        public StyleFloat fontSize { get; set; }
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem ExecuteLater(long delayMs);
    }

    public sealed class IVisualElementScheduler
    {
        private sealed class Item : IVisualElementScheduledItem
        {
            internal Action Action;
            public IVisualElementScheduledItem ExecuteLater(long delayMs)
            {
                Action action = Action;
                Pending.Add((Time.unscaledTime + delayMs / 1000f, action));
                return this;
            }
        }

        internal static readonly List<(float At, Action Action)> Pending = new List<(float, Action)>();

        /// <summary>
        /// Execute alone only wraps the action and never queues it here, so it runs only after
        /// ExecuteLater; in UI Toolkit, Execute by itself schedules the action to run.
        /// </summary>
        public IVisualElementScheduledItem Execute(Action timerUpdateEvent) => new Item { Action = timerUpdateEvent };

        /// <summary>Runs the scheduled actions that are due; the host calls it each frame.</summary>
        public static void RunDue()
        {
            foreach (var p in Pending.Where(p => p.At <= Time.unscaledTime).ToArray())
            {
                Pending.Remove(p);
                p.Action();
            }
        }
    }

    /// <summary>The root a tree hangs from once attached to a document.</summary>
    public class IPanel { }

    public class VisualElement
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        internal IPanel ownPanel;

        public string name { get; set; } = "";
        public bool focusable { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public IStyle style { get; } = new IStyle();
        public VisualElement parent { get; private set; }
        public IPanel panel => ownPanel ?? parent?.panel;
        public IVisualElementScheduler schedule { get; } = new IVisualElementScheduler();
        public IEnumerable<VisualElement> Children() => children.ToArray();
        public int childCount => children.Count;

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            children.Add(child);
        }

        public void Insert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            children.Insert(Mathf.Clamp(index, 0, children.Count), child);
        }

        public int IndexOf(VisualElement element) => children.IndexOf(element);

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public void Clear()
        {
            foreach (VisualElement c in children) c.parent = null;
            children.Clear();
        }

        public void SetEnabled(bool value) => enabledSelf = value;
        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public IEnumerable<string> GetClasses() => classes.ToArray();

        /// <summary>This element and all below it, depth first.</summary>
        public IEnumerable<VisualElement> Descendants()
        {
            yield return this;
            foreach (VisualElement c in children.ToArray())
                foreach (VisualElement d in c.Descendants()) yield return d;
        }

        /// <summary>Shown: neither it nor a parent is set to display none or hidden.</summary>
        public bool Shown => style.display.value != DisplayStyle.None && style.visibility.value != Visibility.Hidden && (parent == null || parent.Shown);

        public T Q<T>(string name = null) where T : VisualElement
            => Descendants().OfType<T>().FirstOrDefault(e => name == null || e.name == name);

        public VisualElement Q(string name = null) => Q<VisualElement>(name);
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement { }

    /// <summary>
    /// Click checks only this button's own enabled flag, so a button under a disabled parent still
    /// runs its handlers; in UI Toolkit a disabled ancestor disables the button too.
    /// </summary>
    public class Button : TextElement
    {
        public event Action clicked;

        /// <summary>A click, as the pointer would make one; a disabled button ignores it.</summary>
        public void Click() { if (enabledSelf) clicked?.Invoke(); }
    }

    public class ScrollView : VisualElement { }

    public class TemplateContainer : VisualElement { }

    /// <summary>A UI asset: each Instantiate builds a fresh copy of its tree.</summary>
    public class VisualTreeAsset : Object
    {
        private readonly Func<TemplateContainer> build;
        public VisualTreeAsset(Func<TemplateContainer> build) { this.build = build; }
        public TemplateContainer Instantiate() => build();
    }

    /// <summary>A screen of UI: the component that holds a tree.</summary>
    public class UIDocument : MonoBehaviour
    {
        private VisualElement root;

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null) root = new VisualElement { name = name, ownPanel = new IPanel() };
                return root;
            }
        }
    }
}
