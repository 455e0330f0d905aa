namespace FMOD
{
    public struct Sound { }
    public struct Channel { }
    public struct ChannelGroup { }
    public enum RESULT { }
}
