// Stand-in for a MongoDB server: a small in-memory server speaking the wire protocol that
// MongoDB.Driver 2.30 uses, for what this project's calls send. It answers the legacy OP_QUERY
// handshake (hello/isMaster) and then OP_MSG commands: hello, buildInfo, ping, endSessions,
// insert, find (empty filter, equality, $eq, $ne and $and of those; a projection of named
// fields, _id kept) and killCursors. Databases and collections live in memory for the
// life of the process. Listens on loopback, port 27017 unless given another.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    public class InMemoryMongoServer : IDisposable
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

        private readonly TcpListener listener;
        private readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();
        private int connectionCount;

        public InMemoryMongoServer(int port = 27017)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            using (new InMemoryMongoServer(port))
            {
                Console.WriteLine("In-memory MongoDB stand-in listening on 127.0.0.1:{0}; Ctrl+C stops it.", port);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var _ = Task.Run(() => Serve(client, Interlocked.Increment(ref connectionCount)));
            }
        }

        private void Serve(TcpClient client, int connectionId)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        var length = reader.ReadInt32();
                        var requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        var opCode = reader.ReadInt32();
                        var body = new BinaryReader(new MemoryStream(reader.ReadBytes(length - 16)));
                        if (opCode == OpQuery)
                        {
                            body.ReadInt32();
                            ReadCString(body);
                            body.ReadInt64();
                            var reply = Run(ReadDocument(body), connectionId);
                            Send(stream, requestId, OpReply, w => { w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(reply.ToBson()); });
                        }
                        else if (opCode == OpMsg)
                        {
                            var flags = body.ReadUInt32();
                            var command = ReadMessage(body, length - 16 - ((flags & 1) != 0 ? 4 : 0));
                            var reply = Run(command, connectionId);
                            if ((flags & 2) == 0)
                                Send(stream, requestId, OpMsg, w => { w.Write(0); w.Write((byte)0); w.Write(reply.ToBson()); });
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// The body section's command, with each document sequence section added under its name.
        /// </summary>
        private static BsonDocument ReadMessage(BinaryReader body, long end)
        {
            BsonDocument command = null;
            var sequences = new BsonDocument();
            while (body.BaseStream.Position < end)
            {
                if (body.ReadByte() == 0)
                {
                    command = ReadDocument(body);
                    continue;
                }
                var sectionEnd = body.BaseStream.Position + body.ReadInt32();
                var name = ReadCString(body);
                var documents = new BsonArray();
                while (body.BaseStream.Position < sectionEnd)
                    documents.Add(ReadDocument(body));
                sequences[name] = documents;
            }
            command.Merge(sequences);
            return command;
        }

        private BsonDocument Run(BsonDocument command, int connectionId)
        {
            try
            {
                return Execute(command, connectionId);
            }
            catch (Exception ex)
            {
                // Every failure gets code 2, whatever its cause, where a MongoDB server reports a
                // code that fits the error.
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", ex.Message }, { "code", 2 } };
            }
        }

        private BsonDocument Execute(BsonDocument command, int connectionId)
        {
            var name = command.GetElement(0).Name;
            var ok = new BsonDocument("ok", 1.0);
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                        { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false }, { "ok", 1.0 }
                    };
                case "buildInfo":
                case "buildinfo":
                    return new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } }, { "ok", 1.0 } };
                case "insert":
                    var documents = command["documents"].AsBsonArray.Select(d => d.AsBsonDocument).ToList();
                    lock (collections)
                    {
                        foreach (var document in documents.Where(d => !d.Contains("_id")))
                            document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        // Unlike a MongoDB server, a document whose _id is already in the
                        // collection is added a second time rather than refused with a duplicate
                        // key error.
                        Collection(command, name).AddRange(documents.Select(d => d.DeepClone().AsBsonDocument));
                    }
                    return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
                case "find":
                    return Find(command);
                // A MongoDB server answers a command it does not know with an error; here every
                // unlisted name succeeds without doing anything, including writes such as update
                // or delete.
                default:
                    // ping, endSessions, killCursors and the driver's other housekeeping need no answer but ok.
                    return ok;
            }
        }

        private BsonDocument Find(BsonDocument command)
        {
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            var projection = command.GetValue("projection", BsonNull.Value);
            // sort, skip and batchSize are ignored here, unlike MongoDB, so documents come back in
            // insertion order.
            var limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
            List<BsonDocument> found;
            lock (collections)
            {
                found = Collection(command, "find").Where(d => Matches(d, filter)).Select(d => d.DeepClone().AsBsonDocument).ToList();
            }
            if (limit > 0)
                found = found.Take((int)limit).ToList();
            if (projection.IsBsonDocument && projection.AsBsonDocument.ElementCount > 0)
            {
                // Only inclusion is handled here. Fields set to false are left out of the kept
                // list rather than excluded, and _id is always kept. MongoDB honours {field: 0}
                // and {_id: 0}.
                var fields = projection.AsBsonDocument.Where(e => e.Value.ToBoolean()).Select(e => e.Name).Concat(new[] { "_id" }).ToList();
                found = found.Select(d => new BsonDocument(d.Where(e => fields.Contains(e.Name)))).ToList();
            }
            // Every match goes in firstBatch with cursor id 0, so the driver never sends getMore;
            // a real server splits large results across batches.
            var cursor = new BsonDocument { { "firstBatch", new BsonArray(found) }, { "id", 0L }, { "ns", command["$db"] + "." + command["find"] } };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
        }

        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                if (element.Name == "$and")
                {
                    if (!element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)))
                        return false;
                    continue;
                }
                // Names are looked up whole at the top level, so a dotted path such as a.b reads
                // as missing. An array field equals only an identical array, not one of its
                // elements as it does in MongoDB.
                var value = document.GetValue(element.Name, BsonNull.Value);
                var condition = element.Value as BsonDocument;
                if (condition != null && condition.ElementCount > 0 && condition.GetElement(0).Name.StartsWith("$"))
                {
                    foreach (var op in condition)
                    {
                        if (op.Name == "$eq" && !value.Equals(op.Value)) return false;
                        if (op.Name == "$ne" && value.Equals(op.Value)) return false;
                        // Any other operator throws here, and Run turns that into an error reply.
                        if (op.Name != "$eq" && op.Name != "$ne") throw new NotSupportedException("Operator " + op.Name);
                    }
                }
                else if (!value.Equals(element.Value))
                {
                    return false;
                }
            }
            return true;
        }

        private List<BsonDocument> Collection(BsonDocument command, string commandName)
        {
            var key = command["$db"].AsString + "." + command[commandName].AsString;
            List<BsonDocument> documents;
            if (!collections.TryGetValue(key, out documents))
                collections[key] = documents = new List<BsonDocument>();
            return documents;
        }

        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            var size = reader.ReadInt32();
            var bytes = new byte[size];
            BitConverter.GetBytes(size).CopyTo(bytes, 0);
            reader.Read(bytes, 4, size - 4);
            return BsonSerializer.Deserialize<BsonDocument>(bytes);
        }

        private static string ReadCString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = reader.ReadByte()) != 0)
                bytes.Add(b);
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static void Send(Stream stream, int responseTo, int opCode, Action<BinaryWriter> writeBody)
        {
            var body = new MemoryStream();
            writeBody(new BinaryWriter(body));
            var writer = new BinaryWriter(new MemoryStream());
            writer.Write(16 + (int)body.Length);
            writer.Write(0);
            writer.Write(responseTo);
            writer.Write(opCode);
            writer.Write(body.ToArray());
            var message = ((MemoryStream)writer.BaseStream).ToArray();
            lock (stream)
                stream.Write(message, 0, message.Length);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
