namespace CG.Client.Audio
{
    public class Music { }
    public class VoiceController { }
}
