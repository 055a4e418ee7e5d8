// Stand-in for a ClickHouse server used by this project's development runs and tests: it speaks the
// ClickHouse HTTP interface and lets DuckDB (in memory) do the query work. It is not a database.
namespace ClickHouseStandIn;

internal static class Program
{
    // dotnet run --project stubs/ClickHouseStandIn -- [port]; runs until killed.
    private static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8123;
        using var server = new ClickHouseServer(port);
        server.Start();
        Console.WriteLine($"ClickHouseStandIn listening on 127.0.0.1:{server.Port}");
        await Task.Delay(Timeout.Infinite);
    }
}
