// Stand-in for Microsoft SQL Server: one client connection speaking TDS 7.4 (PRELOGIN without
// encryption, LOGIN7, SQLBatch, RPC), translating the few T-SQL forms SQLite lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace NormeTix.SqlServerStandIn
{
    /// <summary>
    /// Speaks TDS to one client and passes each batch, almost unchanged, to the SQLite file opened
    /// at login, so it accepts only SQL that SQLite understands, where SQL Server runs full T-SQL.
    /// </summary>
    public class TdsSession
    {
        const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        internal static readonly KeyValuePair<string, object>[] NoParameters = new KeyValuePair<string, object>[0];
        static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+\[?(\w+)\]?(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private readonly SqlServer server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private SqliteConnection database;
        private int packetSize = 4096;

        public TdsSession(SqlServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    var response = new TdsWriter();
                    if (type == 0x12)
                        PreLogin(response);
                    else if (type == 0x10 && !Login(message, response))
                    {
                        Send(response);
                        break;
                    }
                    else if (type == 0x01)
                        Respond(response, () => Execute(database, Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), NoParameters, response, false));
                    else if (type == 0x03)
                        Respond(response, () => Call(message, response));
                    else if (type == 0x06)
                        response.Done(Done, DoneAttention, 0, 0);
                    Send(response);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (database != null)
                    database.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(header))
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        void Send(TdsWriter response)
        {
            var data = response.ToArray();
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += packetSize - 8)
            {
                var length = Math.Min(packetSize - 8, data.Length - offset);
                var last = offset + length >= data.Length;
                var header = new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
            }
        }

        static void PreLogin(TdsWriter response)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
            var options = new[] { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var offset = options.Length * 5 + 1;
            for (byte token = 0; token < options.Length; token++)
            {
                response.Write(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[token].Length });
                offset += options[token].Length;
            }
            response.Write((byte)0xFF);
            foreach (var option in options)
                response.Write(option);
        }

        bool Login(byte[] message, TdsWriter response)
        {
            Func<int, int> u16 = at => BitConverter.ToUInt16(message, at);
            Func<int, string> field = at => Encoding.Unicode.GetString(message, u16(at), u16(at + 2) * 2);
            var password = message.Skip(u16(44)).Take(u16(46) * 2).Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray();
            var user = field(40);
            var databaseName = field(68);

            if (user != server.User || Encoding.Unicode.GetString(password) != server.Password)
            {
                response.Error(18456, 14, string.Format("Login failed for user '{0}'.", user));
                response.Done(Done, DoneError, 0, 0);
                return false;
            }
            // An empty database name opens a fresh in-memory SQLite database for this session
            // alone, while SQL Server would use the login's default database.
            database = server.Open(databaseName);
            if (database == null)
            {
                response.Error(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", databaseName));
                response.Done(Done, DoneError, 0, 0);
                return false;
            }

            response.EnvChange(1, databaseName, "master");
            var collation = new TdsWriter();
            collation.Write((byte)7);
            collation.Write((byte)Collation.Length);
            collation.Write(Collation);
            collation.Write((byte)0);
            response.Token(0xE3, collation);
            packetSize = BitConverter.ToInt32(message, 8);
            response.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");

            var loginAck = new TdsWriter();
            loginAck.Write((byte)1);
            loginAck.Write(new byte[] { 0x74, 0, 0, 4 });
            loginAck.BVarChar("SQL Server stand-in");
            loginAck.Write(new byte[] { 11, 0, 0, 0 });
            response.Token(0xAD, loginAck);
            response.Done(Done, 0, 0, 0);
            return true;
        }

        static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        static void Respond(TdsWriter response, Action execute)
        {
            try
            {
                execute();
            }
            catch (Exception ex)
            {
                // Any failure discards the partial response and becomes error 50000, severity 16,
                // carrying the exception text, whereas SQL Server reports each error under its own
                // number.
                response.SetLength(0);
                response.Error(50000, 16, ex.Message);
                response.Done(Done, DoneError, 0, 0);
            }
        }

        void Call(byte[] message, TdsWriter response)
        {
            var position = HeadersLength(message);
            var nameLength = BitConverter.ToUInt16(message, position);
            // Any procedure id given in place of a name is treated as sp_executesql, while SQL
            // Server maps each id to its own system procedure.
            var procedure = nameLength == 0xFFFF ? "sp_executesql" : Encoding.Unicode.GetString(message, position + 2, nameLength * 2);
            position += nameLength == 0xFFFF ? 4 + 2 : 2 + nameLength * 2 + 2;

            var parameters = new List<KeyValuePair<string, object>>();
            while (position < message.Length && message[position] != 0xFF)
            {
                var name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
                position += 1 + message[position] * 2 + 1;
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(message, ref position)));
            }

            if (procedure == "sp_executesql")
            {
                // The second sp_executesql argument, the parameter declarations, is skipped.
                // Values are bound as sent, without the types and lengths SQL Server would apply
                // from that list.
                Execute(database, (string)parameters[0].Value, parameters.Skip(2), response, true);
                return;
            }

            procedure = Regex.Replace(procedure, @"^(\[?dbo\]?\.)?\[?|\]$", "", RegexOptions.IgnoreCase);
            string body = null;
            using (var command = database.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE name = '__procedures'";
                if (command.ExecuteScalar() != null)
                {
                    command.CommandText = "SELECT body FROM __procedures WHERE name = @name";
                    command.Parameters.Add(new SqliteParameter("@name", procedure));
                    body = command.ExecuteScalar() as string;
                }
            }
            if (body == null)
                throw new InvalidOperationException(string.Format("Could not find stored procedure '{0}'.", procedure));
            // The parameter list in the procedure's CREATE text is ignored. Arguments bind by the
            // names the client sends, so there are no defaults or OUTPUT parameters as in SQL
            // Server.
            Execute(database, body, parameters, response, true);
        }

        static object ReadValue(byte[] message, ref int position)
        {
            // Only the parameter types handled below are read, and any other type throws. SQL
            // Server accepts every TDS type.
            var type = message[position++];
            if (type == 0xE7 || type == 0xEF || type == 0xA5 || type == 0xAD)
            {
                var maximum = BitConverter.ToUInt16(message, position);
                position += type == 0xA5 || type == 0xAD ? 2 : 2 + Collation.Length;
                byte[] bytes = null;
                if (maximum == 0xFFFF)
                {
                    var total = BitConverter.ToUInt64(message, position);
                    position += 8;
                    var chunks = new MemoryStream();
                    for (int chunk; total != ulong.MaxValue && (chunk = BitConverter.ToInt32(message, position)) > 0; position += chunk)
                        chunks.Write(message, position += 4, chunk);
                    position += total != ulong.MaxValue ? 4 : 0;
                    bytes = total != ulong.MaxValue ? chunks.ToArray() : null;
                }
                else
                {
                    var length = BitConverter.ToUInt16(message, position);
                    position += 2;
                    if (length != 0xFFFF)
                        bytes = message.Skip(position).Take(length).ToArray();
                    position += length != 0xFFFF ? length : 0;
                }
                if (bytes == null)
                    return DBNull.Value;
                return type == 0xA5 || type == 0xAD ? (object)bytes : Encoding.Unicode.GetString(bytes);
            }

            var scale = 0;
            if (type == 0x6A || type == 0x6C)
            {
                scale = message[position + 2];
                position += 2;
            }
            else if (type != 0x26 && type != 0x68 && type != 0x6D && type != 0x6F)
                throw new NotSupportedException(string.Format("Parameters of TDS type 0x{0:X2} are not supported.", type));
            var size = message[position + 1];
            position += 2 + size;
            var at = position - size;
            if (size == 0)
                return DBNull.Value;
            switch (type)
            {
                case 0x26:
                    return size == 8 ? BitConverter.ToInt64(message, at) : size == 4 ? BitConverter.ToInt32(message, at) : size == 2 ? BitConverter.ToInt16(message, at) : message[at];
                case 0x68:
                    return message[at] != 0;
                case 0x6D:
                    return size == 8 ? BitConverter.ToDouble(message, at) : BitConverter.ToSingle(message, at);
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(message, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(message, at + 4) * 10 / 3.0));
                default:
                    var part = new int[3];
                    Buffer.BlockCopy(message, at + 1, part, 0, Math.Min(12, size - 1));
                    return new decimal(part[0], part[1], part[2], message[at] == 0, (byte)scale);
            }
        }

        public static string Translate(string sql)
        {
            // Beyond the dbo prefix and @@version, no T-SQL is rewritten, and @@version yields a
            // SQLite version string rather than a SQL Server one.
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, "@@version", "('SQLite ' || sqlite_version())", RegexOptions.IgnoreCase);
        }

        public static void Execute(SqliteConnection database, string sql, IEnumerable<KeyValuePair<string, object>> parameters, TdsWriter response, bool rpc)
        {
            sql = Translate(sql);
            var procedure = CreateProcedure.Match(sql);
            using (var command = database.CreateCommand())
            {
                if (procedure.Success)
                {
                    // The procedure body is stored as text and is not checked until it is called,
                    // while SQL Server parses it at creation time.
                    command.CommandText = "CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT); INSERT INTO __procedures VALUES (@name, @body)";
                    command.Parameters.Add(new SqliteParameter("@name", procedure.Groups[1].Value));
                    command.Parameters.Add(new SqliteParameter("@body", procedure.Groups[3].Value.Trim()));
                    command.ExecuteNonQuery();
                    response.Done(rpc ? DoneProc : Done, 0, 0, 0);
                    return;
                }

                command.CommandText = sql;
                // Decimal parameters become doubles before binding, so digits past double
                // precision are lost, unlike SQL Server's exact decimal.
                foreach (var parameter in parameters)
                    command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value is decimal ? Convert.ToDouble(parameter.Value) : parameter.Value));
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            WriteResult(reader, response, rpc ? DoneInProc : Done);
                    } while (reader.NextResult());
                    var affected = reader.RecordsAffected;
                    response.Done(rpc ? DoneProc : Done, (ushort)(affected >= 0 ? DoneCount : 0), 0xC3, affected);
                }
            }
        }

        static void WriteResult(SqliteDataReader reader, TdsWriter response, byte done)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            var types = new Type[reader.FieldCount];
            var metadata = new TdsWriter();
            metadata.Write((ushort)reader.FieldCount);
            for (var i = 0; i < types.Length; i++)
            {
                // Column types are guessed from each column's first non-null value rather than
                // from declared types as SQL Server does. An all-null or empty column is sent as a
                // string, fractional numbers as float, and integers as int unless the declared
                // type contains BIGINT or a value exceeds int's range.
                var value = rows.Select(row => row[i]).FirstOrDefault(v => !(v is DBNull));
                types[i] = value is bool || value is DateTime || value is byte[] ? value.GetType() : typeof(string);
                if (value is double || value is decimal || value is float)
                    types[i] = typeof(double);
                if (value is int || value is long || value is short || value is byte)
                    types[i] = reader.GetDataTypeName(i).ToUpperInvariant().Contains("BIGINT") || rows.Any(row => !(row[i] is DBNull) && Math.Abs(Convert.ToDecimal(row[i])) > int.MaxValue) ? typeof(long) : typeof(int);

                metadata.Write(0);
                metadata.Write((ushort)0x0001);
                metadata.WriteType(types[i]);
                metadata.BVarChar(reader.GetName(i));
            }
            response.Write((byte)0x81);
            response.Write(metadata.ToArray());

            foreach (var row in rows)
            {
                response.Write((byte)0xD1);
                for (var i = 0; i < types.Length; i++)
                    response.WriteValue(types[i], row[i]);
            }
            response.Done(done, (ushort)(DoneCount | DoneMore), 0xC1, rows.Count);
        }
    }

    /// <summary>
    /// Stand-in for Microsoft SQL Server: writes the TDS tokens of a response.
    /// </summary>
    public class TdsWriter : BinaryWriter
    {
        public TdsWriter()
            : base(new MemoryStream(), Encoding.Unicode)
        {
        }

        public byte[] ToArray()
        {
            return ((MemoryStream)BaseStream).ToArray();
        }

        public void SetLength(long length)
        {
            BaseStream.SetLength(length);
        }

        public void BVarChar(string value)
        {
            Write((byte)value.Length);
            Write(Encoding.Unicode.GetBytes(value));
        }

        public void Token(byte token, TdsWriter body)
        {
            Write(token);
            Write((ushort)body.BaseStream.Length);
            Write(body.ToArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var body = new TdsWriter();
            body.Write(type);
            body.BVarChar(newValue);
            body.BVarChar(oldValue);
            Token(0xE3, body);
        }

        public void Error(int number, byte severity, string message)
        {
            var body = new TdsWriter();
            body.Write(number);
            body.Write((byte)1);
            body.Write(severity);
            body.Write((ushort)message.Length);
            body.Write(Encoding.Unicode.GetBytes(message));
            body.BVarChar("SqlServerStandIn");
            body.BVarChar("");
            body.Write(1);
            Token(0xAA, body);
        }

        public void Done(byte token, ushort status, ushort command, long rowCount)
        {
            Write(token);
            Write(status);
            Write(command);
            Write(rowCount);
        }

        public void WriteType(Type type)
        {
            if (type == typeof(string) || type == typeof(byte[]))
            {
                Write((byte)(type == typeof(string) ? 0xE7 : 0xA5));
                // Strings and binaries are always declared with maximum length and sent as chunked
                // values, whereas SQL Server reports each column's declared length.
                Write((ushort)0xFFFF);
                if (type == typeof(string))
                    Write(TdsSession.Collation);
                return;
            }
            Write(type == typeof(bool) ? (byte)0x68 : type == typeof(double) ? (byte)0x6D : type == typeof(DateTime) ? (byte)0x6F : (byte)0x26);
            Write((byte)Size(type));
        }

        static int Size(Type type)
        {
            return type == typeof(bool) ? 1 : type == typeof(int) ? 4 : 8;
        }

        public void WriteValue(Type type, object value)
        {
            if (type == typeof(string) || type == typeof(byte[]))
            {
                var bytes = value is DBNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                if (bytes == null)
                    return;
                if (bytes.Length > 0)
                {
                    Write(bytes.Length);
                    Write(bytes);
                }
                Write(0);
                return;
            }
            if (value is DBNull)
            {
                Write((byte)0);
                return;
            }
            Write((byte)Size(type));
            if (type == typeof(bool))
                Write(Convert.ToBoolean(value));
            else if (type == typeof(double))
                Write(Convert.ToDouble(value));
            else if (type == typeof(int))
                Write(Convert.ToInt32(value));
            else if (type == typeof(long))
                Write(Convert.ToInt64(value));
            else
            {
                var time = Convert.ToDateTime(value) - new DateTime(1900, 1, 1);
                Write((int)Math.Floor(time.TotalDays));
                Write((uint)Math.Round((time - TimeSpan.FromDays(Math.Floor(time.TotalDays))).TotalMilliseconds * 0.3));
            }
        }
    }
}
