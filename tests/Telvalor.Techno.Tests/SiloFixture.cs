/*
 * Starts local MongoDB and ClickHouse servers on free ports, then deploys a one-silo TestCluster
 * configured by Program.ConfigureSilo and pointed at them through in-memory settings. The xUnit
 * collection below makes one fixture instance serve every test class marked silo. ClickHouse
 * traffic passes through TcpRelay, so a test can cut the database by setting ClickHouseDown, while
 * MongoDB is reached directly. The remaining types are test helpers: StreamProbe collects stream
 * items, Eventually polls conditions, and Make builds variables, handlers, values and basic
 * objects.
 */
using System.Net;
using System.Net.Sockets;
using ClickHouseStandIn;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoStandIn;
using Orleans.Hosting;
using Orleans.Runtime;
using Orleans.Streams;
using Orleans.TestingHost;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Basic;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Handler;
using Telvalor.Techno.Contracts.Variable;

namespace Telvalor.Techno.Tests;

/// <summary>
/// The stand-ins on free ports and one silo configured by Program.ConfigureSilo, shared by the tests.
/// </summary>
public sealed class SiloFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system pick a free port; the chosen port is read back from Port.
    /// </summary>
    private readonly MongoServer _mongo = new(0);
    private readonly ClickHouseServer _clickHouse = new(0);
    private TcpRelay _clickHouseRelay = null!;

    public TestCluster Cluster { get; private set; } = null!;
    public IClusterClient Client => Cluster.Client;
    /// <summary>
    /// The cast holds because TestCluster runs this silo in the test process, which lets tests
    /// resolve the silo's own services.
    /// </summary>
    public IServiceProvider SiloServices => ((InProcessSiloHandle)Cluster.Primary).SiloHost.Services;

    /// <summary>
    /// While true, the silo can't reach ClickHouse.
    /// </summary>
    public bool ClickHouseDown { set => _clickHouseRelay.Down = value; }

    public async Task InitializeAsync()
    {
        _mongo.Start();
        _clickHouse.Start();
        // Must exist before the settings below, which point Historian at the relay's port rather
        // than at ClickHouse's.
        _clickHouseRelay = new TcpRelay(_clickHouse.Port);
        var builder = new TestClusterBuilder(1);
        // The history test's failed-write scenario relies on a buffer queue of 1.
        builder.ConfigureHostConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Historian:ConnectionString"] = $"Host=127.0.0.1;Port={_clickHouseRelay.Port}",
            ["Historian:InMemoryBufferQueueSize"] = "1",
            ["Mongo:ConnectionString"] = $"mongodb://127.0.0.1:{_mongo.Port}",
            ["Mongo:Database"] = "techno"
        }));
        // TestCluster creates both configurators from their types; the silo side reuses the
        // program's own setup.
        builder.AddSiloBuilderConfigurator<SiloConfigurator>();
        builder.AddClientBuilderConfigurator<ClientConfigurator>();
        Cluster = builder.Build();
        await Cluster.DeployAsync();
    }

    public async Task DisposeAsync()
    {
        // Silos stop before the relay and servers go away, so the silo shuts down while its
        // databases are still reachable.
        await Cluster.StopAllSilosAsync();
        await Cluster.DisposeAsync();
        _clickHouseRelay.Dispose();
        _clickHouse.Dispose();
        await _mongo.DisposeAsync();
    }

    /// <summary>
    /// Collects what is published on a stream from now on.
    /// </summary>
    public async Task<StreamProbe<T>> Listen<T>(string streamNamespace, Guid key)
    {
        var probe = new StreamProbe<T>();
        // Subscribes through the client's memory stream provider; the probe sees only items
        // published after subscription.
        await Client.GetStreamProvider("StreamProvider").GetStream<T>(StreamId.Create(streamNamespace, key)).SubscribeAsync(probe);
        return probe;
    }

    private sealed class SiloConfigurator : ISiloConfigurator
    {
        public void Configure(ISiloBuilder siloBuilder) => Program.ConfigureSilo(siloBuilder);
    }

    private sealed class ClientConfigurator : IClientBuilderConfigurator
    {
        public void Configure(IConfiguration configuration, IClientBuilder clientBuilder)
        {
            // Registered under the same name, StreamProvider, that Listen uses.
            clientBuilder.AddMemoryStreams("StreamProvider");
            Program.AddErrorSerialization(clientBuilder.Services);
        }
    }
}

/// <summary>
/// Every class marked Collection("silo") shares this one fixture, and xUnit runs the tests of one
/// collection one after another rather than in parallel.
/// </summary>
[CollectionDefinition("silo")]
public class SiloCollection : ICollectionFixture<SiloFixture>
{
}

