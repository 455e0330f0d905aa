namespace CG.Client.Ship.Interactions
{
    public class CarryableInteract : Opsive.UltimateCharacterController.Character.Abilities.Ability
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartInteraction(CG.Objects.AbstractInteractable interactable) { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartThrow() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void EndThrow() { }
    }
    public class TakeoverChair { }
    public class Lever { }
    public class ExtruderLever { }
}
