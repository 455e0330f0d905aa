// Stand-in for VoidManager's chat command router: a command is reached by its alias from a chat
// line that begins with "/".
namespace VoidManager.Chat.Router
{
    /// <summary>A chat command; the router calls Execute with the text after the alias.</summary>
    public abstract class ChatCommand
    {
        public abstract string[] CommandAliases();
        public abstract string Description();
        public abstract void Execute(string arguments);
        public virtual string[] UsageExamples() => new string[0];
    }
}
