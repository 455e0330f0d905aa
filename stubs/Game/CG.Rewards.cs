namespace CG.Rewards
{
    public class RewardModel { }
}
