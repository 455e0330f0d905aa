namespace CG.Space
{
    public class OrbitObject { }
    public interface IDamageable { }
    public interface IDamageReceiver { }
    public class PlayerControlledShip { }
    public class SpaceCraft { }
}
