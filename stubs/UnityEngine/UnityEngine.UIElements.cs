namespace UnityEngine.UIElements
{
    public class VisualElement { }
    public class Button { }
    public class Label { }
    public class ScrollView { }
    public enum DisplayStyle { }
}
