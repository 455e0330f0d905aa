namespace CG.Input
{
    public interface IShowCursorSource { }
}
