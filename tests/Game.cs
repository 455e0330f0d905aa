using System.Linq;
using VoidGuns.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoidGuns.Tests
{
    /// <summary>The one game every test runs in: the plug-in loads once per process.</summary>
    internal static class Game
    {
        public static Host Host => Host.Start();

        /// <summary>The lines a typed line printed, joined.</summary>
        public static string Do(string line) => string.Join("\n", Host.Do(line));
    }
}
