// Stand-in for the SQL Server that holds the OperationsManager database. It serves the database on
// a port of this machine with the part of TDS that System.Data.SqlClient uses (PRELOGIN, LOGIN7,
// SQL batch, RPC sp_executesql), a thread per connection, and hands each statement with its
// parameters on to SQLite. The database file is created from OperationsManager.sql on first start.
// Usage: mono OperationsManager.exe [port, default 1433] [database file, default OperationsManager.db]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace OperationsManager
{
    public static class Program
    {
        internal const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private static string connectionString;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string file = args.Length > 1 ? args[1] : "OperationsManager.db";
            bool create = !File.Exists(file);
            connectionString = "Data Source=" + file;
            SqliteFunction.RegisterFunction(typeof(GetUtcDate));
            SqliteFunction.RegisterFunction(typeof(DateAdd));
            if (create)
            {
                using (var schema = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("OperationsManager.sql")))
                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    new SqliteCommand(schema.ReadToEnd(), connection).ExecuteNonQuery();
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("OperationsManager database " + file + " on port " + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    switch (type)
                    {
                        case 0x12: PreLogin(reply); break;
                        case 0x10: Login(reply, message); break;
                        case 0x01: Execute(reply, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), new Dictionary<string, object>()); break;
                        case 0x03: ExecuteRpc(reply, message); break;
                        // Any other packet type, such as an attention, gets no reply here, whereas
                        // SQL Server acknowledges an attention with a DONE token.
                        default: continue;
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
        }

        // reads the packets of one message; null when the client has gone
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header)) return null;
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, data)) return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0) return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(4088, data.Length - offset);
                byte status = (byte)(offset + size == data.Length ? 1 : 0);
                stream.Write(new byte[] { 0x04, status, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }

        // options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
        private static void PreLogin(BinaryWriter w)
        {
            byte[] lengths = { 6, 1, 1, 0, 1 };
            int offset = lengths.Length * 5 + 1;
            for (byte token = 0; token < lengths.Length; token++)
            {
                w.Write(new byte[] { token, (byte)(offset >> 8), (byte)offset, 0, lengths[token] });
                offset += lengths[token];
            }
            w.Write(new byte[] { 0xFF, 10, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// Any login is accepted here: no credentials or SSPI are checked, and the database named
        /// need not exist. SQL Server authenticates the login and refuses a database it does not
        /// hold.
        /// </summary>
        private static void Login(BinaryWriter w, byte[] login)
        {
            // the database name's offset and length (in characters) stand at bytes 68 and 70
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            EnvChange(w, 1, BVarChar(database));
            EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            EnvChange(w, 4, BVarChar("8000"));
            byte[] program = BVarChar("OperationsManager");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + program.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            w.Write(program);
            w.Write(new byte[] { 10, 0, 0, 0 });
            Done(w, 0, 0, 0);
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + 1));
            w.Write(type);
            w.Write(newValue);
            w.Write((byte)0);
        }

        private static byte[] BVarChar(string text)
        {
            var bytes = new byte[1 + text.Length * 2];
            bytes[0] = (byte)text.Length;
            Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 1);
            return bytes;
        }

        private static void Done(BinaryWriter w, ushort status, ushort command, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rowCount);
        }

        // sp_executesql: the statement, the declarations, then one NVARCHAR parameter per value
        private static void ExecuteRpc(BinaryWriter w, byte[] m)
        {
            int p = BitConverter.ToInt32(m, 0) + 6;
            string sql = null;
            var values = new Dictionary<string, object>();
            try
            {
                for (int n = 0; p < m.Length; n++)
                {
                    string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                    p += 1 + m[p] * 2 + 1;
                    // Any parameter that is not NVARCHAR fails the whole call here, whereas SQL
                    // Server takes parameters of every type. Callers must therefore bind strings,
                    // as ManagementGroup does with the formatted time.
                    if (m[p] != 0xE7) throw new NotSupportedException("parameter type 0x" + m[p].ToString("X2"));
                    bool plp = BitConverter.ToUInt16(m, p + 1) == 0xFFFF;
                    p += 8;
                    var text = new MemoryStream();
                    bool isNull = plp ? BitConverter.ToInt64(m, p) == -1 : BitConverter.ToUInt16(m, p) == 0xFFFF;
                    if (plp)
                    {
                        p += 8;
                        for (int chunk; !isNull && (chunk = BitConverter.ToInt32(m, p)) > 0; p += 4 + chunk)
                        {
                            text.Write(m, p + 4, chunk);
                        }
                        p += isNull ? 0 : 4;
                    }
                    else
                    {
                        int length = isNull ? 0 : BitConverter.ToUInt16(m, p);
                        text.Write(m, p + 2, length);
                        p += 2 + length;
                    }
                    object value = isNull ? (object)DBNull.Value : Encoding.Unicode.GetString(text.ToArray());
                    if (n == 0) sql = (string)value;
                    else if (n > 1) values[name] = value;
                }
            }
            catch (Exception ex)
            {
                Error(w, ex.Message);
                return;
            }
            Execute(w, sql, values);
        }

        private static void Execute(BinaryWriter reply, string sql, Dictionary<string, object> values)
        {
            var w = new BinaryWriter(new MemoryStream());
            try
            {
                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    // SQLite would read DATEADD's bare date part as a column name
                    var cmd = new SqliteCommand(Regex.Replace(sql, @"DATEADD\(\s*(\w+)\s*,", "DATEADD('$1',", RegexOptions.IgnoreCase), connection);
                    foreach (var value in values)
                    {
                        cmd.Parameters.AddWithValue(value.Key, value.Value);
                    }
                    // Only the first result set is sent, since NextResult is never called; SQL
                    // Server returns every result set of a batch.
                    using (SqliteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.FieldCount == 0)
                        {
                            Done(w, 0x10, 0, rdr.RecordsAffected);
                        }
                        else
                        {
                            // every column goes as nullable NVARCHAR(4000) text
                            w.Write((byte)0x81);
                            w.Write((ushort)rdr.FieldCount);
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                w.Write(new byte[] { 0, 0, 0, 0, 0x09, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                                w.Write(BVarChar(rdr.GetName(i)));
                            }
                            long rows = 0;
                            for (; rdr.Read(); rows++)
                            {
                                w.Write((byte)0xD1);
                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(rdr.GetValue(i), CultureInfo.InvariantCulture));
                                    w.Write(rdr.IsDBNull(i) ? (ushort)0xFFFF : (ushort)text.Length);
                                    w.Write(text);
                                }
                            }
                            Done(w, 0x10, 0xC1, rows);
                        }
                    }
                }
                reply.Write(((MemoryStream)w.BaseStream).ToArray());
            }
            catch (Exception ex)
            {
                Error(reply, ex.Message);
            }
        }

        private static void Error(BinaryWriter w, string message)
        {
            byte[] server = BVarChar("OperationsManager");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
            // Every error goes out as number 50000, severity 16, whatever failed; SQL Server sends
            // the number of the actual error.
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(server);
            w.Write((byte)0);
            w.Write(0);
            Done(w, 0x02, 0, 0);
        }
    }

    [SqliteFunction(Name = "getutcdate", Arguments = 0, FuncType = FunctionType.Scalar)]
    internal class GetUtcDate : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // This gives text to the second, whereas SQL Server's GETUTCDATE returns a datetime
            // with fractions of a second.
            return DateTime.UtcNow.ToString(Program.TimeFormat);
        }
    }

    // DATEADD(MINUTE, number, date), the date part quoted by Execute
    [SqliteFunction(Name = "DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal class DateAdd : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            // Any date part but MINUTE fails here; SQL Server's DATEADD takes the other date parts
            // too.
            if (!"MINUTE".Equals(args[0] as string, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("DATEADD date part " + args[0]);
            }
            DateTime date = DateTime.ParseExact(args[2].ToString(), Program.TimeFormat, CultureInfo.InvariantCulture);
            return date.AddMinutes(Convert.ToDouble(args[1], CultureInfo.InvariantCulture)).ToString(Program.TimeFormat);
        }
    }
}
