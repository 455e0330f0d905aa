namespace Gameplay.Loot
{
    public class LootArea { }
}
