namespace Gameplay.Quests
{
    public class QuestAssetRef { }
    public class QuestTable { }
}
