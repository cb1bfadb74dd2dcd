// A stand-in for SQL Server, for running and testing this project; not part of it.
// It listens on 127.0.0.1, speaks the part of the TDS protocol that System.Data.SqlClient uses
// (pre-login without encryption, login, SQL batches and sp_executesql calls) and runs each
// statement on a SQLite database through Microsoft.Data.Sqlite. Every result comes from the SQL.
//
// Usage: SqlServer <port> <database file> <user> <password> [script.sql ...]
// The scripts run once at start; the one login given is the only one accepted.

using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

public static class SqlServerStandIn
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public static void Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("Usage: SqlServer <port> <database file> <user> <password> [script.sql ...]");
            Environment.Exit(2);
        }

        Console.WriteLine("SQL Server stand-in listening on " + Start(args).LocalEndpoint);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Opens the database, runs the scripts and serves each connection on its own thread. Port 0
    /// takes a free port; the listener tells which.
    /// </summary>
    public static TcpListener Start(string[] args)
    {
        var db = new SqliteConnection("Data Source=" + args[1]);
        db.Open();
        foreach (string script in args.Skip(4))
        {
            using var command = new SqliteCommand(File.ReadAllText(script), db);
            command.ExecuteNonQuery();
        }

        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, db, args[2], args[3])) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Serve(TcpClient client, SqliteConnection db, string user, string password)
    {
        using var stream = client.GetStream();
        try
        {
            while (true)
            {
                byte[] message = ReadMessage(stream, out byte type);
                var answer = new BinaryWriter(new MemoryStream());
                try
                {
                    // Packet types other than pre-login, login, SQL batch and RPC, such as an
                    // attention sent to cancel a query, get an error reply here, while SQL Server
                    // acts on them.
                    switch (type)
                    {
                        case 0x12: PreLogin(answer); break;
                        case 0x10:
                            if (!Login(answer, message, user, password))
                            {
                                Send(stream, answer);
                                return;
                            }
                            break;
                        case 0x01: Execute(answer, db, Encoding.Unicode.GetString(message, AllHeaders(message), message.Length - AllHeaders(message)), new List<(string, object)>()); break;
                        case 0x03: Rpc(answer, db, message); break;
                        default: throw new NotSupportedException("Packet type 0x" + type.ToString("X2") + " is not supported.");
                    }
                }
                catch (Exception ex) when (ex is not IOException)
                {
                    answer = new BinaryWriter(new MemoryStream());
                    // Every failure is numbered 50000, plus the SQLite error code for SQLite
                    // failures, not the error number SQL Server would raise, so checks on
                    // SqlException.Number see other values.
                    Error(answer, ex is SqliteException sqlite ? 50000 + sqlite.SqliteErrorCode : 50000, ex.Message);
                    Done(answer, 0x02, 0);
                }

                Send(stream, answer);
            }
        }
        catch (IOException)
        {
            // The client closed the connection.
        }
    }

    /// <summary>
    /// Joins the packets of one request: an 8-byte header each, the last with status bit 0x01.
    /// </summary>
    static byte[] ReadMessage(Stream stream, out byte type)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            var payload = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(payload);
            data.Write(payload);
        }
        while ((header[1] & 0x01) == 0);
        return data.ToArray();
    }

    /// <summary>
    /// Sends the answer as tabular result packets of at most 4096 bytes.
    /// </summary>
    static void Send(Stream stream, BinaryWriter answer)
    {
        byte[] data = ((MemoryStream)answer.BaseStream).ToArray();
        byte packet = 1;
        for (int offset = 0; ; offset += 4088)
        {
            int size = Math.Min(4088, data.Length - offset);
            bool last = offset + size >= data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0 });
            stream.Write(data, offset, size);
            if (last) break;
        }
    }

    static void PreLogin(BinaryWriter w)
    {
        // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte: 0x02, not supported), end.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
    }

    static bool Login(BinaryWriter w, byte[] login, string user, string password)
    {
        string loginUser = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 40), BitConverter.ToUInt16(login, 42) * 2);
        var secret = new byte[BitConverter.ToUInt16(login, 46) * 2];
        for (int i = 0; i < secret.Length; i++)
        {
            // LOGIN7 scrambles each password byte: nibbles swapped, then XOR 0xA5.
            int b = login[BitConverter.ToUInt16(login, 44) + i] ^ 0xA5;
            secret[i] = (byte)((b << 4) | (b >> 4));
        }

        // Only the user name and password are read; the requested database is never checked, so
        // any Initial Catalog is accepted, unlike SQL Server.
        if (loginUser != user || Encoding.Unicode.GetString(secret) != password)
        {
            Error(w, 18456, "Login failed for user '" + loginUser + "'.", 14);
            Done(w, 0x02, 0);
            return false;
        }

        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(t, "SQL Server stand-in");
            t.Write(new byte[] { 16, 0, 0, 0 });
        });
        Done(w, 0, 0);
        return true;
    }

    /// <summary>
    /// sp_executesql: the statement and its declarations, then the named parameters.
    /// </summary>
    static void Rpc(BinaryWriter w, SqliteConnection db, byte[] m)
    {
        int pos = AllHeaders(m);
        int nameLength = BitConverter.ToUInt16(m, pos);
        // The procedure name or ID is skipped unread, so every RPC runs as sp_executesql would,
        // with the first parameter as the statement; SQL Server would call the named procedure.
        pos += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var values = new List<(string, object)>();
        while (pos < m.Length)
        {
            string name = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2);
            pos += 1 + m[pos] * 2 + 1;
            byte type = m[pos++];
            object value;
            if (type == 0x26)
            {
                int length = m[pos + 1];
                pos += 2;
                value = length switch { 0 => null, 1 => m[pos], 2 => BitConverter.ToInt16(m, pos), 4 => BitConverter.ToInt32(m, pos), _ => BitConverter.ToInt64(m, pos) };
                pos += length;
            }
            else if (type == 0xE7)
            {
                bool plp = BitConverter.ToUInt16(m, pos) == 0xFFFF;
                pos += 7;
                var text = new MemoryStream();
                if (plp)
                {
                    bool isNull = BitConverter.ToInt64(m, pos) == -1;
                    pos += isNull ? 8 : 12;
                    for (int chunk = isNull ? 0 : BitConverter.ToInt32(m, pos - 4); chunk != 0; chunk = BitConverter.ToInt32(m, pos - 4))
                    {
                        text.Write(m, pos, chunk);
                        pos += chunk + 4;
                    }

                    value = isNull ? null : Encoding.Unicode.GetString(text.ToArray());
                }
                else
                {
                    int length = BitConverter.ToUInt16(m, pos);
                    value = length == 0xFFFF ? null : Encoding.Unicode.GetString(m, pos + 2, length);
                    pos += 2 + (length == 0xFFFF ? 0 : length);
                }
            }
            else
            {
                // Only intN and nvarchar parameters are read; any other type, such as datetime or
                // decimal, fails the whole call, though SQL Server takes them.
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }

            values.Add((name, value));
        }

        Execute(w, db, (string)values[0].Item2, values.Skip(2).ToList());
    }

    /// <summary>
    /// Rewrites the T-SQL that SQLite lacks (TOP n, WITH(READUNCOMMITTED)), runs it and writes
    /// each result set, then a final DONE with the count of changed rows.
    /// </summary>
    static void Execute(BinaryWriter w, SqliteConnection db, string sql, List<(string, object)> parameters)
    {
        sql = Regex.Replace(sql, @"WITH\s*\(\s*READUNCOMMITTED\s*\)", "", RegexOptions.IgnoreCase);
        // Only a TOP right after the statement's first SELECT is rewritten, as LIMIT at the end;
        // TOP in a subquery, or other T-SQL such as GETDATE, reaches SQLite unchanged and fails
        // where SQL Server would run it.
        sql = Regex.Replace(sql, @"^(\s*SELECT\s+)TOP\s+(\d+)\s+(.*)$", "$1$3 LIMIT $2", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        lock (db)
        {
            using var command = new SqliteCommand(sql, db);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }

            long before = TotalChanges(db);
            bool results = false;
            using (var reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        results = true;
                        Result(w, reader);
                    }
                }
                while (reader.NextResult());
            }

            long changes = TotalChanges(db) - before;
            Done(w, results ? 0 : 0x10, changes);
        }
    }

    static long TotalChanges(SqliteConnection db)
    {
        using var command = new SqliteCommand("SELECT total_changes()", db);
        return (long)command.ExecuteScalar();
    }

    /// <summary>
    /// Declared SMALLINT columns go as smallint, INT as int, everything else as nvarchar.
    /// </summary>
    static void Result(BinaryWriter w, SqliteDataReader reader)
    {
        var sizes = new byte[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)sizes.Length);
        for (int i = 0; i < sizes.Length; i++)
        {
            string type = reader.GetDataTypeName(i).ToUpperInvariant();
            // A declared INTEGER also goes as int; dates, decimals and bits reach the client as
            // nvarchar text, not in the column types SQL Server would report.
            sizes[i] = (byte)(type == "SMALLINT" ? 2 : type == "INT" || type == "INTEGER" ? 4 : 0);
            w.Write(0);
            w.Write((ushort)0x0001);
            if (sizes[i] > 0)
            {
                w.Write((byte)0x26);
                w.Write(sizes[i]);
            }
            else
            {
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
            }

            BVarChar(w, reader.GetName(i));
        }

        long rows = 0;
        while (reader.Read())
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < sizes.Length; i++)
            {
                if (sizes[i] > 0)
                {
                    w.Write(reader.IsDBNull(i) ? (byte)0 : sizes[i]);
                    if (reader.IsDBNull(i)) continue;
                    if (sizes[i] == 2) w.Write((short)reader.GetInt64(i)); else w.Write((int)reader.GetInt64(i));
                }
                else if (reader.IsDBNull(i))
                {
                    w.Write((ushort)0xFFFF);
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }

            rows++;
        }

        Done(w, 0x11, rows);
    }

    static int AllHeaders(byte[] message)
    {
        return BitConverter.ToInt32(message, 0);
    }

    static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
    {
        var data = new MemoryStream();
        body(new BinaryWriter(data));
        w.Write(type);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    static void Error(BinaryWriter w, int number, string message, byte severity = 16)
    {
        Token(w, 0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            t.Write(severity);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(t, "stand-in");
            BVarChar(t, "");
            t.Write(1);
        });
    }

    static void Done(BinaryWriter w, int status, long count)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
