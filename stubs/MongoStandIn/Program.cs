// Stand-in for a MongoDB server used by this project's development runs and tests: it keeps
// collections in memory and speaks the wire protocol MongoDB.Driver uses. It is not a database.

using System.Runtime.InteropServices;

namespace MongoStandIn;

public static class Program
{
    // Usage: dotnet run --project stubs/MongoStandIn -- [port]   (default 27017; runs until SIGINT/SIGTERM)
    public static async Task<int> Main(string[] args)
    {
        int port = 27017;
        if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
        {
            Console.Error.WriteLine("usage: MongoStandIn [port]");
            return 2;
        }

        await using var server = new MongoServer(port);
        server.Start();
        Console.WriteLine($"MongoStandIn listening on 127.0.0.1:{server.Port}");

        var stopped = new TaskCompletionSource();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stopped.TrySetResult();
        }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        await stopped.Task;
        return 0;
    }
}
