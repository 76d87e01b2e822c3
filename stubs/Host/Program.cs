// Host program: starts a session and runs typed commands from a script file or standard input, printing what each prints beside the log.
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Host
{
    public static class Program
    {
        /// <summary>dotnet run --project stubs/Host -- [--dir DIR] [--headless] [--no-jotunn] [--archery] [--plugin PATH] [--server PORT | --connect PORT] [--character NAME] [script]</summary>
        public static int Main(string[] args)
        {
            SessionOptions options = SessionOptions.Parse(args, out string script);
            TextReader input = script != null ? new StreamReader(script) : System.Console.In;
            bool echo = script != null || System.Console.IsInputRedirected;
            using (var session = new Session(options))
            {
                string line;
                while ((line = options.Networked ? Next(input, session) : input.ReadLine()) != null)
                {
                    string command = line.Trim();
                    if (command.Length == 0 || command.StartsWith("#")) continue;
                    if (echo) System.Console.WriteLine("> " + command);
                    string output;
                    try
                    {
                        output = session.Run(command);
                    }
                    catch (System.Exception error)
                    {
                        // A mistyped command (a bad key name, a missing number) is reported and the session goes on.
                        output = "error: " + error.Message;
                    }
                    if (output.Length > 0) System.Console.WriteLine(output);
                    if (command == "quit") break;
                }
            }
            return 0;
        }

        private static BlockingCollection<string> lines;

        /// <summary>The next command of a networked session: the game runs on while none is typed, so the other host is answered.</summary>
        private static string Next(TextReader input, Session session)
        {
            if (lines == null)
            {
                lines = new BlockingCollection<string>();
                new Thread(() =>
                {
                    string read;
                    while ((read = input.ReadLine()) != null) lines.Add(read);
                    lines.CompleteAdding();
                }) { IsBackground = true }.Start();
            }
            string line;
            while (!lines.TryTake(out line))
            {
                if (lines.IsCompleted) return null;
                session.Frames(1);
            }
            return line;
        }
    }
}
