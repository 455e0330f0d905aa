namespace FMOD.Studio
{
    public struct EventInstance { }
    public enum STOP_MODE { }
}
