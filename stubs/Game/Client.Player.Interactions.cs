namespace Client.Player.Interactions
{
    public class ContextInfoViewModel { }
    public class ContextInfoProvider { }
    public abstract class ContextInfoModifier { public virtual float ContinuousRefreshInterval => 0f; public virtual void Init(UnityEngine.GameObject go) { } public abstract void Modify(ContextInfoViewModel c); }
    public class ContextInfo { }
}
