namespace UI.Core
{
    public class CraftableDataList { }
}
