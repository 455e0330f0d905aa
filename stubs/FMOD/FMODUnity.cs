namespace FMODUnity
{
    public struct EventReference { }
    public static class RuntimeManager { }
    public static class RuntimeUtils { }
    public class StudioEventEmitter { }
}
