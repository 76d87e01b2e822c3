// Host program: starts a session and runs typed commands from a script file or standard input, printing what each prints beside the log.
using System.IO;

namespace Host
{
    public static class Program
    {
        /// <summary>dotnet run --project stubs/Host -- [--dir DIR] [--headless] [--no-jotunn] [--archery] [--plugin PATH] [script]</summary>
        public static int Main(string[] args)
        {
            SessionOptions options = SessionOptions.Parse(args, out string script);
            TextReader input = script != null ? new StreamReader(script) : System.Console.In;
            bool echo = script != null || System.Console.IsInputRedirected;
            using (var session = new Session(options))
            {
                string line;
                while ((line = input.ReadLine()) != null)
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
    }
}
