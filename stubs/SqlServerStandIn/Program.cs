// Stand-in for the blood bank (BBIS) SQL Server, for running this project on one machine; it is
// not SQL Server. It listens on a loopback port, speaks just enough TDS for Microsoft.Data.SqlClient
// with Encrypt=False (PRELOGIN without TLS, LOGIN7, SQL_BATCH), and runs each batch with
// Microsoft.Data.Sqlite in the file <DataDir>/<Initial Catalog>.db, sending every column back as
// NVARCHAR(4000). Usage: SqlServerStandIn <port> <DataDir>
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

int port = int.Parse(args[0]);
string dataDir = args[1];
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Session.Run(client, dataDir));
}

static class Session
{
    const byte Reply = 0x04, PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01;
    const int PacketSize = 4096;

    public static async Task Run(TcpClient client, string dataDir)
    {
        client.NoDelay = true;
        using var _ = client;
        var stream = client.GetStream();
        string? database = null;
        try
        {
            while (await ReadMessage(stream) is (byte type, byte[] payload))
            {
                var reply = new TokenWriter();
                if (type == PreLogin)
                {
                    // VERSION (6 bytes) and ENCRYPTION = 0x02, not supported: no TLS at all.
                    reply.Bytes(0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02);
                }
                else if (type == Login7)
                {
                    // Only the database name is read from LOGIN7. The user name and password are
                    // ignored, so any credentials log in whenever <DataDir>/<name>.db exists,
                    // whereas SQL Server checks them. An empty database name is refused here,
                    // where SQL Server would use the login's default database.
                    int offset = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(68));
                    int length = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(70));
                    string name = Encoding.Unicode.GetString(payload, offset, length * 2);
                    string path = Path.Combine(dataDir, name + ".db");
                    if (name.Length > 0 && name == Path.GetFileName(name) && File.Exists(path))
                    {
                        database = path;
                        reply.LoginAck();
                        reply.Done(0, 0, 0);
                    }
                    else
                    {
                        reply.Error(18456, 14, $"Login failed: cannot open database \"{name}\".");
                        reply.Done(0x0002, 0, 0);
                    }
                }
                else if (type == SqlBatch && database != null)
                {
                    int headers = BinaryPrimitives.ReadInt32LittleEndian(payload);
                    RunBatch(reply, database, Encoding.Unicode.GetString(payload, headers, payload.Length - headers));
                }
                else
                {
                    continue;
                }
                await reply.Send(stream);
            }
        }
        catch (IOException)
        {
            // The client closed the connection.
        }
    }

    static void RunBatch(TokenWriter reply, string database, string sql)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
            connection.Open();
            // The batch text goes to SQLite as it is, so T-SQL that SQL Server accepts, such as
            // TOP, can fail here, and SQLite syntax that SQL Server refuses can succeed.
            using var command = new SqliteCommand(sql, connection);
            using var reader = command.ExecuteReader();
            var results = new List<(string[] Columns, List<string?[]> Rows)>();
            do
            {
                if (reader.FieldCount == 0)
                {
                    continue;
                }
                var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                var rows = new List<string?[]>();
                while (reader.Read())
                {
                    rows.Add(Enumerable.Range(0, reader.FieldCount)
                        .Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))
                        .ToArray());
                }
                results.Add((columns, rows));
            } while (reader.NextResult());

            for (int i = 0; i < results.Count; i++)
            {
                reply.ResultSet(results[i].Columns, results[i].Rows);
                reply.Done((ushort)(i < results.Count - 1 ? 0x0011 : 0x0010), 0x00C1, results[i].Rows.Count);
            }
            if (results.Count == 0)
            {
                reply.Done(0, 0, 0);
            }
        }
        catch (SqliteException e)
        {
            // An error anywhere in the batch discards every result set already read, whereas SQL
            // Server still sends the results of statements that finished before the error.
            reply.Clear();
            reply.Error(50000, 16, e.Message);
            reply.Done(0x0002, 0, 0);
        }
    }

    /// <summary>Reads one client message (all its packets); null when the client has gone.</summary>
    static async Task<(byte Type, byte[] Payload)?> ReadMessage(NetworkStream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try
            {
                await stream.ReadExactlyAsync(header);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], payload.ToArray());
            }
        }
    }

    sealed class TokenWriter
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream buffer = new();

        public void Clear() => buffer.SetLength(0);

        public void Bytes(params byte[] bytes) => buffer.Write(bytes);

        void UInt16(int value) => Bytes((byte)value, (byte)(value >> 8));

        void Int32(int value) => Bytes(BitConverter.GetBytes(value));

        void BVarChar(string text)
        {
            Bytes((byte)text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        public void LoginAck()
        {
            const string program = "SqlServerStandIn";
            Bytes(0xAD);
            UInt16(1 + 4 + 1 + program.Length * 2 + 4);
            Bytes(0x01, 0x74, 0x00, 0x00, 0x04);
            BVarChar(program);
            Bytes(16, 0, 0, 0);
        }

        public void Error(int number, byte severity, string message)
        {
            Bytes(0xAA);
            UInt16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4);
            Int32(number);
            Bytes(1, severity);
            UInt16(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            Bytes(0, 0);
            Int32(1);
        }

        public void Done(ushort status, ushort command, long rowCount)
        {
            Bytes(0xFD);
            UInt16(status);
            UInt16(command);
            Bytes(BitConverter.GetBytes(rowCount));
        }

        public void ResultSet(string[] columns, List<string?[]> rows)
        {
            Bytes(0x81);
            UInt16(columns.Length);
            foreach (var column in columns)
            {
                Int32(0);
                UInt16(0x0001);
                Bytes(0xE7);
                UInt16(8000);
                Bytes(Collation);
                BVarChar(column);
            }
            foreach (var row in rows)
            {
                Bytes(0xD1);
                foreach (var value in row)
                {
                    if (value == null)
                    {
                        UInt16(0xFFFF);
                        continue;
                    }
                    var bytes = Encoding.Unicode.GetBytes(value);
                    UInt16(bytes.Length);
                    Bytes(bytes);
                }
            }
        }

        /// <summary>Sends the tokens as reply packets, each packet in one write.</summary>
        public async Task Send(NetworkStream stream)
        {
            var tokens = buffer.ToArray();
            int id = 1;
            for (int offset = 0; offset < tokens.Length || offset == 0; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, tokens.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(offset + length >= tokens.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                packet[6] = (byte)id++;
                Array.Copy(tokens, offset, packet, 8, length);
                await stream.WriteAsync(packet);
            }
        }
    }
}
