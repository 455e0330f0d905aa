namespace CG.GameLoopStateMachine.GameStates
{
    public class GSEndSession { public void OnEnter() { } }
}
