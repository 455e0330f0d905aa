namespace CG.Profile
{
    public enum EPlayerRole { }
    public class PerkLoadout { }
    public class PlayerRewardsCollection { public void AddItem(CG.Rewards.RewardModel reward) { } }
    public class PlayerProfile { }
}
