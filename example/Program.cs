using System;

namespace VoidGuns.Example
{
    /// <summary>
    /// The example host: starts the game with the plug-in, then carries out each line read from
    /// standard input (a file of lines can be piped in) until "quit" or the end of input.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = Host.Start(args.Length > 0 ? args[0] : null);
            Console.WriteLine("Ready. " + host.Status());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                host.Do(line);
                if (line.Trim() == "quit") break;
            }
        }
    }
}
