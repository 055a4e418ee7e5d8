// Stand-in for a ClickHouse server used by this project's development runs and tests: it speaks the
// ClickHouse HTTP interface and lets DuckDB (in memory) do the query work. It is not a database.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace ClickHouseStandIn;

/// <summary>
/// A plain HTTP/1.1 loop on 127.0.0.1 (and [::1] when it can get the same port, so Host=localhost
/// works either way). Each POST or GET carries one statement, in the body or the query parameter.
/// </summary>
public sealed class ClickHouseServer : IDisposable
{
    private readonly QueryEngine _engine = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly bool _log = Environment.GetEnvironmentVariable("CLICKHOUSE_STANDIN_LOG") == "1";

    /// <param name="port">Port to listen on; 0 picks a free one, read from <see cref="Port"/> after Start.</param>
    public ClickHouseServer(int port = 8123) => Port = port;

    public int Port { get; private set; }

    /// <summary>Binds the loopback addresses and serves in the background until disposed.</summary>
    public void Start()
    {
        if (_listeners.Count > 0)
            return;
        var v4 = new TcpListener(IPAddress.Loopback, Port);
        v4.Start();
        Port = ((IPEndPoint)v4.LocalEndpoint).Port;
        _listeners.Add(v4);
        if (Socket.OSSupportsIPv6)
        {
            try
            {
                var v6 = new TcpListener(IPAddress.IPv6Loopback, Port);
                v6.Start();
                _listeners.Add(v6);
            }
            catch (SocketException)
            {
                // No [::1] here (or the port is taken there): clients fall back to 127.0.0.1.
            }
        }
        foreach (var listener in _listeners)
            _ = AcceptLoop(listener);
    }

