namespace CG.Ship.Object
{
    public enum ResourceType { }
}
