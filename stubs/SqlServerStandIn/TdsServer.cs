// Stand-in for Microsoft SQL Server: speaks enough TDS 7.4 for System.Data.SqlClient (pre-login without
// encryption, login7, SQL batches, sp_executesql calls, bulk load) and hands the SQL to SqlSession.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private readonly TcpListener _listener;
        private readonly string _connectionString;
        private readonly object _gate = new object();

        public TdsServer(string sqliteFile, int port)
        {
            _connectionString = new SqliteConnectionStringBuilder { DataSource = sqliteFile }.ToString();
            using (var db = new SqliteConnection(_connectionString))
            using (var schema = new StreamReader(typeof(TdsServer).Assembly.GetManifestResourceStream("schema.sql")))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = schema.ReadToEnd();
                cmd.ExecuteNonQuery();
            }

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(acceptLoop) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();

        private void acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        private void serve(TcpClient client)
        {
            using (client)
            using (var db = new SqliteConnection(_connectionString))
            {
                db.Open();
                var session = new SqlSession(db);
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var message = readMessage(stream, out var type);
                        byte[] reply;
                        // One lock spans all connections, so batches from different clients run
                        // one at a time, whereas SQL Server runs sessions side by side.
                        lock (_gate)
                        {
                            reply = handle(type, message, session);
                        }

                        writeMessage(stream, reply);
                    }
                }
                catch (Exception)
                {
                    // A closed socket or a message this stand-in cannot read ends the connection.
                }
            }
        }

        private static byte[] readMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
                type = header[0];
            }
            while ((header[1] & 1) == 0);

            return message.ToArray();
        }

        private static void writeMessage(Stream stream, byte[] data)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var size = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + size == data.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, size);
                stream.Write(packet);
                offset += size;
            }
            while (offset < data.Length);
        }

        private static byte[] handle(byte type, byte[] message, SqlSession session)
        {
            var reply = new TdsWriter();
            switch (type)
            {
                case 0x12:
                    // VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then their values.
                    return new byte[]
                    {
                        0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                        15, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0,
                    };
                case 0x10:
                    login(message, reply);
                    break;
                case 0x01:
                    var headers = BitConverter.ToInt32(message, 0);
                    session.RunBatch(Encoding.Unicode.GetString(message, headers, message.Length - headers),
                        new Dictionary<string, object>(), reply, false);
                    break;
                case 0x03:
                    rpc(message, session, reply);
                    break;
                case 0x07:
                    bulkLoad(message, session, reply);
                    break;
                case 0x06:
                    reply.Done(TdsWriter.TokenDone, TdsWriter.DoneAttention, 0);
                    break;
                default:
                    throw new IOException("unknown TDS message type " + type);
            }

            return reply.ToArray();
        }

        /// <summary>
        /// The user name and password are never read, so any login succeeds, unlike SQL Server,
        /// which checks them.
        /// </summary>
        private static void login(byte[] message, TdsWriter reply)
        {
            var packetSize = BitConverter.ToInt32(message, 8);
            var databaseLength = BitConverter.ToUInt16(message, 70);
            var database = databaseLength == 0
                ? "master"
                : Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * databaseLength);

            reply.Sized(0xE3, t => { t.Write((byte)1); t.BVarChar(database); t.BVarChar("master"); });
            reply.Sized(0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(TdsWriter.Collation); t.Write((byte)0); });
            reply.Sized(0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0, 0, 4 });
                t.BVarChar("SqlServerStandIn");
                t.Write(new byte[] { 15, 0, 0, 0 });
            });
            reply.Sized(0xE3, t => { t.Write((byte)4); t.BVarChar(packetSize.ToString()); t.BVarChar(PacketSize.ToString()); });
            reply.Done(TdsWriter.TokenDone, 0, 0);
        }

        /// <summary>
        /// Only sp_executesql is called by the client: its first two values are the statement and the
        /// parameter declarations, the rest are the named parameters.
        /// </summary>
        private static void rpc(byte[] message, SqlSession session, TdsWriter reply)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = r.ReadInt32();
            var nameLength = r.ReadUInt16();
            var procedure = nameLength == 0xFFFF
                ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?")
                : Encoding.Unicode.GetString(r.ReadBytes(2 * nameLength));
            r.ReadUInt16();

            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, readValue(r, readTypeInfo(r))));
            }

            if (procedure != "sp_executesql")
            {
                throw new IOException("only sp_executesql is supported, not " + procedure);
            }

            var parameters = new Dictionary<string, object>();
            for (var i = 2; i < values.Count; i++)
            {
                parameters[values[i].Key] = values[i].Value;
            }

            session.RunBatch((string)values[0].Value, parameters, reply, true);
        }

        private static void bulkLoad(byte[] message, SqlSession session, TdsWriter reply)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadByte();
            var columns = new string[r.ReadUInt16()];
            var types = new TypeInfo[columns.Length];
            for (var i = 0; i < columns.Length; i++)
            {
                r.ReadUInt32();
                r.ReadUInt16();
                types[i] = readTypeInfo(r);
                columns[i] = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
            }

            var rows = new List<object[]>();
            while (r.ReadByte() == 0xD1)
            {
                var row = new object[columns.Length];
                for (var i = 0; i < columns.Length; i++)
                {
                    row[i] = readValue(r, types[i]);
                }

                rows.Add(row);
            }

            session.BulkInsert(columns, rows, reply);
        }

        private struct TypeInfo
        {
            public byte Type;
            public int Length;
            public byte Scale;
        }

        private static TypeInfo readTypeInfo(BinaryReader r)
        {
            var info = new TypeInfo { Type = r.ReadByte() };
            switch (info.Type)
            {
                case 0x26: case 0x68: case 0x6D:
                    info.Length = r.ReadByte();
                    break;
                case 0x6A: case 0x6C:
                    info.Length = r.ReadByte();
                    r.ReadByte();
                    info.Scale = r.ReadByte();
                    break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    info.Length = r.ReadUInt16();
                    r.ReadBytes(5);
                    break;
                default:
                    throw new IOException("TDS type 0x" + info.Type.ToString("X2") + " is not supported");
            }

            return info;
        }

        private static object readValue(BinaryReader r, TypeInfo info)
        {
            int length;
            switch (info.Type)
            {
                case 0x26:
                    length = r.ReadByte();
                    return length == 0 ? DBNull.Value
                        : length == 1 ? r.ReadByte()
                        : length == 2 ? r.ReadInt16()
                        : length == 4 ? r.ReadInt32()
                        : (object)r.ReadInt64();
                case 0x68:
                    return r.ReadByte() == 0 ? DBNull.Value : (object)(r.ReadByte() != 0);
                case 0x6D:
                    length = r.ReadByte();
                    return length == 0 ? DBNull.Value : length == 4 ? r.ReadSingle() : (object)r.ReadDouble();
                case 0x6A: case 0x6C:
                    length = r.ReadByte();
                    if (length == 0)
                    {
                        return DBNull.Value;
                    }

                    var sign = r.ReadByte() == 1 ? 1 : -1;
                    return sign * (double)new BigInteger(r.ReadBytes(length - 1), isUnsigned: true) / Math.Pow(10, info.Scale);
            }

            byte[] bytes;
            if (info.Length == 0xFFFF)
            {
                if (r.ReadUInt64() == ulong.MaxValue)
                {
                    return DBNull.Value;
                }

                var chunks = new MemoryStream();
                while ((length = r.ReadInt32()) != 0)
                {
                    chunks.Write(r.ReadBytes(length));
                }

                bytes = chunks.ToArray();
            }
            else
            {
                length = r.ReadUInt16();
                if (length == 0xFFFF)
                {
                    return DBNull.Value;
                }

                bytes = r.ReadBytes(length);
            }

            // Non-Unicode text is always decoded as Latin1 whatever collation was sent, while SQL
            // Server decodes it with the collation's code page.
            return info.Type == 0xE7 || info.Type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
        }
    }
}
