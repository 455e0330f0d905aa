namespace Gameplay.CompositeWeapons
{
    public class AreaWeaponProjectile { }
    public class CompositeWeaponData { }
}