    public void Dispose()
    {
        _stop.Cancel();
        foreach (var listener in _listeners)
            listener.Stop();
        _engine.Dispose();
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(_stop.Token);
                _ = Task.Run(() => Serve(client));
            }
        }
        catch (Exception)
        {
            // Stopped.
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        client.NoDelay = true;
        var network = client.GetStream();
        var input = new BufferedStream(network);
        try
        {
            while (await ReadRequest(input, network) is { } request)
            {
                await network.WriteAsync(Handle(request), _stop.Token);
                if (request.Headers.TryGetValue("Connection", out var c) && c.Equals("close", StringComparison.OrdinalIgnoreCase))
                    return;
            }
        }
        catch (Exception)
        {
            // The client went away, or the server is stopping.
        }
    }

    private sealed record Request(string Method, string Target, Dictionary<string, string> Headers, byte[] Body);

    private async Task<Request?> ReadRequest(Stream input, Stream output)
    {
        var first = await ReadLine(input);
        while (first == "")
            first = await ReadLine(input);
        if (first is null)
            return null;
        var parts = first.Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var line = await ReadLine(input); !string.IsNullOrEmpty(line); line = await ReadLine(input))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        if (headers.TryGetValue("Expect", out var expect) && expect.StartsWith("100", StringComparison.Ordinal))
            await output.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), _stop.Token);
        byte[] bytes;
        if (headers.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            var body = new MemoryStream();
            for (var size = -1; size != 0;)
            {
                size = Convert.ToInt32((await ReadLine(input) ?? "0").Split(';')[0].Trim(), 16);
                var chunk = new byte[size];
                await input.ReadExactlyAsync(chunk, _stop.Token);
                body.Write(chunk);
                await ReadLine(input); // the CRLF after the chunk (or the empty trailer)
            }
            bytes = body.ToArray();
        }
        else
        {
            bytes = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            await input.ReadExactlyAsync(bytes, _stop.Token);
        }

        // The client gzips request bodies by default.
        if (headers.TryGetValue("Content-Encoding", out var ce) && ce is "gzip" or "deflate" && bytes.Length > 0)
        {
            var plain = new MemoryStream();
            await using (Stream decoder = ce == "gzip"
                ? new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)
                : new ZLibStream(new MemoryStream(bytes), CompressionMode.Decompress))
                await decoder.CopyToAsync(plain);
            bytes = plain.ToArray();
        }
        return new Request(parts[0], parts.Length > 1 ? parts[1] : "/", headers, bytes);
    }

    private async Task<string?> ReadLine(Stream input)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await input.ReadAsync(one, _stop.Token) == 0)
                return bytes.Count == 0 ? null : Encoding.Latin1.GetString(bytes.ToArray());
            if (one[0] == '\n')
                return Encoding.Latin1.GetString(bytes.ToArray()).TrimEnd('\r');
            bytes.Add(one[0]);
        }
    }

    private byte[] Handle(Request request)
    {
        var q = request.Target.IndexOf('?');
        var path = q < 0 ? request.Target : request.Target[..q];
        var url = HttpUtility.ParseQueryString(q < 0 ? "" : request.Target[(q + 1)..]);
        var sql = url["query"];
        if (path == "/ping" || (request.Method == "GET" && sql is null))
            return Response(200, "Ok.\n"u8.ToArray(), "text/plain; charset=UTF-8", null);

        // As in ClickHouse, a query parameter goes in front of the body (which then holds insert data).
        var text = sql is null
            ? request.Body
            : request.Body.Length == 0
                ? Encoding.UTF8.GetBytes(sql)
                : [.. Encoding.UTF8.GetBytes(sql.TrimEnd() + "\n"), .. request.Body];
        try
        {
            var result = _engine.Execute(text, url);
            if (_log)
                Console.Error.WriteLine($"[stand-in] ok: {string.Join(' ', result.Statement.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))}");
            return Response(200, result.Body, "application/octet-stream", result);
        }
        catch (Exception e)
        {
            var code = e is StandInException s ? s.Code : e.Message.Contains("Catalog Error") ? 60 : 1001;
            var message = $"Code: {code}. DB::Exception: {e.Message.ReplaceLineEndings(" ")}. (STAND_IN)\n";
            if (_log)
                Console.Error.WriteLine($"[stand-in] {message.TrimEnd()} in: {Encoding.UTF8.GetString(text.AsSpan(0, Math.Min(text.Length, 2000)))}");
            // Every failure is answered with status 500, while ClickHouse answers some errors,
            // such as a syntax error or an unknown table, with a 4xx status.
            return Response(500, Encoding.UTF8.GetBytes(message), "text/plain; charset=UTF-8", null, code);
        }
    }

    private static byte[] Response(int status, byte[] body, string contentType, QueryResult? result, int errorCode = 0)
    {
        var head = new StringBuilder()
            .Append($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Internal Server Error")}\r\n")
            .Append($"Content-Type: {contentType}\r\n")
            .Append($"Content-Length: {body.Length}\r\n")
            .Append("Connection: keep-alive\r\n")
            .Append("X-ClickHouse-Server-Display-Name: clickhouse-stand-in\r\n")
            .Append("X-ClickHouse-Timezone: UTC\r\n");
        // Only written_rows, result_rows and result_bytes carry real figures; the other summary
        // counts are always 0 here, where ClickHouse reports what it read.
        if (result is not null)
            head.Append($"X-ClickHouse-Format: {result.Format}\r\n")
                .Append("X-ClickHouse-Summary: {\"read_rows\":\"0\",\"read_bytes\":\"0\",")
                .Append($"\"written_rows\":\"{result.Written}\",\"written_bytes\":\"0\",\"total_rows_to_read\":\"0\",")
                .Append($"\"result_rows\":\"{result.Rows}\",\"result_bytes\":\"{body.Length}\"}}\r\n");
        if (errorCode != 0)
            head.Append($"X-ClickHouse-Exception-Code: {errorCode}\r\n");
        head.Append("\r\n");
        return [.. Encoding.ASCII.GetBytes(head.ToString()), .. body];
    }
}
