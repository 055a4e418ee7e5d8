// Stand-in for a MongoDB server used by this project's development runs and tests: it keeps
// collections in memory and speaks the wire protocol MongoDB.Driver uses. It is not a database.

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

/// <summary>
/// Listens on 127.0.0.1 and answers the commands the project's code sends through MongoDB.Driver
/// (hello, insert, find, aggregate, update, delete, createIndexes and a few more) from an in-memory
/// store. Whatever it cannot answer faithfully comes back as an error with code 59.
/// </summary>
public sealed class MongoServer : IAsyncDisposable, IDisposable
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMsg = 2013;
    private const int MaxMessageSize = 48_000_000;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<TcpClient, bool> _clients = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, Dictionary<string, Collection>> _databases = new();
    private Task? _acceptLoop;
    private int _nextRequestId;
    private int _nextConnectionId;
    private int _disposed;

    public MongoServer(int port = 27017) => _listener = new TcpListener(IPAddress.Loopback, port);

    /// <summary>The bound port once <see cref="Start"/> has run (useful with port 0).</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _acceptLoop = AcceptLoop();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        _stop.Cancel();
        _listener.Stop();
        foreach (var client in _clients.Keys)
            client.Dispose();
        if (_acceptLoop != null)
            await _acceptLoop.ConfigureAwait(false);
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                client.NoDelay = true;
                _clients[client] = true;
                _ = Task.Run(() => Serve(client));
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                // A client that gave up while being accepted; keep listening.
            }
        }
    }

    private async Task Serve(TcpClient client)
    {
        int connectionId = Interlocked.Increment(ref _nextConnectionId);
        try
        {
            var stream = client.GetStream();
            var header = new byte[16];
            while (true)
            {
                await stream.ReadExactlyAsync(header, _stop.Token).ConfigureAwait(false);
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length < 16 || length > MaxMessageSize)
                    return;
                int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body, _stop.Token).ConfigureAwait(false);
                byte[]? reply = opCode switch
                {
                    OpMsg => HandleMsg(body, requestId, connectionId),
                    OpQuery => HandleQuery(body, requestId, connectionId),
                    _ => throw new InvalidDataException($"unsupported opcode {opCode}"),
                };
                if (reply != null)
                    await stream.WriteAsync(reply, _stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // The client went away, sent something unreadable, or the server is stopping: command
            // failures never get here, Execute turns them into error replies.
        }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Dispose();
        }
    }

    // OP_MSG: flagBits, then sections (kind 0 = the command body, kind 1 = a document sequence
    // such as insert's "documents"), then a CRC-32C when checksumPresent is set (not verified).
    private byte[]? HandleMsg(byte[] body, int requestId, int connectionId)
    {
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        bool checksumPresent = (flags & 1) != 0, moreToCome = (flags & 2) != 0;
        int end = body.Length - (checksumPresent ? 4 : 0);
        BsonDocument? command = null;
        var sequences = new List<(string Name, BsonArray Documents)>();
        for (int pos = 4; pos < end;)
        {
            byte kind = body[pos++];
            if (kind == 0)
            {
                command = ReadDocument(body, ref pos);
                continue;
            }
            if (kind != 1)
                throw new InvalidDataException($"unsupported OP_MSG section kind {kind}");
            int sectionEnd = pos + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            pos += 4;
            string name = ReadCString(body, ref pos);
            var documents = new BsonArray();
            while (pos < sectionEnd)
                documents.Add(ReadDocument(body, ref pos));
            sequences.Add((name, documents));
        }
        if (command == null)
            throw new InvalidDataException("OP_MSG without a body section");
        foreach (var (name, documents) in sequences)
            command[name] = documents;

        var result = Execute(command, connectionId);
        if (moreToCome)
            return null;
        return Frame(requestId, OpMsg, writer =>
        {
            writer.Write(0u);       // flagBits
            writer.Write((byte)0);  // section kind 0
            writer.Write(result.ToBson());
        });
    }

    // Legacy OP_QUERY: the driver uses it only for the first isMaster of each connection.
    private byte[] HandleQuery(byte[] body, int requestId, int connectionId)
    {
        int pos = 4; // flags
        string ns = ReadCString(body, ref pos);
        pos += 8; // numberToSkip, numberToReturn
        var query = ReadDocument(body, ref pos);
        if (query.TryGetValue("$query", out var wrapped) && wrapped is BsonDocument inner)
            query = inner;
        int dot = ns.IndexOf('.');
        bool isCommand = dot > 0 && ns[(dot + 1)..] == "$cmd";
        if (isCommand)
            query["$db"] = ns[..dot];
        var result = isCommand ? Execute(query, connectionId) : Error($"OP_QUERY on {ns} is not supported, only commands");
        return Frame(requestId, OpReply, writer =>
        {
            writer.Write(0);  // responseFlags
            writer.Write(0L); // cursorID
            writer.Write(0);  // startingFrom
            writer.Write(1);  // numberReturned
            writer.Write(result.ToBson());
        });
    }

    private byte[] Frame(int responseTo, int opCode, Action<BinaryWriter> writeBody)
    {
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(0); // messageLength, filled in below
            writer.Write(Interlocked.Increment(ref _nextRequestId));
            writer.Write(responseTo);
            writer.Write(opCode);
            writeBody(writer);
        }
        var bytes = buffer.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length);
        return bytes;
    }

    private static BsonDocument ReadDocument(byte[] buffer, ref int pos)
    {
        int length = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(pos));
        using var stream = new MemoryStream(buffer, pos, length, writable: false);
        pos += length;
        return BsonSerializer.Deserialize<BsonDocument>(stream);
    }

    private static string ReadCString(byte[] buffer, ref int pos)
    {
        int end = Array.IndexOf(buffer, (byte)0, pos);
        if (end < 0)
            throw new InvalidDataException("unterminated string");
        string value = Encoding.UTF8.GetString(buffer, pos, end - pos);
        pos = end + 1;
        return value;
    }

    private BsonDocument Execute(BsonDocument command, int connectionId)
    {
        if (command.ElementCount == 0)
            return Error("empty command");
        string name = command.GetElement(0).Name;
        string db = command.GetValue("$db", "admin").AsString;
        try
        {
            lock (_lock)
            {
                // A single lock runs every command one at a time across all connections, whereas
                // MongoDB serves commands concurrently, so one long scan here holds up every other
                // client.
                return name switch
                {
                    "hello" or "isMaster" or "ismaster" => Hello(connectionId),
                    "ping" or "endSessions" => Ok(),
                    "buildInfo" or "buildinfo" =>
                        Ok(new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } } }),
                    // No cursor stays open (every result is one batch), so there is nothing to kill.
                    "killCursors" => Ok(new BsonDocument("cursorsNotFound", command.GetValue("cursors", new BsonArray()))),
                    "insert" => Insert(db, command),
                    "find" => Find(db, command),
                    "aggregate" => Aggregate(db, command),
                    "count" => Ok(new BsonDocument("n", Page(Filtered(db, command, "query"), command).Count())),
                    "update" => Update(db, command),
                    "delete" => Delete(db, command),
                    "createIndexes" => CreateIndexes(db, command),
                    "listCollections" => ListCollections(db, command),
                    "drop" => Drop(db, command[0].AsString),
                    "dropDatabase" => DropDatabase(db),
                    _ => Error($"no such command: '{name}' (MongoStandIn)"),
                };
            }
        }
        catch (Exception e)
        {
            // Every failure ends up as code 59 CommandNotFound, including a missing field or a
            // value of the wrong BSON type in an otherwise known command. MongoDB would answer
            // those with a code that names the actual problem.
            return Error($"{name}: {e.Message} (MongoStandIn)");
        }
    }

    // No logicalSessionTimeoutMinutes: the driver then treats sessions as unsupported and sends
    // no lsid. No topologyVersion: the driver then polls instead of streaming heartbeats.
    private static BsonDocument Hello(int connectionId) => Ok(new BsonDocument
    {
        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true }, { "readOnly", false },
        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", MaxMessageSize }, { "maxWriteBatchSize", 100_000 },
        { "localTime", DateTime.UtcNow }, { "connectionId", connectionId }, { "minWireVersion", 0 }, { "maxWireVersion", 21 },
    });

    private BsonDocument Insert(string db, BsonDocument command)
    {
        var collection = GetCollection(db, command[0].AsString, create: true)!;
        bool ordered = command.GetValue("ordered", true).ToBoolean();
        var documents = command["documents"].AsBsonArray;
        var writeErrors = new BsonArray();
        int n = 0;
        for (int i = 0; i < documents.Count && !(ordered && writeErrors.Count > 0); i++)
        {
            var document = documents[i].AsBsonDocument;
            if (!document.Contains("_id"))
                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            if (TryAdd(collection, document, i, writeErrors))
                n++;
        }
        return WriteResult(n, writeErrors);
    }

    private BsonDocument Find(string db, BsonDocument command)
    {
        Reject(command, "collation", "let", "min", "max", "returnKey", "showRecordId", "tailable", "awaitData");
        var documents = Filtered(db, command, "filter");
        if (command.TryGetValue("sort", out var sort))
            documents = Query.Sort(documents, sort.AsBsonDocument);
        documents = Page(documents, command);
        if (command.TryGetValue("projection", out var projection))
            documents = documents.Select(d => Query.Project(d, projection.AsBsonDocument));
        return CursorResult($"{db}.{command[0].AsString}", documents);
    }

    private BsonDocument Aggregate(string db, BsonDocument command)
    {
        Reject(command, "collation", "let", "explain");
        if (!command[0].IsString)
            throw new NotSupportedException("database-level aggregate is not supported");
        string name = command[0].AsString;
        var documents = Documents(db, name);
        foreach (var stage in command["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument))
        {
            var argument = stage[0];
            documents = stage.GetElement(0).Name switch
            {
                "$match" => Query.Filter(documents, argument.AsBsonDocument),
                "$sort" => Query.Sort(documents, argument.AsBsonDocument),
                "$skip" => documents.Skip(argument.ToInt32()),
                "$limit" => documents.Take(argument.ToInt32()),
                "$project" => documents.Select(d => Query.Project(d, argument.AsBsonDocument)),
                "$count" => documents.Count() is var n and > 0 ? [new BsonDocument(argument.AsString, n)] : [],
                "$group" => CountGroup(documents, argument.AsBsonDocument),
                var other => throw new NotSupportedException($"pipeline stage {other} is not supported"),
            };
        }
        return CursorResult($"{db}.{name}", documents);
    }

    // Only counting groups, as CountDocumentsAsync sends: {_id: constant, n: {$sum: 1}}.
    private static IEnumerable<BsonDocument> CountGroup(IEnumerable<BsonDocument> documents, BsonDocument group)
    {
        var id = group.GetValue("_id", BsonNull.Value);
        if (group.ElementCount != 2 || id is BsonDocument || id is BsonString s && s.Value.StartsWith('$')
            || !group[1].Equals(new BsonDocument("$sum", 1)))
            throw new NotSupportedException($"$group {group} is not supported, only counting");
        int count = documents.Count();
        return count == 0 ? [] : [new BsonDocument { { "_id", id }, { group.GetElement(1).Name, count } }];
    }

    // Only replacement updates (ReplaceOne, ReplaceOneModel), with or without upsert.
    private BsonDocument Update(string db, BsonDocument command)
    {
        Reject(command, "let");
        string name = command[0].AsString;
        var collection = GetCollection(db, name, create: false);
        bool ordered = command.GetValue("ordered", true).ToBoolean();
        var statements = command["updates"].AsBsonArray;
        var writeErrors = new BsonArray();
        var upserted = new BsonArray();
        int matched = 0, modified = 0;
        for (int i = 0; i < statements.Count && !(ordered && writeErrors.Count > 0); i++)
        {
            var statement = statements[i].AsBsonDocument;
            Reject(statement, "collation", "arrayFilters");
            var filter = statement["q"].AsBsonDocument;
            if (statement["u"] is not BsonDocument replacement || replacement.Names.Any(n => n.StartsWith('$')))
                throw new NotSupportedException("only replacement documents are supported, not update operators or pipelines");
            if (statement.GetValue("multi", false).ToBoolean())
                throw new NotSupportedException("multi is not supported with a replacement document");

            int index = collection?.Documents.FindIndex(d => Query.Matches(d, filter)) ?? -1;
            if (index >= 0)
            {
                var existing = collection!.Documents[index];
                if (replacement.TryGetValue("_id", out var newId) && !Query.Equal(newId, existing["_id"]))
                {
                    writeErrors.Add(WriteError(i, 66, "the (immutable) field '_id' was found to have been altered"));
                    continue;
                }
                matched++;
                var updated = WithId(replacement, existing["_id"]);
                if (!updated.Equals(existing))
                {
                    collection.Documents[index] = updated;
                    modified++;
                }
            }
            else if (statement.GetValue("upsert", false).ToBoolean())
            {
                // Without _id in the replacement, an upsert takes a plain _id equality from the filter.
                var id = replacement.GetValue("_id", null)
                    ?? (filter.GetValue("_id", null) is { } fid && fid is not (BsonDocument or BsonRegularExpression) ? fid : null)
                    ?? ObjectId.GenerateNewId();
                collection ??= GetCollection(db, name, create: true)!;
                if (TryAdd(collection, WithId(replacement, id), i, writeErrors))
                    upserted.Add(new BsonDocument { { "index", i }, { "_id", id } });
            }
        }
        var result = WriteResult(matched + upserted.Count, writeErrors);
        result.InsertAt(1, new BsonElement("nModified", modified));
        if (upserted.Count > 0)
            result.InsertAt(2, new BsonElement("upserted", upserted));
        return result;
    }

    private BsonDocument Delete(string db, BsonDocument command)
    {
        Reject(command, "let");
        var documents = GetCollection(db, command[0].AsString, create: false)?.Documents ?? new List<BsonDocument>();
        int n = 0;
        foreach (var statement in command["deletes"].AsBsonArray.Select(s => s.AsBsonDocument))
        {
            Reject(statement, "collation");
            var filter = statement["q"].AsBsonDocument;
            // Any limit other than 1 removes every matching document here. MongoDB accepts only 0
            // (all matches) or 1 (the first match) and answers any other value with an error,
            // which this stub never sends.
            if (statement.GetValue("limit", 0).ToInt32() != 1)
            {
                n += documents.RemoveAll(d => Query.Matches(d, filter));
                continue;
            }
            int index = documents.FindIndex(d => Query.Matches(d, filter));
            if (index >= 0)
            {
                documents.RemoveAt(index);
                n++;
            }
        }
        return WriteResult(n, new BsonArray());
    }

    // Index names are remembered for the counts the driver gets back; queries always scan.
    private BsonDocument CreateIndexes(string db, BsonDocument command)
    {
        string name = command[0].AsString;
        bool created = GetCollection(db, name, create: false) == null;
        var collection = GetCollection(db, name, create: true)!;
        int before = collection.Indexes.Count;
        foreach (var index in command["indexes"].AsBsonArray.Select(i => i.AsBsonDocument))
        {
            if (index.GetValue("unique", false).ToBoolean())
                throw new NotSupportedException("unique indexes are not enforced by the stand-in");
            // Only the index name is kept; the key pattern is not read. Because the set ignores a
            // name it already holds, re-creating a name with different keys succeeds and leaves
            // numIndexesAfter equal to numIndexesBefore. MongoDB rejects a name reused for a
            // different key pattern.
            collection.Indexes.Add(index["name"].AsString);
        }
        return Ok(new BsonDocument
        {
            { "numIndexesBefore", before },
            { "numIndexesAfter", collection.Indexes.Count },
            { "createdCollectionAutomatically", created },
        });
    }

    private BsonDocument ListCollections(string db, BsonDocument command)
    {
        var names = _databases.TryGetValue(db, out var collections) ? collections.Keys.ToList() : new List<string>();
        // Each entry carries only name, type and an empty options document, and any nameOnly flag
        // in the command is not read. MongoDB also returns info and idIndex for each collection,
        // and with nameOnly it returns just name and type.
        var infos = names.Select(n => new BsonDocument { { "name", n }, { "type", "collection" }, { "options", new BsonDocument() } });
        var filter = AsFilter(command.GetValue("filter", BsonNull.Value));
        return CursorResult($"{db}.$cmd.listCollections", Query.Filter(infos, filter));
    }

    private BsonDocument Drop(string db, string name)
    {
        var collection = GetCollection(db, name, create: false);
        if (collection != null)
            _databases[db].Remove(name);
        return Ok(new BsonDocument { { "nIndexesWas", collection?.Indexes.Count ?? 0 }, { "ns", $"{db}.{name}" } });
    }

    private BsonDocument DropDatabase(string db)
    {
        _databases.Remove(db);
        return Ok(new BsonDocument("dropped", db));
    }

    private Collection? GetCollection(string db, string name, bool create)
    {
        if (!_databases.TryGetValue(db, out var collections))
        {
            if (!create)
                return null;
            _databases[db] = collections = new Dictionary<string, Collection>();
        }
        if (!collections.TryGetValue(name, out var collection) && create)
            collections[name] = collection = new Collection();
        return collection;
    }

    private IEnumerable<BsonDocument> Documents(string db, string name) =>
        GetCollection(db, name, create: false)?.Documents ?? Enumerable.Empty<BsonDocument>();

    private IEnumerable<BsonDocument> Filtered(string db, BsonDocument command, string filterField) =>
        Query.Filter(Documents(db, command[0].AsString), AsFilter(command.GetValue(filterField, BsonNull.Value)));

    private static BsonDocument AsFilter(BsonValue filter) => filter.IsBsonNull ? new BsonDocument() : filter.AsBsonDocument;

    private static IEnumerable<BsonDocument> Page(IEnumerable<BsonDocument> documents, BsonDocument command)
    {
        documents = documents.Skip(command.GetValue("skip", 0).ToInt32());
        int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
        return limit > 0 ? documents.Take(limit) : documents;
    }

    private static bool TryAdd(Collection collection, BsonDocument document, int index, BsonArray writeErrors)
    {
        var id = document["_id"];
        if (collection.Documents.Any(d => Query.Equal(d["_id"], id)))
        {
            writeErrors.Add(WriteError(index, 11000, $"E11000 duplicate key error index: _id_ dup key: {{ _id: {id} }}"));
            return false;
        }
        collection.Documents.Add(document);
        return true;
    }

    private static BsonDocument WithId(BsonDocument document, BsonValue id)
    {
        var result = new BsonDocument("_id", id);
        result.AddRange(document.Where(e => e.Name != "_id"));
        return result;
    }

    private static void Reject(BsonDocument command, params string[] options)
    {
        var found = options.FirstOrDefault(command.Contains);
        if (found != null)
            throw new NotSupportedException($"option '{found}' is not supported");
    }

    // Everything is returned in the first batch with cursor id 0, so getMore is never needed.
    private static BsonDocument CursorResult(string ns, IEnumerable<BsonDocument> documents) =>
        Ok(new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", ns } }));

    private static BsonDocument WriteResult(int n, BsonArray writeErrors)
    {
        var result = new BsonDocument("n", n);
        if (writeErrors.Count > 0)
            result["writeErrors"] = writeErrors;
        return Ok(result);
    }

    private static BsonDocument WriteError(int index, int code, string message) =>
        new() { { "index", index }, { "code", code }, { "errmsg", message } };

    private static BsonDocument Ok(BsonDocument? fields = null)
    {
        var result = fields ?? new BsonDocument();
        result["ok"] = 1.0;
        return result;
    }

    private static BsonDocument Error(string message) =>
        new() { { "ok", 0.0 }, { "errmsg", message }, { "code", 59 }, { "codeName", "CommandNotFound" } };

    private sealed class Collection
    {
        public List<BsonDocument> Documents { get; } = new();

        public HashSet<string> Indexes { get; } = new() { "_id_" };
    }
}
