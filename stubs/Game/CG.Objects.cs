namespace CG.Objects
{
    public class CarryableObject : UnityEngine.MonoBehaviour { public void SetHighlightEnabled(bool enabled) { } }
    public class CarryablesSocket : UnityEngine.MonoBehaviour { public bool DoesAccept(CarryableObject carryable) => true; }
    public class AbstractInteractable { }
    public class Grabbable { }
}
