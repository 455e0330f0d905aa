namespace UI.Core.Audio
{
    public class SelectableVE { }
}
