// Stand-in for the records service, the outside server that Provisioning, GetItemDetails,
// GrantAccess and RemoveAccess post to. Start: dotnet run --project stubs/RecordsService -- <prefix> <api key>
using System;
using System.Threading;

namespace RecordsService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: RecordsService <prefix such as http://127.0.0.1:5080/> <api key>");
                return 2;
            }

            using (var server = new RecordsServer(args[0], args[1]))
            {
                server.Start();
                Console.WriteLine($"Records service listening on {args[0]}; stop it with Ctrl+C.");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
