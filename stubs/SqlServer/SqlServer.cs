// Stand-in for SQL Server (the content database) for the project's tests and example host: a TDS listener on
// 127.0.0.1 that hands each statement to SQLite. Just enough TDS 7.4 for SqlClient, MARS included; no TLS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using static System.BitConverter;

namespace SqlServer
{
    public static class SqlServerStandIn
    {
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly DateTime Day0 = new DateTime(1900, 1, 1);
        // Result column kinds: GUID, INTN 4, INTN 8, FLTN 8, DATETIMN 8, NVARCHAR(4000); their TYPE_INFO.
        static readonly string[] Declared = { "uniqueidentifier", "int", null, null, "datetime" };
        static readonly byte[] TypeInfo = { 0x24, 16, 0x26, 4, 0x26, 8, 0x6D, 8, 0x6F, 8, 0xE7, 0x40, 0x1F };

        class Session
        {
            public int Sid;
            public uint Seq, Wnd;
            public MemoryStream Buf = new MemoryStream();
            public Stream S;
            public SqliteConnection Db;
        }

        static void Main(string[] args)
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("SQL_PORT"), out int p) ? p : 14330;
            Start(port, Path.GetTempFileName());
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        // Creates a fresh database at dbPath from content.sql and serves it on 127.0.0.1:port.
        public static void Start(int port, string dbPath)
        {
            SQLitePCL.Batteries_V2.Init();
            File.Delete(dbPath);
            var db = new SqliteConnection("Data Source=" + dbPath);
            db.Open();
            string dir = Path.GetDirectoryName(typeof(SqlServerStandIn).Assembly.Location);
            new SqliteCommand(File.ReadAllText(Path.Combine(dir, "content.sql")), db).ExecuteNonQuery();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Background(() => Serve(client, db));
                }
            });
        }

        static void Background(ThreadStart f) => new Thread(f) { IsBackground = true }.Start();

        // Reads TDS packets, or SMP frames (0x53...) carrying them, until the client goes away.
        static void Serve(TcpClient client, SqliteConnection db)
        {
            var sessions = new Dictionary<int, Session>();
            try
            {
                var s = client.GetStream();
                var r = new BinaryReader(s);
                while (true)
                {
                    byte[] h = r.ReadBytes(8);
                    int sid = h[0] == 0x53 ? ToUInt16(h, 2) : -1;
                    byte[] f = r.ReadBytes((sid < 0 ? h[2] << 8 | h[3] : ToInt32(h, 4)) - 8);
                    if (!sessions.TryGetValue(sid, out Session x))
                        sessions[sid] = x = new Session { Sid = sid, S = s, Db = db };
                    if (sid < 0)
                        Tds(x, h[0], h[1], f, 0);
                    else if ((h[1] & 4) != 0 && sessions.Remove(sid))
                        Smp(x, 4, new byte[0]); // FIN
                    else if ((h[1] & 8) != 0) // DATA; f: SEQNUM, WNDW, a TDS packet
                    {
                        x.Wnd = ToUInt32(f, 0) + 4;
                        Tds(x, f[8], f[9], f, 16);
                    }
                }
            }
            catch (Exception)
            {
                client.Close();
            }
        }

        static void Smp(Session x, byte flags, byte[] data)
        {
            byte[] frame = new byte[] { 0x53, flags }.Concat(GetBytes((ushort)x.Sid)).Concat(GetBytes(16 + data.Length))
                .Concat(GetBytes(flags == 8 ? ++x.Seq : x.Seq)).Concat(GetBytes(x.Wnd)).Concat(data).ToArray();
            x.S.Write(frame, 0, frame.Length);
        }

        // Adds f[off..] to the session's message; answers a complete message.
        static void Tds(Session x, byte type, byte status, byte[] f, int off)
        {
            x.Buf.Write(f, off, f.Length - off);
            if ((status & 1) == 0)
            {
                if (x.Sid >= 0)
                    Smp(x, 2, new byte[0]); // ACK: the client may send the rest
                return;
            }
            byte[] m = x.Buf.ToArray();
            x.Buf.SetLength(0);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            if (type == 0x12)
                Prelogin(w, m);
            else if (type == 0x10)
                Login(w, m);
            else if (type == 0x01 || type == 0x03)
                Execute(w, m, type == 0x03, x.Db);
            else
                Done(w, 0xFD, type == 0x06 ? 0x20 : 0, 0, 0); // attention, or something unknown
            byte[] body = ms.ToArray();
            for (int pos = 0, id = 1, n; pos < body.Length; pos += n, id++)
            {
                n = Math.Min(body.Length - pos, PacketSize - 8);
                byte eom = (byte)(pos + n == body.Length ? 1 : 0);
                byte[] q = new byte[] { 4, eom, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 }
                    .Concat(body.Skip(pos).Take(n)).ToArray();
                if (x.Sid < 0)
                    x.S.Write(q, 0, q.Length);
                else
                    Smp(x, 8, q);
            }
        }

        static void Prelogin(BinaryWriter w, byte[] m)
        {
            byte mars = 0;
            for (int i = 0; i < m.Length && m[i] != 0xFF; i += 5)
                if (m[i] == 4)
                    mars = m[(m[i + 1] << 8) | m[i + 2]];
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (as asked)
            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 4, 4, 0, 38, 0, 1, 0xFF });
            w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0, 0, 0, 0, mars });
        }

        /// <summary>
        /// Any login succeeds, because user name and password are never read, whereas SQL Server
        /// checks them. Only the requested database name is read from the LOGIN7 packet.
        /// </summary>
        static void Login(BinaryWriter w, byte[] m)
        {
            string db = Encoding.Unicode.GetString(m, ToUInt16(m, 68), 2 * ToUInt16(m, 70));
            // The ENVCHANGE reports the requested database, but every connection works on the same
            // SQLite database, unlike SQL Server, where each name selects its own database.
            Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, db == "" ? "master" : db); BVarChar(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xAD, b => { b.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarChar(b, "Microsoft SQL Server"); b.Write(0xD007000F); });
            // The packet size is fixed at 4096 whatever the client asks for, whereas SQL Server
            // grants the requested size within its limits.
            Token(w, 0xE3, b => { b.Write((byte)4); BVarChar(b, PacketSize.ToString()); BVarChar(b, PacketSize.ToString()); });
            Done(w, 0xFD, 0, 0, 0);
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            body(new BinaryWriter(ms));
            w.Write(token); w.Write((ushort)ms.Length); w.Write(ms.ToArray());
        }

        static void BVarChar(BinaryWriter w, string s) => w.Write(new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray());

        static void Done(BinaryWriter w, byte token, int status, int command, long rows)
        {
            w.Write(token); w.Write((ushort)status); w.Write((ushort)command); w.Write(rows);
        }

        static void Execute(BinaryWriter w, byte[] m, bool rpc, SqliteConnection db)
        {
            byte done = (byte)(rpc ? 0xFF : 0xFD); // DONEINPROC or DONE
            long count = -1;
            int error = 0;
            // All clients and MARS sessions share one SQLite connection, and statements run one at
            // a time under this lock. SQL Server gives each connection its own session and
            // transaction scope.
            lock (db)
            {
                try
                {
                    // The statement text goes to SQLite unchanged, so only SQL that SQLite accepts
                    // runs. T-SQL-only syntax fails here and comes back as an error.
                    using (var cmd = Command(m, rpc, db))
                    using (var rd = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (rd.FieldCount > 0)
                                Done(w, done, 0x11, 0xC1, Result(w, rd));
                        } while (rd.NextResult());
                        count = rd.RecordsAffected;
                    }
                }
                catch (Exception e)
                {
                    Token(w, 0xAA, b =>
                    {
                        // Every failure is reported as error 50000, class 16, with SQLite's
                        // message, while SQL Server sends its own error number for each kind of
                        // error.
                        b.Write(50000); b.Write((ushort)(16 << 8 | 1)); // number; state 1, class 16
                        b.Write((ushort)e.Message.Length); b.Write(Encoding.Unicode.GetBytes(e.Message));
                        BVarChar(b, "STANDIN"); BVarChar(b, ""); b.Write(1);
                    });
                    error = 2;
                }
            }
            if (count >= 0)
                Done(w, done, 0x11, 0, count);
            if (rpc)
                w.Write(new byte[] { 0x79, 0, 0, 0, 0 }); // RETURNSTATUS 0
            Done(w, (byte)(rpc ? 0xFE : 0xFD), error, 0, 0);
        }

        static SqliteCommand Command(byte[] m, bool rpc, SqliteConnection db)
        {
            int start = ToInt32(m, 0); // skip ALL_HEADERS
            var cmd = new SqliteCommand(rpc ? null : Encoding.Unicode.GetString(m, start, m.Length - start), db);
            if (!rpc)
                return cmd;
            var r = new BinaryReader(new MemoryStream(m, start, m.Length - start));
            int n = r.ReadUInt16();
            if (n == 0xFFFF ? r.ReadUInt16() != 10 : !Encoding.Unicode.GetString(r.ReadBytes(2 * n)).EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only sp_executesql is supported");
            r.ReadUInt16(); // option flags
            for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                object value = ReadValue(r);
                // Parameter 1, the declaration list of sp_executesql, is skipped, so declared
                // types are never checked as SQL Server does. Each value is passed to SQLite as
                // read from the stream.
                if (i == 0)
                    cmd.CommandText = (string)value;
                else if (i > 1)
                    cmd.Parameters.AddWithValue(name.StartsWith("@") ? name : "@" + name, value);
            }
            return cmd;
        }

        // TYPE_INFO and value of INTN, BITN, DATETIMN, DATETIME2N, GUID, NVARCHAR, NCHAR.
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (Array.IndexOf(new byte[] { 0x24, 0x26, 0x2A, 0x68, 0x6F, 0xE7, 0xEF }, type) < 0)
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
            int scale = r.ReadByte();
            bool big = type >= 0xE7, plp = big && (r.ReadByte() << 8 | scale) == 0xFFFF;
            if (big)
                r.ReadBytes(5); // collation
            long len = plp ? r.ReadInt64() : big ? r.ReadUInt16() : r.ReadByte();
            if (len == (plp ? -1 : big ? 0xFFFF : 0))
                return DBNull.Value;
            var d = new MemoryStream();
            for (int chunk = plp ? r.ReadInt32() : (int)len; chunk > 0; chunk = plp ? r.ReadInt32() : 0)
                d.Write(r.ReadBytes(chunk), 0, chunk);
            byte[] b = d.ToArray();
            int n = b.Length;
            d.Write(new byte[8], 0, 8);
            byte[] p = d.ToArray(); // zero-padded, for reading numbers of fewer bytes
            long v = ToInt64(p, 0);
            if (type == 0x24)
                return new Guid(b).ToString("D");
            if (type == 0x26 || type == 0x68)
                return n == 2 ? (short)v : n == 4 ? (int)v : v;
            if (big)
                return Encoding.Unicode.GetString(b);
            var t = type == 0x6F && n == 4 ? Day0.AddDays(v & 0xFFFF).AddMinutes(v >> 16)
                : type == 0x6F ? Day0.AddDays((int)v).AddMilliseconds((v >> 32) / 0.3)
                : new DateTime(0).AddDays(ToInt32(p, n - 3) & 0xFFFFFF).AddTicks((v & (1L << 8 * n - 24) - 1) * (long)Math.Pow(10, 7 - scale));
            return t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
        }

        // Sends one result set; returns its row count.
        static long Result(BinaryWriter w, SqliteDataReader rd)
        {
            int n = rd.FieldCount;
            var kinds = new int[n];
            var rows = new List<object[]>();
            for (object[] row; rd.Read(); rd.GetValues(row))
                rows.Add(row = new object[n]);
            w.Write((byte)0x81); w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                int k = Array.IndexOf(Declared, Try(() => rd.GetDataTypeName(i).ToLowerInvariant(), ""));
                if (k < 0) // from the values: int, bigint, real, or else (text, only NULLs) nvarchar
                    k = new[] { 5, 1, 2, 3, 5 }[rows.Select(row => row[i])
                        .Aggregate(0, (a, o) => Math.Max(a, o is DBNull ? 0 : o is long l ? (l == (int)l ? 1 : 2) : o is double ? 3 : 4))];
                kinds[i] = k;
                // Only these six column types exist, so bit, decimal and other SQL Server types
                // reach the client as int, bigint, float or nvarchar.
                w.Write(0); w.Write((ushort)1); w.Write(TypeInfo, 2 * k, k < 5 ? 2 : 3); // user type, nullable
                if (k == 5)
                    w.Write(Collation);
                BVarChar(w, rd.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                {
                    byte[] b = Value(kinds[i], row[i]);
                    w.Write(kinds[i] == 5 ? GetBytes((ushort)(b?.Length ?? 0xFFFF)) : new[] { (byte)(b?.Length ?? 0) });
                    w.Write(b ?? new byte[0]);
                }
            }
            return rows.Count;
        }

        static T Try<T>(Func<T> f, T otherwise)
        {
            try
            {
                return f();
            }
            catch (Exception)
            {
                return otherwise;
            }
        }

        // null for NULL or for a value that doesn't fit the column
        static byte[] Value(int kind, object o) => o is DBNull ? null : Try(() =>
            kind == 0 ? Guid.Parse((string)o).ToByteArray()
            : kind == 1 ? GetBytes(Convert.ToInt32(o, Inv))
            : kind == 2 ? GetBytes(Convert.ToInt64(o, Inv))
            : kind == 3 ? GetBytes(Convert.ToDouble(o, Inv))
            : kind == 4 ? DateTimeN(DateTime.Parse((string)o, Inv))
            : Encoding.Unicode.GetBytes(Convert.ToString(o, Inv)).Take(8000).ToArray(), null);

        static byte[] DateTimeN(DateTime t) =>
            GetBytes((uint)(t.Date - Day0).Days | (long)Math.Min(25919999, Math.Round(t.TimeOfDay.Ticks * 3e-5)) << 32);
    }
}