/// <summary>
/// OnNextAsync can run while a test reads, so adding and Snapshot's copy lock the same list;
/// completion and errors are ignored.
/// </summary>
public sealed class StreamProbe<T> : IAsyncObserver<T>
{
    public List<T> Items { get; } = new();

    public Task OnNextAsync(T item, StreamSequenceToken? token = null)
    {
        lock (Items)
            Items.Add(item);
        return Task.CompletedTask;
    }

    public Task OnCompletedAsync() => Task.CompletedTask;
    public Task OnErrorAsync(Exception ex) => Task.CompletedTask;

    public T[] Snapshot()
    {
        lock (Items)
            return Items.ToArray();
    }
}

public static class Eventually
{
    /// <summary>
    /// Polls until the condition holds, failing after twenty seconds.
    /// </summary>
    public static async Task True(Func<Task<bool>> condition, string because)
    {
        // The condition is checked before the deadline, so it always runs at least once, with a
        // 100 ms pause between checks; Assert.Fail throws, which ends the loop.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            if (DateTime.UtcNow > until)
                Assert.Fail("Timed out waiting until " + because);
            await Task.Delay(100);
        }
    }
}

public static class Make
{
    /// <summary>
    /// The display name equals the name; variables are numeric and not historized unless asked.
    /// </summary>
    public static VariableDefinition Var(string name, bool historize = false)
        => new(name, name, VariableKind.Number) { IsHistorize = historize };

    /// <summary>
    /// ToDictionary throws on a repeated parameter name.
    /// </summary>
    public static HandlerDefinition Def(string kind, string variable, params (string Name, string Value)[] values)
        => new(kind, variable, values.ToDictionary(x => x.Name, x => x.Value));

    /// <summary>
    /// OriginalUtc is the current time, so values sent back to back may share a timestamp unless
    /// the caller waits.
    /// </summary>
    public static ManualVariableValue Value(string name, double value, long quality = 192)
        => new() { Name = name, Value = new Variant(value), Quality = quality, OriginalUtc = DateTime.UtcNow };

    public static ManualVariableValue Text(string name, string value)
        => new() { Name = name, Value = new Variant(value), Quality = 192, OriginalUtc = DateTime.UtcNow };

    /// <summary>
    /// A created basic object with the variables and handlers.
    /// </summary>
    public static async Task<IBasicGrain> Basic(IClusterClient client, string name, VariableDefinition[] variables, params HandlerDefinition[] handlers)
    {
        // The grain key and display name are both name; handlers are passed in the order given.
        var grain = client.GetGrain<IBasicGrain>(name);
        await grain.CreateAsync(new CreateTechnoInstanceCommandModel
        {
            DisplayName = name,
            Variables = variables.ToList(),
            Handlers = handlers.ToList()
        });
        return grain;
    }

    /// <summary>
    /// Null when the variable has no state yet.
    /// </summary>
    public static async Task<double?> Number(this ITechnoInstanceGrain grain, string variable)
        => (await grain.GetVariableState(variable))?.Value.NumericValue;
}

/// <summary>
/// Passes connections on to a port; while down it cuts them and refuses new ones.
/// </summary>
public sealed class TcpRelay : IDisposable
{
    /// <summary>
    /// Loopback on port 0, so the relay gets its own free port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<TcpClient> _open = new();
    private readonly int _target;
    private bool _down;

    public TcpRelay(int target)
    {
        _target = target;
        _listener.Start();
        // Runs in the background until the listener stops, which makes AcceptTcpClientAsync throw.
        _ = AcceptLoop();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public bool Down
    {
        set
        {
            // Every open connection is closed on each set, whether going down or up; the lock
            // shared with AcceptLoop means a new connection is either registered before and closed
            // here, or sees the new flag.
            lock (_open)
            {
                _down = value;
                _open.ForEach(c => c.Dispose());
                _open.Clear();
            }
        }
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }

            var server = new TcpClient();
            // The target is dialled before the down check, and while down both ends are closed
            // right after accepting.
            await server.ConnectAsync(IPAddress.Loopback, _target);
            lock (_open)
            {
                if (_down)
                {
                    client.Dispose();
                    server.Dispose();
                    continue;
                }

                // Both ends are tracked so that Down can cut them.
                _open.AddRange(new[] { client, server });
            }

            // One pump per direction.
            _ = Pump(client, server);
            _ = Pump(server, client);
        }
    }

    private static async Task Pump(TcpClient from, TcpClient to)
    {
        try
        {
            await from.GetStream().CopyToAsync(to.GetStream());
        }
        catch (Exception)
        {
            // Cut.
        }

        // When either direction ends or fails, both clients close, which also stops the opposite
        // pump.
        from.Dispose();
        to.Dispose();
    }

    /// <summary>
    /// Stopping the listener ends AcceptLoop.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
