namespace CG.Client.Combat
{
    public interface IHitReceiver { }
}
