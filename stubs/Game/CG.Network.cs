namespace CG.Network
{
    public static class ObjectFactory { }
}
