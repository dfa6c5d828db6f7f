// Stand-in for a MongoDB server (none is served for these machines): speaks the wire protocol on
// loopback and keeps its databases in memory. Usage: MongoStandIn --port 27018 [--seed seed.json]
using System;
using System.Threading;

namespace MongoStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = int.Parse(Argument(args, "--port") ?? "27018");
            var server = new StandInServer(Argument(args, "--seed"));
            server.Start(port);
            Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{port}");
            Thread.Sleep(Timeout.Infinite);
        }

        private static string Argument(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
