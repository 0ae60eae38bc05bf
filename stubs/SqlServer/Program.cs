// Stand-in for Microsoft SQL Server, which can't be had on these machines.
// A small TDS server on 127.0.0.1 that speaks the part of the protocol that Mono's
// System.Data.SqlClient sends for ClientDbLib (LINQ to SQL and its raw T-SQL),
// rewrites that T-SQL for SQLite and hands it to SQLite (Microsoft.Data.Sqlite),
// which does the storing and querying.
// Usage: dotnet SqlServer.dll [port] [database file]   (defaults: 1433 WeldaVik.db)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string file = args.Length > 1 ? args[1] : "WeldaVik.db";
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", database " + Path.GetFullPath(file));
            while (true)
            {
                Session session = new Session(listener.AcceptTcpClient(), "Data Source=" + file + ";Default Timeout=30");
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    // One client connection: reads TDS messages, answers with a token stream.
    class Session
    {
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        static readonly Regex DatePattern = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?$");

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly SqliteConnection db;
        readonly MemoryStream reply = new MemoryStream();
        long transaction;

        public Session(TcpClient client, string connectionString)
        {
            this.client = client;
            stream = client.GetStream();
            db = new SqliteConnection(connectionString);
        }

        public void Run()
        {
            try
            {
                db.Open();
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: Batch(message); break;
                        case 0x03: Rpc(message); break;
                        case 0x0E: TransactionManager(message); break;
                        default: Error("Unsupported TDS packet type " + type); Done(0xFD, 0x02, 0, 0); break;
                    }
                    Send();
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Session ended: " + ex.Message);
            }
            finally
            {
                db.Dispose();
                client.Close();
            }
        }

        #region packets

        // Reads one message, which may span several packets.
        byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        // Sends the reply as tabular result packets of at most PacketSize bytes.
        void Send()
        {
            byte[] data = reply.ToArray();
            reply.SetLength(0);
            int offset = 0;
            byte id = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + chunk == data.Length ? 1 : 0);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = id++;
                Array.Copy(data, offset, packet, 8, chunk);
                stream.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < data.Length);
        }

        #endregion

        #region requests

        void PreLogin()
        {
            // VERSION 11.0, ENCRYPTION NOT_SUP, INSTOPT, MARS off
            byte[] ids = { 0, 1, 2, 4 };
            byte[][] options = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            int offset = ids.Length * 5 + 1;
            for (int i = 0; i < ids.Length; i++)
            {
                Byte(ids[i]);
                Byte(offset >> 8);
                Byte(offset);
                Byte(0);
                Byte(options[i].Length);
                offset += options[i].Length;
            }
            Byte(0xFF);
            foreach (byte[] option in options)
                reply.Write(option);
        }

        /// <summary>
        /// Every login gets a success answer without the login record being read, so no user name
        /// or password is checked and the database is always reported as WeldaVik. SQL Server
        /// checks the login and switches to the database the client names.
        /// </summary>
        void Login()
        {
            Byte(0xAD);
            int start = BeginLength();
            Byte(1);
            reply.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar("SQL Server stand-in");
            reply.Write(new byte[] { 11, 0, 0, 0 });
            EndLength(start);
            EnvChange(1, "WeldaVik", "master");
            // The packet size is always PacketSize, whatever size the client asked for, whereas
            // SQL Server takes the size the client requests within its limits.
            EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            Byte(0xE3);
            start = BeginLength();
            Byte(7);
            Byte(Collation.Length);
            reply.Write(Collation);
            Byte(0);
            EndLength(start);
            Done(0xFD, 0, 0, 0);
        }

        void Batch(byte[] message)
        {
            int start = BitConverter.ToInt32(message, 0);
            Execute(Encoding.Unicode.GetString(message, start, message.Length - start), new KeyValuePair<string, object>[0], false);
        }

        // RPC: only sp_executesql (ProcID 10), with @stmt, @params and the values.
        void Rpc(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            try
            {
                if (BitConverter.ToUInt16(message, pos) != 0xFFFF || BitConverter.ToUInt16(message, pos + 2) != 10)
                    throw new NotSupportedException("Only sp_executesql is supported");
                pos += 6;
                while (pos < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    pos += 2 + message[pos] * 2;
                    parameters.Add(new KeyValuePair<string, object>(name, ReadValue(message, ref pos)));
                }
            }
            catch (Exception ex)
            {
                Error(ex.Message);
                Done(0xFE, 0x02, 0, 0);
                return;
            }
            // The @params declaration at index 1 is skipped, so the declared parameter types play
            // no part and each value is bound to SQLite by name alone. SQL Server converts each
            // value to its declared type.
            Execute((string)parameters[0].Value, parameters.Skip(2), true);
        }

        void TransactionManager(byte[] message)
        {
            int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
            try
            {
                // Only begin (5), commit (7) and rollback (8) are served. The isolation level and
                // transaction name in the request are ignored, and every begin becomes BEGIN
                // IMMEDIATE in SQLite. SQL Server also handles other requests and applies the
                // requested isolation level.
                if (request < 5 || request > 8 || request == 6)
                    throw new NotSupportedException("Unsupported transaction manager request " + request);
                Run(request == 5 ? "BEGIN IMMEDIATE" : request == 7 ? "COMMIT" : "ROLLBACK");
                Byte(0xE3);
                int start = BeginLength();
                if (request == 5)
                {
                    Byte(8);
                    Byte(8);
                    Long(++transaction);
                    Byte(0);
                }
                else
                {
                    Byte(request == 7 ? 9 : 10);
                    Byte(0);
                    Byte(8);
                    Long(transaction);
                }
                EndLength(start);
                Done(0xFD, 0, 0, 0);
            }
            catch (Exception ex)
            {
                Error(ex.Message);
                Done(0xFD, 0x02, 0, 0);
            }
        }

        void Run(string sql)
        {
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        // Runs each statement of the T-SQL and writes its result: COLMETADATA, ROWs, and a DONE
        // (DONEINPROC in an RPC) with the row count; an ERROR token with SQLite's message on failure.
        void Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters, bool rpc)
        {
            Console.WriteLine("SQL: " + sql);
            bool failed = false;
            try
            {
                foreach (string statement in Split(Rewrite(sql)))
                {
                    using (SqliteCommand command = db.CreateCommand())
                    {
                        command.CommandText = statement;
                        foreach (KeyValuePair<string, object> parameter in parameters)
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.FieldCount == 0)
                            {
                                Done(rpc ? 0xFF : 0xFD, 0x11, 0xC5, reader.RecordsAffected);
                                continue;
                            }
                            List<object[]> rows = new List<object[]>();
                            char[] kinds = null;
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                                if (kinds == null)
                                    kinds = Kinds(reader, row);
                            }
                            WriteResult(reader, kinds ?? Kinds(reader, null), rows);
                            Done(rpc ? 0xFF : 0xFD, 0x11, 0xC1, rows.Count);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Error(ex.Message);
                failed = true;
            }
            if (rpc)
            {
                Byte(0x79);
                Int(failed ? 1 : 0);
            }
            Done(rpc ? 0xFE : 0xFD, failed ? 0x02 : 0, 0, 0);
        }

        #endregion

        #region T-SQL for SQLite

        static string Rewrite(string sql)
        {
            RegexOptions options = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"IF\s+EXISTS\s*\(\s*SELECT\s+name\s+FROM\s+sys\.sysobjects[^)]*\)\s*DROP\s+TABLE\s+(\w+)", "DROP TABLE IF EXISTS $1", options);
            sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", options);
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", options);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", options);
            return Regex.Replace(sql, @"\bSELECT\s+CONVERT\s*\(\s*Int\s*,\s*SCOPE_IDENTITY\s*\(\s*\)\s*\)", "; SELECT last_insert_rowid()", options);
        }

        // Splits at the semicolons outside quotes; SELECT TOP (n) becomes a LIMIT.
        static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            bool quoted = false;
            for (int i = 0, start = 0; i <= sql.Length; i++)
            {
                if (i < sql.Length && sql[i] == '\'')
                    quoted = !quoted;
                else if (i == sql.Length || (sql[i] == ';' && !quoted))
                {
                    string statement = sql.Substring(start, i - start);
                    Match top = Regex.Match(statement, @"^\s*SELECT\s+TOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
                    if (top.Success)
                        statement = "SELECT" + statement.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
                    if (statement.Trim().Length > 0)
                        statements.Add(statement);
                    start = i + 1;
                }
            }
            return statements;
        }

        // Column kinds from the declared types (int, bit, varchar, DATETIME), else from the value:
        // i = int, b = bit, d = datetime, s = nvarchar(max).
        static char[] Kinds(SqliteDataReader reader, object[] row)
        {
            char[] kinds = new char[reader.FieldCount];
            for (int i = 0; i < kinds.Length; i++)
            {
                // When there are no rows, every column becomes 's' (nvarchar(max)), because
                // declared types are read only once a row exists. SQL Server reports the declared
                // column types even for an empty result. Declared types outside the int, bit and
                // date families also go out as nvarchar(max).
                string type = row == null ? "TEXT" : reader.GetDataTypeName(i).ToUpperInvariant();
                kinds[i] = type.Contains("INT") ? 'i' : type.Contains("BIT") ? 'b' : type.Contains("DATE") ? 'd'
                    : type == "TEXT" && row != null && row[i] is string s && DatePattern.IsMatch(s) ? 'd' : 's';
            }
            return kinds;
        }

        #endregion

        #region values

        object ReadValue(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            if (type == 0x26 || type == 0x68 || type == 0x6F)
            {
                int length = m[pos + 1];
                int at = pos + 2;
                pos = at + length;
                if (length == 0)
                    return null;
                if (type == 0x68)
                    return m[at] != 0 ? 1 : 0;
                if (type == 0x6F)
                {
                    DateTime value = BaseDate.AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds((int)(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0 + 0.5));
                    return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                }
                return BitConverter.ToInt32(m, at);
            }
            if (type == 0xE7)
            {
                bool plp = BitConverter.ToUInt16(m, pos) == 0xFFFF;
                pos += 7;
                if (!plp)
                {
                    int length = BitConverter.ToUInt16(m, pos);
                    pos += 2;
                    if (length == 0xFFFF)
                        return null;
                    pos += length;
                    return Encoding.Unicode.GetString(m, pos - length, length);
                }
                if (BitConverter.ToUInt64(m, pos) == ulong.MaxValue)
                {
                    pos += 8;
                    return null;
                }
                MemoryStream data = new MemoryStream();
                for (pos += 8; BitConverter.ToInt32(m, pos) > 0; pos += 4 + BitConverter.ToInt32(m, pos))
                    data.Write(m, pos + 4, BitConverter.ToInt32(m, pos));
                pos += 4;
                return Encoding.Unicode.GetString(data.ToArray());
            }
            // Only int, bit, datetime and nvarchar parameters are read, and any other type fails
            // the whole RPC, while SQL Server accepts all of its parameter types.
            throw new NotSupportedException("Unsupported parameter type 0x" + type.ToString("X2"));
        }

        void WriteResult(SqliteDataReader reader, char[] kinds, List<object[]> rows)
        {
            Byte(0x81);
            UShort(kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                Int(0);
                UShort(1);
                Byte(kinds[i] == 'i' ? 0x26 : kinds[i] == 'b' ? 0x68 : kinds[i] == 'd' ? 0x6F : 0xE7);
                if (kinds[i] == 's')
                {
                    UShort(0xFFFF);
                    reply.Write(Collation);
                }
                else
                    Byte(kinds[i] == 'i' ? 4 : kinds[i] == 'b' ? 1 : 8);
                BVarChar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    object value = row[i];
                    if (kinds[i] == 's')
                    {
                        byte[] data = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        Long(data == null ? -1 : data.Length);
                        if (data != null && data.Length > 0)
                        {
                            Int(data.Length);
                            reply.Write(data);
                        }
                        if (data != null)
                            Int(0);
                    }
                    else if (value is DBNull)
                        Byte(0);
                    else if (kinds[i] == 'i')
                    {
                        Byte(4);
                        Int(Convert.ToInt32(value));
                    }
                    else if (kinds[i] == 'b')
                    {
                        Byte(1);
                        Byte(Convert.ToInt64(value) != 0 ? 1 : 0);
                    }
                    else
                    {
                        DateTime date = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                        int days = (date.Date - BaseDate).Days;
                        int ticks = (int)(date.TimeOfDay.TotalMilliseconds * 0.3 + 0.5);
                        if (ticks == 300 * 86400)
                        {
                            days++;
                            ticks = 0;
                        }
                        Byte(8);
                        Int(days);
                        Int(ticks);
                    }
                }
            }
        }

        #endregion

        #region tokens

        void Done(int token, int status, int command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        void Error(string text)
        {
            Byte(0xAA);
            int start = BeginLength();
            Int(50000);
            Byte(1);
            Byte(16);
            UShort(text.Length);
            reply.Write(Encoding.Unicode.GetBytes(text));
            BVarChar("SQL Server stand-in");
            BVarChar("");
            Int(1);
            EndLength(start);
        }

        void EnvChange(int type, string newValue, string oldValue)
        {
            Byte(0xE3);
            int start = BeginLength();
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
            EndLength(start);
        }

        int BeginLength()
        {
            int start = (int)reply.Position;
            UShort(0);
            return start;
        }

        void EndLength(int start)
        {
            int length = (int)reply.Position - start - 2;
            byte[] buffer = reply.GetBuffer();
            buffer[start] = (byte)length;
            buffer[start + 1] = (byte)(length >> 8);
        }

        void Byte(int value)
        {
            reply.WriteByte((byte)value);
        }

        void UShort(int value)
        {
            Byte(value);
            Byte(value >> 8);
        }

        void Int(int value)
        {
            UShort(value);
            UShort(value >> 16);
        }

        void Long(long value)
        {
            Int((int)value);
            Int((int)(value >> 32));
        }

        void BVarChar(string value)
        {
            Byte(value.Length);
            reply.Write(Encoding.Unicode.GetBytes(value));
        }

        #endregion
    }
}
