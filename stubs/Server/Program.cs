// Stand-in for the add-in's spell-check server: the command line.
using System;
using System.Threading;

namespace DraroLio.Stubs.Server
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length == 0 || !int.TryParse(args[0], out port))
            {
                Console.WriteLine("usage: Server.exe PORT [--guest-limit N] [--user-limit N] [--update VERSION FILE]");
                return 2;
            }
            var server = new SpellServer(port);
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--guest-limit") server.GuestLimit = int.Parse(args[++i]);
                else if (args[i] == "--user-limit") server.UserLimit = int.Parse(args[++i]);
                else if (args[i] == "--update") { server.UpdateVersion = args[++i]; server.UpdateFile = System.IO.Path.GetFullPath(args[++i]); }
            }
            server.Start();
            Console.WriteLine(server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
