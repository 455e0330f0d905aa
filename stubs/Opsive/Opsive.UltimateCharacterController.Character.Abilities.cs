namespace Opsive.UltimateCharacterController.Character.Abilities
{
    public class Ability { public virtual bool CanStartAbility() => true; }
    public class SpeedChangeToggle { }
}
