// Stands in for SQL Server: a small replacement over SQLite for this project's tests and runs.
// Tds.cs: the TDS 7.4 conversation of one client connection (prelogin, login, SQL batches, RPC sp_executesql, attention).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    class TdsConnection
    {
        // Latin1_General CI_AS, sort id 52 (code page 1252)
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding Uni = Encoding.Unicode;
        static readonly Encoding Ansi;
        static TdsConnection() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); Ansi = Encoding.GetEncoding(1252); }

        readonly NetworkStream ns;
        readonly Session ses;
        readonly string peer;
        readonly MemoryStream buf = new MemoryStream();
        readonly BinaryWriter w;
        int packetSize = 4096;
        byte packetId;

        public TdsConnection(TcpClient c, Server srv, int id)
        {
            ns = c.GetStream(); peer = c.Client.RemoteEndPoint?.ToString();
            ses = new Session(srv, id); w = new BinaryWriter(buf, Uni);
        }

        readonly System.Collections.Concurrent.BlockingCollection<(int, int, byte[])> inbox = new System.Collections.Concurrent.BlockingCollection<(int, int, byte[])>();
        readonly object gate = new object();
        bool busy, attention;

        // Reads requests on its own thread so that an attention (cancel, timeout) can interrupt a running statement.
        void Reader()
        {
            try
            {
                while (true)
                {
                    var m = Read();
                    if (m.Item3 == null) break;
                    if (m.Item1 == 0x06) lock (gate) if (busy) { attention = true; ses.Interrupt(); continue; }
                    inbox.Add(m);
                }
            }
            catch (Exception) { }
            finally { inbox.CompleteAdding(); lock (gate) if (busy) ses.Interrupt(); } // client gone: stop its statement
        }

        public void Run()
        {
            new System.Threading.Thread(Reader) { IsBackground = true }.Start();
            try
            {
                foreach (var (type, status, data) in inbox.GetConsumingEnumerable())
                {
                    lock (gate) busy = true;
                    if ((status & 0x18) != 0 && type != 0x10 && type != 0x12)
                    {
                        string old = ses.Db;
                        try { if (ses.Reset()) Env(1, ses.Db, old); }
                        catch (SqlError e) { Error(e.Message, e.Number); }
                    }
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(data); break;
                        case 0x01: Write(ses.Batch(Uni.GetString(data, Headers(data), data.Length - Headers(data)), null), false, true); break;
                        case 0x03: Rpc(data); break;
                        case 0x06: Done(0xFD, 0x20, 0, 0); break;
                        case 0x0E: Transaction(data); break;
                        default: Error("Unsupported TDS packet type " + type, 50000); Done(0xFD, 0x02, 0, 0); break;
                    }
                    lock (gate)
                    {
                        busy = false;
                        if (attention) { attention = false; buf.SetLength(0); Done(0xFD, 0x20, 0, 0); }
                    }
                    Send();
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (Exception e) { Console.WriteLine($"#{ses.Id} connection failed: {e.GetType().Name}: {e.Message}"); }
            finally { ns.Dispose(); ses.Dispose(); Console.WriteLine($"#{ses.Id} closed"); }
        }

        // ---------- packets ----------
        bool ReadFull(byte[] b, int n)
        {
            for (int o = 0; o < n;) { int r = ns.Read(b, o, n - o); if (r <= 0) return false; o += r; }
            return true;
        }

        (int, int, byte[]) Read()
        {
            var hdr = new byte[8]; var ms = new MemoryStream(); int type = -1, status = 0;
            while (true)
            {
                if (!ReadFull(hdr, 8)) return (0, 0, null);
                int len = hdr[2] << 8 | hdr[3];
                if (type < 0) { type = hdr[0]; status = hdr[1]; }
                var body = new byte[Math.Max(0, len - 8)];
                if (!ReadFull(body, body.Length)) return (0, 0, null);
                ms.Write(body, 0, body.Length);
                if ((hdr[1] & 1) != 0) return (type, status, ms.ToArray());
            }
        }

        void Send(byte type = 4)
        {
            if (buf.Length == 0) return;
            var data = buf.ToArray(); buf.SetLength(0);
            int max = packetSize - 8, off = 0;
            do
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                var pkt = new byte[n + 8];
                pkt[0] = type; pkt[1] = (byte)(last ? 1 : 0); pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
                pkt[4] = 0; pkt[5] = (byte)ses.Id; pkt[6] = ++packetId;
                Buffer.BlockCopy(data, off, pkt, 8, n);
                ns.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
        }

        static int Headers(byte[] d) => d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0; // ALL_HEADERS length

        // ---------- tokens ----------
        void BVar(string s) { w.Write((byte)s.Length); w.Write(Uni.GetBytes(s)); }
        void UsVar(string s) { w.Write((ushort)s.Length); w.Write(Uni.GetBytes(s)); }

        // a token whose body starts with its USHORT length
        void Token(byte tok, Action body)
        {
            w.Write(tok); long at = buf.Position; w.Write((ushort)0);
            body();
            long end = buf.Position; buf.Position = at; w.Write((ushort)(end - at - 2)); buf.Position = end;
        }

        void Env(byte type, string nv, string ov) => Token(0xE3, () => { w.Write(type); BVar(nv ?? ""); BVar(ov ?? ""); });

        void Done(byte tok, ushort status, ushort cur, long count) { w.Write(tok); w.Write(status); w.Write(cur); w.Write(count); }

        void Error(string msg, int number, byte cls = 16) => Token(0xAA, () =>
        {
            // The server name is always SQLSTANDIN, the procedure name is empty and the line
            // number is 1. SQL Server reports the real procedure and line. Messages longer than
            // 4000 characters are cut to 4000.
            w.Write(number); w.Write((byte)1); w.Write(cls); UsVar(msg.Length > 4000 ? msg.Substring(0, 4000) : msg); BVar("SQLSTANDIN"); BVar(""); w.Write(1);
        });

        void PreLogin()
        {
            // VERSION, ENCRYPTION = 0x02 (not supported: the client sends everything in clear), INSTOPT, MARS
            byte[][] opts = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] ids = { 0, 1, 2, 4 };
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++) { w.Write(ids[i]); w.Write((byte)(off >> 8)); w.Write((byte)off); w.Write((byte)0); w.Write((byte)opts[i].Length); off += opts[i].Length; }
            w.Write((byte)0xFF);
            foreach (var o in opts) w.Write(o);
        }

        void Login(byte[] d)
        {
            string Str(int at) { int o = BitConverter.ToUInt16(d, at), n = BitConverter.ToUInt16(d, at + 2); return n == 0 ? "" : Uni.GetString(d, o, n * 2); }
            int size = BitConverter.ToInt32(d, 8);
            // Only the host, user, application and database fields of the login are read. No
            // password is checked, so any user who names a database that can be opened gets in,
            // unlike SQL Server, which authenticates the login first.
            string host = Str(36), user = Str(40), app = Str(48), db = Str(68);
            Console.WriteLine($"#{ses.Id} login {user}@{peer} host={host} app={app} database={(db == "" ? "master" : db)}");
            try { ses.LoginDb = db == "" ? "master" : db; ses.Use(ses.LoginDb); }
            catch (SqlError)
            {
                Console.WriteLine($"#{ses.Id} error: cannot open database {db}");
                Error($"Cannot open database \"{db}\" requested by the login. The login failed.", 4060, 11);
                Error($"Login failed for user '{user}'.", 18456, 14);
                Done(0xFD, 0x02, 0, 0);
                return;
            }
            Env(1, ses.Db, "master");
            Token(0xE3, () => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
            Token(0xAD, () => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVar("SQL stand-in"); w.Write(new byte[] { 11, 0, 0x08, 0x34 }); });
            if (size >= 512 && size <= 32767) { Env(4, size.ToString(), packetSize.ToString()); }
            Done(0xFD, 0, 0, 0);
            Send();
            if (size >= 512 && size <= 32767) packetSize = size;
        }

        // Writes the events of a batch (or of one RPC when inProc) as tokens.
        void Write(List<Ev> evs, bool inProc, bool last)
        {
            for (int i = 0; i < evs.Count; i++)
            {
                switch (evs[i])
                {
                    case EnvDbEv e: Env(1, e.New, e.Old); break;
                    case ErrorEv e: Error(e.Message, e.Number, e.Class); break;
                    case ResultEv r: Result(r); break;
                    case DoneEv d:
                        bool more = inProc || i < evs.Count - 1 || !last;
                        ushort st = (ushort)((more ? 1 : 0) | (d.Error ? 2 : 0) | (d.Count >= 0 ? 0x10 : 0));
                        Done(inProc ? (byte)0xFF : (byte)0xFD, st, d.CurCmd, Math.Max(0, d.Count));
                        break;
                }
            }
        }

        void Result(ResultEv r)
        {
            w.Write((byte)0x81); w.Write((ushort)r.Cols.Length);
            var fix = new bool[r.Cols.Length]; // a NOT NULL column goes as the fixed-length type (the client reads it so)
            for (int i = 0; i < r.Cols.Length; i++)
            {
                var c = r.Cols[i];
                fix[i] = !c.Nullable && c.Type != CT.Str && c.Type != CT.Bin && r.Rows.All(x => x[i] != null);
                w.Write(0u);
                w.Write((ushort)((fix[i] ? 0 : 1) | (r.Tables != null && c.Expression ? 0 : 0x08) | (c.Identity ? 0x10 : 0)));
                switch (c.Type)
                {
                    // Every string column is described as nvarchar(max) and every binary column as
                    // varbinary(max), whatever its declared length. SQL Server reports each
                    // column's own type and length.
                    case CT.Str: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                    case CT.Bin: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                    default:
                        int k = (int)c.Type; // Int1, Int2, Int4, Int8, Bit, Float, Date
                        if (fix[i]) w.Write(new byte[] { 0x30, 0x34, 0x38, 0x7F, 0x32, 0x3E, 0x3D }[k]);
                        else { w.Write(new byte[] { 0x26, 0x26, 0x26, 0x26, 0x68, 0x6D, 0x6F }[k]); w.Write(new byte[] { 1, 2, 4, 8, 1, 8, 8 }[k]); }
                        break;
                }
                BVar(c.Name);
            }
            if (r.Tables != null)
            {
                Token(0xA4, () => { foreach (var t in r.Tables) { w.Write((byte)1); UsVar(t); } });
                Token(0xA5, () =>
                {
                    for (int i = 0; i < r.Cols.Length; i++)
                    {
                        var c = r.Cols[i];
                        bool diff = c.BaseColumn != null && c.BaseColumn != c.Name;
                        w.Write((byte)(i + 1)); w.Write((byte)c.TableNum);
                        w.Write((byte)((c.Expression ? 0x04 : 0) | (c.Key ? 0x08 : 0) | (diff ? 0x20 : 0)));
                        if (diff) BVar(c.BaseColumn);
                    }
                });
            }
            foreach (var row in r.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    switch (r.Cols[i].Type)
                    {
                        case CT.Str: case CT.Bin:
                            if (v == null) { w.Write(ulong.MaxValue); break; }
                            var b = v as byte[] ?? Uni.GetBytes((string)v);
                            w.Write((ulong)b.Length);
                            if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                            w.Write(0);
                            break;
                        default:
                            if (v == null) { w.Write((byte)0); break; }
                            void Len(byte n) { if (!fix[i]) w.Write(n); }
                            switch (v)
                            {
                                case byte x: Len(1); w.Write(x); break;
                                case short x: Len(2); w.Write(x); break;
                                case int x: Len(4); w.Write(x); break;
                                case long x: Len(8); w.Write(x); break;
                                case bool x: Len(1); w.Write((byte)(x ? 1 : 0)); break;
                                case double x: Len(8); w.Write(x); break;
                                case DateTime x:
                                    var base0 = new DateTime(1900, 1, 1);
                                    int days = (int)(x.Date - base0).TotalDays;
                                    uint ticks = (uint)Math.Round(x.TimeOfDay.TotalMilliseconds * 0.3);
                                    if (ticks >= 25920000) { days++; ticks = 0; }
                                    Len(8); w.Write(days); w.Write(ticks);
                                    break;
                            }
                            break;
                    }
                }
            }
        }

        // ---------- RPC: sp_executesql ----------
        void Rpc(byte[] d)
        {
            int p = Headers(d);
            var all = new List<(List<Ev>, bool)>();
            while (p < d.Length)
            {
                int nameLen = BitConverter.ToUInt16(d, p); p += 2;
                string proc;
                if (nameLen == 0xFFFF) { proc = BitConverter.ToUInt16(d, p) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(d, p); p += 2; }
                else { proc = Uni.GetString(d, p, nameLen * 2); p += nameLen * 2; }
                p += 2; // option flags
                var pars = new List<(string, object)>();
                while (p < d.Length && d[p] != 0x80 && d[p] != 0xFF && d[p] != 0xFE) pars.Add(Param(d, ref p));
                if (p < d.Length) p++;
                List<Ev> evs;
                // Only sp_executesql is run, whether it is called by name or by its numeric id.
                // Any other procedure gets error 2812, which SQL Server returns only when the
                // procedure does not exist.
                if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && pars.Count > 0)
                {
                    var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // The second argument, the parameter declaration list, is never read, so
                    // values keep the types they arrived with. SQL Server converts them to the
                    // declared types.
                    foreach (var (n, v) in pars.Skip(2)) named[n.StartsWith("@") ? n : "@" + n] = v;
                    evs = ses.Batch(Convert.ToString(pars[0].Item2), named);
                }
                else evs = new List<Ev> { new ErrorEv { Message = "Could not find stored procedure '" + proc + "'.", Number = 2812 }, new DoneEv { Error = true } };
                all.Add((evs, evs.OfType<ErrorEv>().Any()));
            }
            for (int i = 0; i < all.Count; i++)
            {
                Write(all[i].Item1, true, false);
                w.Write((byte)0x79); w.Write(all[i].Item2 ? 1 : 0);
                Done(0xFE, (ushort)((i < all.Count - 1 ? 1 : 0) | (all[i].Item2 ? 2 : 0)), 0xE0, 0);
            }
        }

        // One RPC parameter: name, status, TYPE_INFO, value.
        static (string, object) Param(byte[] d, ref int p)
        {
            int nl = d[p++]; string name = Uni.GetString(d, p, nl * 2); p += nl * 2;
            p++; // status flags
            byte t = d[p++];
            byte[] Take(ref int q, int n) { var r = new byte[n]; Buffer.BlockCopy(d, q, r, 0, n); q += n; return r; }
            object v;
            switch (t)
            {
                case 0x1F: v = null; break;
                case 0x30: v = d[p++]; break;
                case 0x32: v = d[p++] != 0; break;
                case 0x34: v = BitConverter.ToInt16(d, p); p += 2; break;
                case 0x38: v = BitConverter.ToInt32(d, p); p += 4; break;
                case 0x7F: v = BitConverter.ToInt64(d, p); p += 8; break;
                case 0x3B: v = (double)BitConverter.ToSingle(d, p); p += 4; break;
                case 0x3E: v = BitConverter.ToDouble(d, p); p += 8; break;
                case 0x3D: v = Fixed(0x6F, Take(ref p, 8)); break;
                case 0x3A: v = Fixed(0x6F, Take(ref p, 4)); break;
                case 0x3C: v = Fixed(0x6E, Take(ref p, 8)); break;
                case 0x7A: v = Fixed(0x6E, Take(ref p, 4)); break;
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                    { p++; int n = d[p++]; v = n == 0 ? null : Fixed(t, Take(ref p, n)); break; }
                case 0x6A: case 0x6C:
                    {
                        p++; p++; int scale = d[p++]; int n = d[p++];
                        if (n == 0) { v = null; break; }
                        // Decimal and numeric parameters become double, so digits beyond double
                        // precision are lost. SQL Server keeps the exact decimal value.
                        var mag = new BigInteger(Take(ref p, n).Skip(1).Concat(new byte[] { 0 }).ToArray());
                        double x = (double)mag / Math.Pow(10, scale);
                        v = d[p - n] == 0 ? -x : x; break;
                    }
                case 0x28:
                    { int n = d[p++]; v = n == 0 ? null : new DateTime(1, 1, 1).AddDays(d[p] | d[p + 1] << 8 | d[p + 2] << 16); p += n; break; }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int scale = d[p++], n = d[p++];
                        if (n == 0) { v = null; break; }
                        int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5; long units = 0;
                        for (int i = tl - 1; i >= 0; i--) units = units << 8 | d[p + i];
                        var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                        if (t == 0x29) v = new DateTime(1900, 1, 1) + time;
                        else
                        {
                            int days = d[p + tl] | d[p + tl + 1] << 8 | d[p + tl + 2] << 16;
                            var dt = new DateTime(1, 1, 1).AddDays(days) + time;
                            // A datetimeoffset parameter becomes a local DateTime, and its offset
                            // is dropped. SQL Server keeps the offset with the value.
                            if (t == 0x2B) dt = dt.AddMinutes(BitConverter.ToInt16(d, p + tl + 3)).ToLocalTime();
                            v = dt;
                        }
                        p += n; break;
                    }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    {
                        int max = BitConverter.ToUInt16(d, p); p += 2;
                        bool text = t != 0xA5 && t != 0xAD;
                        if (text) p += 5;
                        byte[] raw;
                        if (max == 0xFFFF) raw = Plp(d, ref p);
                        else { int n = BitConverter.ToUInt16(d, p); p += 2; raw = n == 0xFFFF ? null : Take(ref p, n); }
                        v = raw == null ? null : !text ? raw : (t == 0xE7 || t == 0xEF ? Uni : Ansi).GetString(raw);
                        break;
                    }
                case 0x23: case 0x63: case 0x22:
                    {
                        p += 4; if (t != 0x22) p += 5;
                        int n = BitConverter.ToInt32(d, p); p += 4;
                        byte[] raw = n < 0 ? null : Take(ref p, n);
                        v = raw == null ? null : t == 0x22 ? raw : (t == 0x63 ? Uni : Ansi).GetString(raw);
                        break;
                    }
                case 0xF1:
                    { if (d[p++] != 0) throw new InvalidDataException("typed XML parameters are not supported"); var raw = Plp(d, ref p); v = raw == null ? null : Uni.GetString(raw); break; }
                default: throw new InvalidDataException("Unsupported parameter type 0x" + t.ToString("X2"));
            }
            return (name, v);
        }

        static byte[] Plp(byte[] d, ref int p)
        {
            ulong total = BitConverter.ToUInt64(d, p); p += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true) { int n = BitConverter.ToInt32(d, p); p += 4; if (n == 0) break; ms.Write(d, p, n); p += n; }
            return ms.ToArray();
        }

        static object Fixed(byte t, byte[] b)
        {
            switch (t)
            {
                case 0x26: return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                case 0x68: return b[0] != 0;
                case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x6E: return b.Length == 4 ? BitConverter.ToInt32(b, 0) / 10000m : ((long)BitConverter.ToInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m;
                case 0x24: return new Guid(b);
                default: // datetime
                    var base0 = new DateTime(1900, 1, 1);
                    if (b.Length == 4) return base0.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return base0.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
            }
        }

        // ---------- transaction manager requests (SqlConnection.BeginTransaction) ----------
        void Transaction(byte[] d)
        {
            int p = Headers(d), req = BitConverter.ToUInt16(d, p);
            // Only begin, commit and rollback requests are served, and any other transaction
            // manager request ends in an error. The isolation level and transaction name that can
            // come with a begin request are ignored.
            string sql = req == 5 ? "BEGIN TRANSACTION" : req == 7 ? "COMMIT" : req == 8 ? "ROLLBACK" : null;
            var evs = sql == null ? new List<Ev> { new ErrorEv { Message = "Unsupported transaction request " + req } } : ses.Batch(sql, null);
            foreach (var e in evs.OfType<ErrorEv>()) Error(e.Message, e.Number);
            if (!evs.OfType<ErrorEv>().Any() && sql != null)
            {
                // The transaction descriptor is the session id and 1 for every transaction on the
                // connection. SQL Server issues a new descriptor for each transaction.
                var id = BitConverter.GetBytes((long)ses.Id << 32 | 1);
                Token(0xE3, () =>
                {
                    w.Write((byte)(req == 5 ? 8 : req == 7 ? 9 : 10));
                    if (req == 5) { w.Write((byte)8); w.Write(id); w.Write((byte)0); }
                    else { w.Write((byte)0); w.Write((byte)8); w.Write(id); }
                });
            }
            Done(0xFD, (ushort)(evs.OfType<ErrorEv>().Any() ? 2 : 0), 0, 0);
        }
    }
}
