// Stand-in for SQL Server, for the installer's tests and tries only: it is not SQL Server.
// It listens on 127.0.0.1, speaks enough TDS 7.x for FreeTDS's ODBC driver and Mono's SqlClient
// (pre-login without encryption, login as sa, SQL batches, RPC calls, results and errors) and
// hands each batch to TSqlEngine, which keeps the databases in SQLite files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        // Arguments: data folder, sa password, [seed file], [port]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe DATAFOLDER SAPASSWORD [SEEDFILE] [PORT]");
                return 2;
            }
            TSqlEngine engine = new TSqlEngine(args[0]);
            if (args.Length > 2 && args[2].Length > 0) engine.Seed(File.ReadAllText(args[2]));
            int port = args.Length > 3 ? int.Parse(args[3]) : 1433;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                TdsSession session = new TdsSession(client, engine, args[1]);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    class SqlError : Exception
    {
        internal int Number;
        internal byte Class;
        internal SqlError(int number, byte cls, string message) : base(message) { Number = number; Class = cls; }
    }

    class ResultSet
    {
        internal string[] Columns;
        internal List<object[]> Rows = new List<object[]>();
    }

    /// <summary>What a batch gives back: result sets and row counts in order.</summary>
    interface IResultSink
    {
        void Result(ResultSet rs);
        void Count(int rows);
    }

    class TdsSession : IResultSink
    {
        const int PacketSize = 4096;
        /// <summary>
        /// Every nvarchar column and the login's collation ENVCHANGE carry this one fixed
        /// collation, whatever collation a database would have in SQL Server.
        /// </summary>
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly TcpClient client;
        readonly NetworkStream net;
        readonly TSqlEngine engine;
        readonly string password;
        readonly string serverName;
        uint version;
        TSqlSession db;
        TokenWriter reply;
        bool inProc;

        internal TdsSession(TcpClient client, TSqlEngine engine, string password)
        {
            this.client = client;
            this.net = client.GetStream();
            this.engine = engine;
            this.password = password;
            // Messages name the server by the local address the client connected to, not by the
            // machine or instance name SQL Server reports.
            this.serverName = ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
        }

        bool Tds72 { get { return (version >> 24) >= 0x72; } }

        internal void Run()
        {
            try
            {
                byte type;
                byte[] msg;
                while ((msg = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12: Send(PreLoginReply()); break;
                        case 0x10: if (!Login(msg)) return; break;
                        case 0x01: Batch(msg); break;
                        case 0x03: Rpc(msg); break;
                        // An attention is answered at once with a DONE carrying the attention
                        // flag; since each request runs to its end before the next message is
                        // read, nothing is cancelled, unlike SQL Server, which stops the running
                        // batch.
                        case 0x06: reply = new TokenWriter(this); reply.Done(0xFD, 0x20, 0, 0); Send(reply); break;
                        default: throw new IOException("unknown TDS packet type " + type);
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally
            {
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            MemoryStream ms = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] head = ReadExactly(8);
                if (head == null) return null;
                type = head[0];
                int length = (head[2] << 8) | head[3];
                byte[] body = ReadExactly(length - 8);
                if (body == null) return null;
                ms.Write(body, 0, body.Length);
                // Only the end-of-message bit of the status byte is read; the reset-connection bit
                // that SQL Server honours is ignored, so state such as the current database
                // carries over.
                if ((head[1] & 0x01) != 0) return ms.ToArray();
            }
        }

        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = net.Read(buffer, done, count - done);
                if (n <= 0) return null;
                done += n;
            }
            return buffer;
        }

        void Send(TokenWriter tokens) { Send(tokens.ToArray()); }

        void Send(byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                byte[] packet = new byte[chunk + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, chunk);
                net.Write(packet, 0, packet.Length);
                offset += chunk;
            } while (offset < data.Length);
        }

        static byte[] PreLoginReply()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                ms.WriteByte((byte)i);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte(0); ms.WriteByte((byte)values[i].Length);
                offset += values[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] v in values) ms.Write(v, 0, v.Length);
            return ms.ToArray();
        }

        static string LoginString(byte[] msg, int at)
        {
            int offset = BitConverter.ToUInt16(msg, at), length = BitConverter.ToUInt16(msg, at + 2);
            return Encoding.Unicode.GetString(msg, offset, length * 2);
        }

        bool Login(byte[] msg)
        {
            version = BitConverter.ToUInt32(msg, 4);
            if ((version >> 24) < 0x70) version = 0x71000001;
            string user = LoginString(msg, 40);
            int pwOffset = BitConverter.ToUInt16(msg, 44), pwLength = BitConverter.ToUInt16(msg, 46) * 2;
            byte[] pw = new byte[pwLength];
            for (int i = 0; i < pwLength; i++)
            {
                int b = msg[pwOffset + i] ^ 0xA5;
                pw[i] = (byte)(((b << 4) & 0xF0) | (b >> 4));
            }
            string database = LoginString(msg, 68);
            if (database.Length == 0) database = "master";
            reply = new TokenWriter(this);
            string name = engine.DatabaseName(database);
            // Only the sa login with the password from the command line is accepted; SQL Server
            // also takes other logins and Windows authentication.
            if (!string.Equals(user, "sa", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pw) != password)
            {
                reply.Error(18456, 14, string.Format("Login failed for user '{0}'.", user));
            }
            else if (name == null)
            {
                reply.Error(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
                reply.Error(18456, 14, string.Format("Login failed for user '{0}'.", user));
            }
            else
            {
                db = engine.Open(name);
                reply.EnvChange(1, name, "master");
                reply.Info(5701, string.Format("Changed database context to '{0}'.", name));
                reply.EnvChangeBytes(7, Collation);
                reply.EnvChange(2, "us_english", "");
                reply.LoginAck(version);
                // The packet size ENVCHANGE always reports 4096, whatever size the client asked
                // for, whereas SQL Server agrees to the client's requested size within its limits.
                reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
                reply.Done(0xFD, 0, 0, 0);
                Send(reply);
                return true;
            }
            reply.Done(0xFD, 0x02, 0, 0);
            Send(reply);
            return false;
        }

        int SkipAllHeaders(byte[] msg)
        {
            return Tds72 ? (int)BitConverter.ToUInt32(msg, 0) : 0;
        }

        void Batch(byte[] msg)
        {
            int start = SkipAllHeaders(msg);
            string text = Encoding.Unicode.GetString(msg, start, msg.Length - start);
            reply = new TokenWriter(this);
            inProc = false;
            try
            {
                db.ExecuteBatch(text, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), this);
                reply.Done(0xFD, 0, 0xC1, 0);
            }
            catch (Exception e)
            {
                reply.Error(e);
                reply.Done(0xFD, 0x02, 0xC1, 0);
            }
            Send(reply);
        }

        void Rpc(byte[] msg)
        {
            reply = new TokenWriter(this);
            inProc = true;
            try
            {
                RpcReader r = new RpcReader(msg, SkipAllHeaders(msg));
                string proc;
                ushort nameLength = r.UShort();
                if (nameLength == 0xFFFF)
                {
                    ushort id = r.UShort();
                    // Of the numbered system procedures only sp_executesql is known; any other id
                    // becomes a name no stored procedure matches, so the call fails, while SQL
                    // Server runs it.
                    proc = id == 10 ? "sp_executesql" : "proc id " + id;
                }
                else proc = r.Chars(nameLength);
                r.UShort();
                List<KeyValuePair<string, object>> args = new List<KeyValuePair<string, object>>();
                while (r.More)
                {
                    string name = r.Chars(r.Byte());
                    // Each parameter's status byte is skipped, so OUTPUT parameters get no value
                    // back, unlike in SQL Server.
                    r.Byte();
                    args.Add(new KeyValuePair<string, object>(name, r.Value()));
                }
                if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Count == 0) throw new SqlError(201, 16, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
                    Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Parameters without a name take theirs from the definitions, in order.
                    System.Text.RegularExpressions.MatchCollection declared = System.Text.RegularExpressions.Regex.Matches(args.Count > 1 ? Convert.ToString(args[1].Value) : "", @"@\w+");
                    for (int i = 2; i < args.Count; i++)
                        parameters[args[i].Key.Length > 0 || i - 2 >= declared.Count ? args[i].Key : declared[i - 2].Value] = args[i].Value;
                    db.ExecuteBatch(Convert.ToString(args[0].Value), parameters, this);
                }
                else
                {
                    db.ExecuteProcedure(proc, args, this);
                }
                // The return status is always 0, since RETURN is never run here, where SQL Server
                // sends the procedure's own RETURN value.
                reply.ReturnStatus(0);
                reply.Done(0xFE, 0, 0xE0, 0);
            }
            catch (Exception e)
            {
                reply.Error(e);
                reply.Done(0xFE, 0x02, 0xE0, 0);
            }
            Send(reply);
        }

        public void Result(ResultSet rs)
        {
            reply.Result(rs, Collation);
            reply.Done(inProc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, rs.Rows.Count);
        }

        public void Count(int rows)
        {
            reply.Done(inProc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC3, rows);
        }

        /// <summary>Writes the tokens of a reply, little-endian, in the session's TDS version.</summary>
        class TokenWriter
        {
            readonly MemoryStream ms = new MemoryStream();
            readonly BinaryWriter w;
            readonly TdsSession session;

            internal TokenWriter(TdsSession session)
            {
                this.session = session;
                w = new BinaryWriter(ms, Encoding.Unicode);
            }

            internal byte[] ToArray() { return ms.ToArray(); }

            static byte[] BVarchar(string s)
            {
                byte[] text = Encoding.Unicode.GetBytes(s);
                byte[] result = new byte[text.Length + 1];
                result[0] = (byte)s.Length;
                Buffer.BlockCopy(text, 0, result, 1, text.Length);
                return result;
            }

            void Token(byte token, params byte[][] parts)
            {
                int length = 0;
                foreach (byte[] p in parts) length += p.Length;
                w.Write(token);
                w.Write((ushort)length);
                foreach (byte[] p in parts) w.Write(p);
            }

            internal void EnvChange(byte type, string newValue, string oldValue)
            {
                Token(0xE3, new byte[] { type }, BVarchar(newValue), BVarchar(oldValue));
            }

            internal void EnvChangeBytes(byte type, byte[] newValue)
            {
                Token(0xE3, new byte[] { type, (byte)newValue.Length }, newValue, new byte[] { 0 });
            }

            void Message(byte token, int number, byte cls, string text)
            {
                byte[] msg = Encoding.Unicode.GetBytes(text);
                // The procedure name is always empty and the line number always 1, where SQL
                // Server fills in the procedure and line that raised the message.
                Token(token, BitConverter.GetBytes(number), new byte[] { 1, cls }, BitConverter.GetBytes((ushort)text.Length), msg,
                      BVarchar(session.serverName), BVarchar(""), session.Tds72 ? BitConverter.GetBytes(1) : BitConverter.GetBytes((ushort)1));
            }

            internal void Error(int number, byte cls, string text) { Message(0xAA, number, cls, text); }

            internal void Error(Exception e)
            {
                SqlError sql = e as SqlError;
                Error(sql == null ? 50000 : sql.Number, sql == null ? (byte)16 : sql.Class, e.Message);
            }

            internal void Info(int number, string text) { Message(0xAB, number, 0, text); }

            internal void LoginAck(uint version)
            {
                Token(0xAD, new byte[] { 1, (byte)(version >> 24), (byte)(version >> 16), (byte)(version >> 8), (byte)version },
                      BVarchar("Microsoft SQL Server"), new byte[] { 15, 0, 0x07, 0xD0 });
            }

            internal void Done(byte token, ushort status, ushort command, long rows)
            {
                w.Write(token);
                w.Write(status);
                w.Write(command);
                if (session.Tds72) w.Write(rows); else w.Write((int)rows);
            }

            internal void ReturnStatus(int value)
            {
                w.Write((byte)0x79);
                w.Write(value);
            }

            // Column kinds: 'i' int, 'b' bigint, 'f' float, 's' nvarchar
            internal void Result(ResultSet rs, byte[] collation)
            {
                char[] kinds = new char[rs.Columns.Length];
                for (int c = 0; c < kinds.Length; c++) kinds[c] = Kind(rs, c);
                w.Write((byte)0x81);
                w.Write((ushort)kinds.Length);
                for (int c = 0; c < kinds.Length; c++)
                {
                    if (session.Tds72) w.Write(0); else w.Write((ushort)0);
                    // Every column is flagged nullable, whatever the table defines.
                    w.Write((ushort)0x0001);
                    switch (kinds[c])
                    {
                        case 'i': w.Write((byte)0x26); w.Write((byte)4); break;
                        case 'b': w.Write((byte)0x26); w.Write((byte)8); break;
                        case 'f': w.Write((byte)0x6D); w.Write((byte)8); break;
                        default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(collation); break;
                    }
                    w.Write(BVarchar(rs.Columns[c]));
                }
                foreach (object[] row in rs.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int c = 0; c < kinds.Length; c++)
                    {
                        object v = row[c];
                        bool isNull = v == null || v is DBNull;
                        switch (kinds[c])
                        {
                            case 'i': w.Write((byte)(isNull ? 0 : 4)); if (!isNull) w.Write(Convert.ToInt32(v)); break;
                            case 'b': w.Write((byte)(isNull ? 0 : 8)); if (!isNull) w.Write(Convert.ToInt64(v)); break;
                            case 'f': w.Write((byte)(isNull ? 0 : 8)); if (!isNull) w.Write(Convert.ToDouble(v)); break;
                            default:
                                if (isNull) { w.Write((ushort)0xFFFF); break; }
                                // Binary values go out as hexadecimal text and other values as
                                // nvarchar cut to 4000 characters, where SQL Server sends
                                // varbinary or nvarchar(max) columns with the whole value.
                                string s = v is byte[] ? BitConverter.ToString((byte[])v).Replace("-", "") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                                if (s.Length > 4000) s = s.Substring(0, 4000);
                                w.Write((ushort)(s.Length * 2));
                                w.Write(Encoding.Unicode.GetBytes(s));
                                break;
                        }
                    }
                }
            }

            static char Kind(ResultSet rs, int c)
            {
                char kind = ' ';
                foreach (object[] row in rs.Rows)
                {
                    object v = row[c];
                    if (v == null || v is DBNull) continue;
                    char k;
                    if (v is long || v is int || v is short || v is byte || v is bool)
                    {
                        long n = Convert.ToInt64(v);
                        k = n >= int.MinValue && n <= int.MaxValue ? 'i' : 'b';
                    }
                    else if (v is double || v is float || v is decimal) k = 'f';
                    else return 's';
                    if (kind == ' ' || (kind == 'i' && k != 'i')) kind = k;
                    else if (kind == 'b' && k == 'f') kind = 'f';
                }
                return kind == ' ' ? 's' : kind;
            }
        }

        /// <summary>Reads an RPC request: procedure name, then each parameter's type and value.</summary>
        class RpcReader
        {
            readonly byte[] b;
            int p;

            internal RpcReader(byte[] msg, int start) { b = msg; p = start; }

            internal bool More { get { return p < b.Length && b[p] != 0x80 && b[p] != 0xFF && b[p] != 0xFE; } }
            internal byte Byte() { return b[p++]; }
            internal ushort UShort() { p += 2; return BitConverter.ToUInt16(b, p - 2); }
            int Int() { p += 4; return BitConverter.ToInt32(b, p - 4); }
            internal string Chars(int count) { p += count * 2; return Encoding.Unicode.GetString(b, p - count * 2, count * 2); }
            byte[] Bytes(int count) { byte[] r = new byte[count]; Buffer.BlockCopy(b, p, r, 0, count); p += count; return r; }

            internal object Value()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0x30: return (long)Byte();
                    case 0x32: return (long)Byte();
                    case 0x34: return (long)BitConverter.ToInt16(Bytes(2), 0);
                    case 0x38: return (long)Int();
                    case 0x7F: return BitConverter.ToInt64(Bytes(8), 0);
                    case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);
                    case 0x3B: return (double)BitConverter.ToSingle(Bytes(4), 0);
                    case 0x26: case 0x68: case 0x6D:
                        {
                            Byte();
                            int len = Byte();
                            if (len == 0) return null;
                            byte[] v = Bytes(len);
                            if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                            return len == 1 ? v[0] : len == 2 ? BitConverter.ToInt16(v, 0) : len == 4 ? BitConverter.ToInt32(v, 0) : BitConverter.ToInt64(v, 0);
                        }
                    case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                        {
                            bool text = type != 0xA5 && type != 0xAD;
                            ushort max = UShort();
                            if (text) p += 5;
                            byte[] v;
                            if (max == 0xFFFF) v = Plp();
                            else
                            {
                                ushort len = UShort();
                                v = len == 0xFFFF ? null : Bytes(len);
                            }
                            return Decode(type, v);
                        }
                    case 0x63: case 0x23: case 0x22:
                        {
                            Int();
                            if (type != 0x22) p += 5;
                            int len = Int();
                            return Decode(type, len == -1 ? null : Bytes(len));
                        }
                    default: throw new SqlError(8016, 16, "The stand-in does not take RPC parameters of TDS type 0x" + type.ToString("X2") + ".");
                }
            }

            byte[] Plp()
            {
                ulong total = BitConverter.ToUInt64(Bytes(8), 0);
                if (total == ulong.MaxValue) return null;
                MemoryStream ms = new MemoryStream();
                int chunk;
                while ((chunk = Int()) != 0) ms.Write(Bytes(chunk), 0, chunk);
                return ms.ToArray();
            }

            static object Decode(byte type, byte[] v)
            {
                if (v == null) return null;
                if (type == 0xE7 || type == 0xEF || type == 0x63) return Encoding.Unicode.GetString(v);
                if (type == 0xA5 || type == 0xAD || type == 0x22) return v;
                return Encoding.GetEncoding(28591).GetString(v);
            }
        }
    }
}
