namespace Gameplay.Tags
{
    public class CsTag { }
    public class StatTagCollection { }
    public interface IStatCollectionHolder { }
    public interface ITaggable { }
}
