namespace CG.Game.SpaceObjects
{
    public interface IOrbitObject { }
}
