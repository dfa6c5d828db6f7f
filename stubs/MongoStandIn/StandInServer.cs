// Stand-in for a MongoDB server: the wire protocol (OP_QUERY for the handshake, OP_MSG for every
// command) over TCP on loopback, with the commands a 2.x driver sends for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoStandIn
{
    public class StandInServer
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
        private readonly string _seedFile;
        private readonly object _lock = new object();
        private Dictionary<string, Dictionary<string, List<BsonDocument>>> _databases;
        private TcpListener _listener;
        private int _requestId;

        public StandInServer(string seedFile)
        {
            _seedFile = seedFile;
            Reset();
        }

        /// <summary>
        /// Drops every database and loads the seed file again: { "db": { "collection": [docs] } }.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _databases = new Dictionary<string, Dictionary<string, List<BsonDocument>>>();
                if (_seedFile == null)
                {
                    return;
                }
                foreach (var database in BsonDocument.Parse(File.ReadAllText(_seedFile)))
                {
                    foreach (var collection in database.Value.AsBsonDocument)
                    {
                        Collection(database.Name, collection.Name).AddRange(collection.Value.AsBsonArray.Select(d => d.AsBsonDocument));
                    }
                }
            }
        }

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop() => _listener.Stop();

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var header = await ReadExactly(stream, 16);
                        if (header == null) return;
                        var length = BitConverter.ToInt32(header, 0);
                        var body = await ReadExactly(stream, length - 16);
                        var reply = Answer(BitConverter.ToInt32(header, 4), BitConverter.ToInt32(header, 12), body);
                        await stream.WriteAsync(reply, 0, reply.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private byte[] Answer(int requestId, int opCode, byte[] body)
        {
            using (var reader = new BinaryReader(new MemoryStream(body)))
            {
                if (opCode == OpQuery)
                {
                    reader.ReadInt32();
                    var fullName = ReadCString(reader);
                    reader.ReadInt32();
                    reader.ReadInt32();
                    var query = ReadDocument(reader);
                    if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
                    var replyDocument = Run(fullName.Substring(0, fullName.IndexOf('.')), query).ToBson();
                    return Message(requestId, OpReply, w =>
                    {
                        w.Write(0); w.Write(0L); w.Write(0); w.Write(1);
                        w.Write(replyDocument);
                    });
                }
                if (opCode != OpMsg) throw new IOException("unsupported opcode " + opCode);

                var flags = reader.ReadUInt32();
                var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
                BsonDocument command = null;
                var sequences = new List<(string, BsonArray)>();
                while (reader.BaseStream.Position < end)
                {
                    if (reader.ReadByte() == 0)
                    {
                        command = ReadDocument(reader);
                        continue;
                    }
                    var sectionEnd = reader.BaseStream.Position + reader.ReadInt32();
                    var identifier = ReadCString(reader);
                    var documents = new BsonArray();
                    while (reader.BaseStream.Position < sectionEnd) documents.Add(ReadDocument(reader));
                    sequences.Add((identifier, documents));
                }
                foreach (var (identifier, documents) in sequences) command[identifier] = documents;
                var reply = Run(command["$db"].AsString, command).ToBson();
                return Message(requestId, OpMsg, w => { w.Write(0u); w.Write((byte)0); w.Write(reply); });
            }
        }

        private byte[] Message(int responseTo, int opCode, Action<BinaryWriter> writeBody)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(0); writer.Write(Interlocked.Increment(ref _requestId)); writer.Write(responseTo); writer.Write(opCode);
                writeBody(writer);
                writer.Seek(0, SeekOrigin.Begin);
                writer.Write((int)stream.Length);
                return stream.ToArray();
            }
        }

        private static string ReadCString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (byte b; (b = reader.ReadByte()) != 0;) bytes.Add(b);
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Reads one BSON document, keeping repeated names (an update may repeat "$set").
        /// </summary>
        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            reader.BaseStream.Seek(-4, SeekOrigin.Current);
            using (var bsonReader = new BsonBinaryReader(new MemoryStream(reader.ReadBytes(length))))
            {
                return BsonSerializer.Deserialize<BsonDocument>(bsonReader, b => b.AllowDuplicateElementNames = true);
            }
        }

        private List<BsonDocument> Collection(string database, string collection)
        {
            if (!_databases.TryGetValue(database, out var collections)) _databases[database] = collections = new Dictionary<string, List<BsonDocument>>();
            if (!collections.TryGetValue(collection, out var documents)) collections[collection] = documents = new List<BsonDocument>();
            return documents;
        }

        private BsonDocument Run(string database, BsonDocument command)
        {
            var name = command.GetElement(0).Name;
            try
            {
                lock (_lock)
                {
                    return Execute(database, name.ToLowerInvariant(), command).Add("ok", 1.0);
                }
            }
            catch (Exception ex)
            {
                // Every failure, an unknown command included, comes back as code 2 BadValue with
                // the command name put before the message. A real MongoDB server answers an
                // unknown command with code 59 CommandNotFound and gives other failures their own
                // codes.
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"{name}: {ex.Message}" }, { "code", 2 }, { "codeName", "BadValue" } };
            }
        }

        private BsonDocument Execute(string database, string name, BsonDocument command)
        {
            switch (name)
            {
                case "hello":
                case "ismaster":
                    // The handshake answer is fixed: always a writable primary with wire versions
                    // 0 to 17 and no logicalSessionTimeoutMinutes, whatever a real server's setup
                    // would report.
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false }
                    };
                case "buildinfo":
                    return new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } } };
                case "ping":
                case "endsessions":
                case "killcursors":
                    return new BsonDocument();
            }

            var collectionName = command[0].AsString;
            var documents = Collection(database, collectionName);
            switch (name)
            {
                // Documents are added with no unique _id check, so a repeated _id is stored twice.
                // A real server rejects it as duplicate key error 11000 under writeErrors.
                case "insert":
                    foreach (var document in command["documents"].AsBsonArray.Select(d => d.AsBsonDocument))
                    {
                        if (!document.Contains("_id")) document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        documents.Add(document);
                    }
                    return new BsonDocument("n", command["documents"].AsBsonArray.Count);
                case "find":
                    IEnumerable<BsonDocument> found = documents.Where(d => Documents.Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
                    found = Documents.Sort(found, command.GetValue("sort", new BsonDocument()).AsBsonDocument).Skip(command.GetValue("skip", 0).ToInt32());
                    var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                    if (limit > 0) found = found.Take(limit);
                    var projection = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
                    return Cursor(database, collectionName, found.Select(d => Documents.Project(d, projection)));
                case "count":
                    var counted = documents.Where(d => Documents.Matches(d, command.GetValue("query", new BsonDocument()).AsBsonDocument)).Skip(command.GetValue("skip", 0).ToInt32());
                    var countLimit = command.GetValue("limit", 0).ToInt32();
                    return new BsonDocument("n", (countLimit > 0 ? counted.Take(countLimit) : counted).Count());
                case "update":
                    int matched = 0, modified = 0;
                    // The upsert flag of an update statement is ignored, so nothing is inserted
                    // when no document matches. A real server inserts one and reports it under
                    // upserted.
                    foreach (var update in command["updates"].AsBsonArray.Select(u => u.AsBsonDocument))
                    {
                        var targets = documents.Where(d => Documents.Matches(d, update["q"].AsBsonDocument)).ToList();
                        if (!update.GetValue("multi", false).ToBoolean()) targets = targets.Take(1).ToList();
                        foreach (var target in targets)
                        {
                            var before = target.DeepClone();
                            Documents.Update(target, update["u"].AsBsonDocument);
                            matched++;
                            if (!before.Equals(target)) modified++;
                        }
                    }
                    return new BsonDocument { { "n", matched }, { "nModified", modified } };
                case "delete":
                    var deleted = 0;
                    foreach (var delete in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
                    {
                        var targets = documents.Where(d => Documents.Matches(d, delete["q"].AsBsonDocument)).ToList();
                        if (delete.GetValue("limit", 0).ToInt32() == 1) targets = targets.Take(1).ToList();
                        targets.ForEach(t => documents.Remove(t));
                        deleted += targets.Count;
                    }
                    return new BsonDocument("n", deleted);
                case "aggregate":
                    return Cursor(database, collectionName, Documents.Aggregate(documents, command["pipeline"].AsBsonArray));
                default:
                    throw new NotSupportedException("no such command");
            }
        }

        /// <summary>
        /// Every result goes into firstBatch with cursor id 0, so the driver never sends getMore. A
        /// real server caps the first find batch (101 documents by default) and returns a live
        /// cursor id while more remain.
        /// </summary>
        private static BsonDocument Cursor(string database, string collection, IEnumerable<BsonDocument> batch)
        {
            return new BsonDocument("cursor", new BsonDocument
            {
                { "firstBatch", new BsonArray(batch.Select(d => d.DeepClone())) }, { "id", 0L }, { "ns", database + "." + collection }
            });
        }
    }
}
