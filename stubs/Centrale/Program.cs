// Stand-in for the access-control panels ("centrales"), for tests and trials only: it is not a
// panel and holds no panel firmware. It emulates one or more panels on one link so that the
// service's own code (Communication) can talk to them, framing and memory map as that code
// implements them.
//
// Usage
//   dotnet Centrale.dll --tcp <port> --panel <addr>:<type>[:<version>] [--panel ...]
//   dotnet Centrale.dll --serial <device> [--modem] [--echo none|c4|all] --panel ...
//     --tcp     listen on 127.0.0.1:<port> (the IP network's argument is "127.0.0.1-<port>")
//     --serial  open a serial device path as a file, e.g. the pty linked by the serial port
//               stand-in (stubs/PortSerie) whose port file the service opens
//     --modem   on the serial side, answer the AT dialogue first (ATD -> CONNECT 9600)
//     --echo    serial bus echo sent before each reply: c4 (default) echoes C4 requests, which
//               the code skips; all also echoes C1 requests, which makes the code fail them
//     --panel   bus address and type: 16, 17, 18 (C4 family, address 0-63) or 20, 22, 49, 58
//               (C1 family); version defaults to one the code accepts for every feature
// Standard input, one command per line (numbers decimal, or hex with 0x):
//   <panel> <reader> <nature> <badge>   new event record, stamped now, in the panel's ring;
//        nature is the panel's own code (C1 record byte 7, e.g. 2 = access accepted on 22;
//        16/17: 0-31, reader 0-7; 18: 0-63, reader 1-4; 49: badge 0-65535)
//   mem <panel> <hexaddr> <hexbytes>    poke memory read by op 00 (the dongle cell is refused)
//   flash <panel> <hexaddr> <hexbytes>  poke the C1 flash read by op 04
//   dump <panel> <hexaddr> <count> [flash]
//   quit
// Licence: the dongle cell (C1 @23, C4 @14) always reads 00; nothing here sets it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn
{
    static class Program
    {
        public static readonly object Sync = new object();
        public static readonly Dictionary<int, Panel> Panels = new Dictionary<int, Panel>();
        public static string Echo = "c4";
        public static bool Modem;

        static int Main(string[] args)
        {
            int port = 0;
            string device = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string v = i + 1 < args.Length ? args[i + 1] : null;
                    switch (args[i])
                    {
                        case "--tcp": port = int.Parse(v); i++; break;
                        case "--serial": device = v; i++; break;
                        case "--modem": Modem = true; break;
                        case "--echo": Echo = v; i++; break;
                        case "--panel":
                            Panel p = Panel.Parse(v); i++;
                            if (Panels.ContainsKey(p.Addr)) throw new ArgumentException("address " + p.Addr + " given twice");
                            Panels[p.Addr] = p;
                            break;
                        default: throw new ArgumentException("unknown argument " + args[i]);
                    }
                }
                if ((port == 0) == (device == null)) throw new ArgumentException("give --tcp <port> or --serial <device>");
                if (Panels.Count == 0) throw new ArgumentException("give at least one --panel <addr>:<type>");
                if (Modem && device == null) throw new ArgumentException("--modem needs --serial");
                if (Echo != "none" && Echo != "c4" && Echo != "all") throw new ArgumentException("--echo none|c4|all");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: Centrale --tcp <port> | --serial <device> [--modem] [--echo none|c4|all], --panel <addr>:<type>[:<version>] ...");
                return 2;
            }
            foreach (Panel p in Panels.Values) Log(p.Describe());
            Thread link = new Thread(() =>
            {
                try { if (port != 0) Links.ServeTcp(port); else Links.ServeSerial(device); }
                catch (Exception e) { Log("link failed: " + e.Message); Environment.Exit(1); }
            });
            link.IsBackground = true;
            link.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                if (line == "quit") return 0;
                try { lock (Sync) Command(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { Log("input refused: " + e.Message); }
            }
            link.Join(); // standard input closed: keep serving until killed
            return 0;
        }

        static void Command(string[] w)
        {
            if ((w[0] == "mem" || w[0] == "flash") && w.Length == 4)
                GetPanel(w[1]).Poke(w[0] == "flash", Hex(w[2]), HexBytes(w[3]));
            else if (w[0] == "dump" && (w.Length == 4 || w.Length == 5))
            {
                Panel p = GetPanel(w[1]);
                int a = Hex(w[2]), n = Num(w[3]);
                Log("panel " + p.Addr + (w.Length == 5 ? " flash @" : " @") + a.ToString("X6") + ": " + HexText(p.Read(w.Length == 5, a, n), n));
            }
            else if (w.Length == 4 && char.IsDigit(w[0][0]))
                GetPanel(w[0]).AddEvent(Num(w[1]), Num(w[2]), w[3].StartsWith("0x") ? long.Parse(w[3].Substring(2), NumberStyles.HexNumber) : long.Parse(w[3]));
            else
                throw new FormatException("expected '<panel> <reader> <nature> <badge>', 'mem|flash <panel> <hexaddr> <hexbytes>', 'dump <panel> <hexaddr> <count> [flash]' or 'quit'");
        }

        static Panel GetPanel(string s)
        {
            Panel p;
            if (!Panels.TryGetValue(Num(s), out p)) throw new ArgumentException("no panel at address " + s);
            return p;
        }

        public static int Num(string s)
        {
            return s.StartsWith("0x") ? int.Parse(s.Substring(2), NumberStyles.HexNumber) : int.Parse(s);
        }

        static int Hex(string s)
        {
            return int.Parse(s.StartsWith("0x") ? s.Substring(2) : s, NumberStyles.HexNumber);
        }

        static byte[] HexBytes(string s)
        {
            if (s.StartsWith("0x")) s = s.Substring(2);
            if (s.Length == 0 || s.Length % 2 != 0) throw new FormatException("hex bytes must come in pairs");
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = byte.Parse(s.Substring(2 * i, 2), NumberStyles.HexNumber);
            return b;
        }

        /// <summary>Short hex for the log: the first 16 bytes, then how many more.</summary>
        public static string HexText(byte[] b, int max = 16)
        {
            string s = string.Join(" ", b.Take(max).Select(x => x.ToString("X2")));
            return b.Length > max ? s + " ...(+" + (b.Length - max) + ")" : s;
        }

        public static void Log(string s)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s);
            Console.Out.Flush();
        }
    }

    /// <summary>One emulated panel: its memory, its event ring, and the answer to each opcode.</summary>
    sealed class Panel
    {
        public readonly int Addr, Type, Version;
        public readonly bool C1;
        readonly byte[] mem;    // read by op 00, written by op 01
        readonly byte[] flash;  // C1 family: read by op 04, written by op 05 (SPI image, events,
                                // templates); the SPI image is written from 0, so it cannot share
                                // the space holding the header. C4: the same array as mem.
        int DongleCell { get { return C1 ? 0x23 : 0x14; } }

        Panel(int addr, int type, int version)
        {
            Addr = addr; Type = type; Version = version;
            C1 = type == 20 || type == 22 || type == 49 || type == 58;
            mem = new byte[C1 ? 0x200000 : 0x10100];
            flash = C1 ? new byte[0x200000] : mem;
            int serial = 1000 + addr;
            // Header: C1 type, mapping, module 0000, date 0, password 0, version, serial (3 B);
            // C4 type, version, serial (2 B), 4 unused, date 0 @8, password 0 @0C.
            mem[0] = (byte)type;
            if (C1)
            {
                mem[1] = (byte)(type == 22 ? 0x11 : 0x10);
                mem[12] = (byte)version;
                mem[13] = (byte)(serial >> 16); mem[14] = (byte)(serial >> 8); mem[15] = (byte)serial;
            }
            else
            {
                mem[1] = (byte)version;
                mem[2] = (byte)(serial >> 8); mem[3] = (byte)serial;
            }
        }

        public static Panel Parse(string s)
        {
            string[] f = (s ?? "").Split(':');
            if (f.Length < 2 || f.Length > 3) throw new ArgumentException("--panel <addr>:<type>[:<version>]");
            int addr = Program.Num(f[0]), type = Program.Num(f[1]);
            // Defaults: at least the minimum of Connecter (22: 14h, 20: 40h, 16: 33, 17: 17,
            // 18: 49) and high enough for op 18 / APB / A4 (22 >= 34, 16/17 >= 48, 18 >= 64).
            int version;
            switch (type)
            {
                case 22: case 49: case 58: version = 0x30; break;
                case 20: version = 0x40; break;
                case 16: case 17: version = 48; break;
                case 18: version = 64; break;
                default: throw new ArgumentException("panel type " + type + " not emulated (16, 17, 18, 20, 22, 49, 58)");
            }
            if (f.Length == 3) version = Program.Num(f[2]);
            bool c1 = type >= 20;
            if (addr < 0 || addr > (c1 ? 255 : 63) || version < 0 || version > 255) throw new ArgumentException("bad address or version in " + s);
            return new Panel(addr, type, version);
        }

        public string Describe()
        {
            return "panel " + Addr + ": type " + Type + (C1 ? " (C1 family)" : " (C4 family)") + ", version " + Version
                + " (" + Version.ToString("X2") + "h), serial " + (1000 + Addr) + ", dongle cell @" + DongleCell.ToString("X2") + " = 00";
        }

        public byte[] Read(bool fromFlash, int addr, int n)
        {
            byte[] src = fromFlash ? flash : mem;
            byte[] d = new byte[n];
            for (int i = 0; i < n; i++) d[i] = addr + i >= 0 && addr + i < src.Length ? src[addr + i] : (byte)0;
            return d;
        }

        /// <summary>Stores bytes; the dongle cell of mem is never written (it stays 00).</summary>
        bool Write(bool toFlash, int addr, byte[] data)
        {
            byte[] dst = toFlash ? flash : mem;
            bool dongle = false;
            for (int i = 0; i < data.Length; i++)
            {
                int a = addr + i;
                if (a < 0 || a >= dst.Length) continue;
                if (dst == mem && a == DongleCell) { dongle = true; continue; }
                dst[a] = data[i];
            }
            return dongle;
        }

        public void Poke(bool toFlash, int addr, byte[] data)
        {
            if (toFlash && !C1) throw new ArgumentException("C4 panels have no separate flash; use mem");
            if (!toFlash && addr <= DongleCell && addr + data.Length > DongleCell)
                throw new ArgumentException("the dongle cell @" + DongleCell.ToString("X2") + " stays 00 (licence)");
            if (addr < 0 || addr + data.Length > (toFlash ? flash : mem).Length) throw new ArgumentException("address out of range");
            Write(toFlash, addr, data);
            Program.Log("panel " + Addr + (toFlash ? " flash @" : " mem @") + addr.ToString("X6") + " <- " + Program.HexText(data));
        }

        /// <summary>Answers one request: reply data, reply size byte, log text.</summary>
        public byte[] Handle(int op, int addr, int size, byte[] data, out int replySize, out string what)
        {
            replySize = size;
            byte[] none = new byte[0];
            switch (op)
            {
                case 0x00:
                case 0x04:
                {
                    int n = C1 ? size : Math.Min(size, 16);
                    byte[] d = Read(op == 0x04 && C1, addr, n);
                    what = (op == 0 ? "read" : "read flash") + " @" + addr.ToString("X6") + " n=" + n + " -> " + Program.HexText(d);
                    return d;
                }
                case 0x01:
                case 0x05:
                {
                    // C1: the data actually carried; C4: as many as the size byte says (the frame
                    // pads to 16 data bytes).
                    bool dongle = Write(op == 0x05 && C1, addr, data);
                    what = (op == 1 ? "write" : "write flash") + " @" + addr.ToString("X6") + " n=" + data.Length + " <- "
                        + Program.HexText(data) + (dongle ? " (dongle cell left 00)" : "");
                    return none;
                }
                case 0x20:
                    what = data.Length >= 7
                        ? string.Format("clock {0:X2}:{1:X2}:{2:X2} {3:X2}/{4:X2}/{5:X2} day {6:X2}", data[2], data[1], data[0], data[4], data[5], data[6], data[3])
                        : "clock " + Program.HexText(data);
                    return none;
                case 0xA0:
                case 0xA4:
                {
                    // Loader key = programming date (C1 header 4..7, C4 8..11). Refused keys make
                    // the code read the date back and offer it again.
                    int k = C1 ? 4 : 8;
                    bool ok = data.Length >= 4 && data.Take(4).SequenceEqual(mem.Skip(k).Take(4));
                    what = "enter loader, key " + Program.HexText(data) + (ok ? " accepted: loader mode" : " refused");
                    return new byte[] { (byte)(ok ? 1 : 0) };
                }
                case 0x08:
                    what = "card test -> 00 00 00 00";
                    return new byte[4];
                case 0x1B:
                {
                    // Learnt reader type: count in reply[6] (C1 size byte, C4 first data byte),
                    // characters from reply[8]; the type asked for is answered.
                    byte t = data.Length > 1 ? data[1] : (byte)0;
                    what = "learn reader type " + Program.HexText(data) + " -> " + t.ToString("X2");
                    if (C1) { replySize = 1; return new byte[] { t }; }
                    return new byte[] { 1, 0, t };
                }
                case 0x10:
                    if (addr == 0)
                    {
                        // Template index: data[0] != 0 makes the code read 400 bytes from this area.
                        int area = Type == 22 ? 0x1E3B30 : 0x46AC0;
                        bool any = Read(true, area, 400).Any(x => x != 0);
                        what = "template index " + Program.HexText(data) + " -> " + (any ? "01" : "00");
                        return new byte[] { (byte)(any ? 1 : 0) };
                    }
                    what = "enrolment " + Program.HexText(data);
                    return none;
                default:
                    what = Name(op) + " " + Program.HexText(data);
                    return none;
            }
        }

        static string Name(int op)
        {
            switch (op)
            {
                case 0x0B: return "command";
                case 0x0C: return "pass-through (reader/IO-card loader)";
                case 0x18: return "badge command";
                case 0x21: return "register template";
                case 0x25: return "delete badge";
                case 0x40: return "pulse open";
                case 0x80: return "flags";
                case 0xB0: return "output";
                case 0xE0: return "APB reset";
                default: return "unknown op, acknowledged:";
            }
        }

        /// <summary>Writes one event record, stamped now, and moves the counters the code polls.</summary>
        public void AddEvent(int reader, int nature, long badge)
        {
            int ringStart, count, len;
            switch (Type)
            {
                case 22: case 58: ringStart = 0x1A5FC0; count = 10000; len = 18; break;
                case 20: ringStart = 0x1A6E80; count = 10000; len = 18; break;
                case 49: ringStart = 0x244C0; count = 10000; len = 14; break;
                case 18: ringStart = 0xACF0; count = 2560; len = 8; break;
                default: ringStart = 0x5000; count = 1536; len = 8; break;
            }
            int maxReader = C1 ? 255 : Type == 18 ? 4 : 7, maxNature = C1 ? 255 : Type == 18 ? 63 : 31;
            long maxBadge = Type == 49 ? 0xFFFF : C1 ? 0xFFFFFFFFL : 0xFFFFFF;
            if (reader < (Type == 18 ? 1 : 0) || reader > maxReader || nature < 0 || nature > maxNature || badge < 0 || badge > maxBadge)
                throw new ArgumentException("for type " + Type + ": reader " + (Type == 18 ? 1 : 0) + "-" + maxReader
                    + ", nature 0-" + maxNature + ", badge 0-" + maxBadge);

            DateTime now = DateTime.Now;
            byte[] r = new byte[len];
            if (C1)
            {
                // hh mm ss dd MM yy as BCD, reader, nature, badge little-endian (4 B; 2 B on 49).
                int[] t = { now.Hour, now.Minute, now.Second, now.Day, now.Month, now.Year % 100 };
                for (int i = 0; i < 6; i++) r[i] = (byte)(t[i] / 10 * 16 + t[i] % 10);
                r[6] = (byte)reader;
                r[7] = (byte)nature;
                for (int i = 0; i < (Type == 49 ? 2 : 4); i++) r[8 + i] = (byte)(badge >> (8 * i));
            }
            else
            {
                // Seconds since 2000-01-01 (local) big-endian, reader|nature, badge big-endian (3 B).
                uint s = (uint)(now - new DateTime(2000, 1, 1)).TotalSeconds;
                r[0] = (byte)(s >> 24); r[1] = (byte)(s >> 16); r[2] = (byte)(s >> 8); r[3] = (byte)s;
                r[4] = (byte)(Type == 18 ? (reader - 1) << 6 | nature : reader << 5 | nature);
                r[5] = (byte)(badge >> 16); r[6] = (byte)(badge >> 8); r[7] = (byte)badge;
            }

            // Counters: C1 @20 write index (2 B BE), @22 wrap counter; C4 @10 index (2 B BE),
            // type 18 also @12 wrap counter (2 B BE). 16/17 have no wrap counter.
            int ix = C1 ? 0x20 : 0x10;
            int index = mem[ix] * 256 + mem[ix + 1];
            if (index >= count) index = 0;
            int at = ringStart + index * len;
            Array.Copy(r, 0, flash, at, len);
            if (++index == count)
            {
                index = 0;
                if (C1) mem[0x22]++;
                else if (Type == 18) { int w = (mem[0x12] * 256 + mem[0x13] + 1) & 0xFFFF; mem[0x12] = (byte)(w >> 8); mem[0x13] = (byte)w; }
            }
            mem[ix] = (byte)(index >> 8); mem[ix + 1] = (byte)index;
            Program.Log("panel " + Addr + " event at " + (C1 ? "flash @" : "@") + at.ToString("X6") + ": " + Program.HexText(r, 18)
                + "; index " + index + (C1 ? ", wrap " + mem[0x22] : Type == 18 ? ", wrap " + (mem[0x12] * 256 + mem[0x13]) : ""));
        }
    }

    /// <summary>Frame coding as the code does it (Centrale.cs CoderTrame, C1G CRC and stuffing, C4G).</summary>
    static class Codec
    {
        /// <summary>XOR with 07 0E 1C 38 70, repeating, from index 'from' up to 'to' (exclusive).</summary>
        public static void Code(byte[] f, int from, int to)
        {
            byte m = 7;
            for (int i = from; i < to; i++)
            {
                f[i] ^= m;
                m = (byte)(m * 2);
                if (m == 224) m = 7;
            }
        }

        /// <summary>CRC as C1G CrcEngine: poly 1021, MSB first, then three 00 bytes shifted in.</summary>
        public static int Crc(byte[] f, int from, int to)
        {
            int crc = 0;
            for (int i = from; i < to + 3; i++)
            {
                int c = i < to ? f[i] : 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = crc * 2 + ((c >> (7 - bit)) & 1);
                    if ((crc & 0x10000) != 0) crc ^= 0x1021;
                    crc &= 0xFFFF;
                }
            }
            return crc;
        }

        /// <summary>Removes 10 escapes: 10 13/14/15/16/10 -> 03/04/05/06/10 (others kept as sent).</summary>
        public static byte[] Destuff(byte[] raw)
        {
            List<byte> d = new List<byte>();
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] == 0x10 && i + 1 < raw.Length)
                {
                    byte n = raw[++i];
                    d.Add(n == 0x16 ? (byte)6 : n == 0x14 ? (byte)4 : n == 0x15 ? (byte)5 : n == 0x13 ? (byte)3 : n);
                }
                else d.Add(raw[i]);
            }
            return d.ToArray();
        }

        /// <summary>C1 reply: 05 panel 00 A2 A1 A0 size op+2 data CRC, coded from 1, stuffed, 06.</summary>
        public static byte[] C1Reply(int panel, int addr, int size, int op, byte[] data)
        {
            List<byte> p = new List<byte> { 5, (byte)panel, 0, (byte)(addr >> 16), (byte)(addr >> 8), (byte)addr, (byte)size, (byte)(op + 2) };
            p.AddRange(data);
            int crc = Crc(p.ToArray(), 1, p.Count);
            p.Add((byte)(crc >> 8));
            p.Add((byte)crc);
            byte[] a = p.ToArray();
            Code(a, 1, a.Length);
            List<byte> w = new List<byte> { 5 };
            for (int i = 1; i < a.Length; i++)
            {
                byte b = a[i];
                if (b == 3 || b == 4 || b == 5 || b == 6) { w.Add(0x10); w.Add((byte)(b + 0x10)); }
                else if (b == 0x10) { w.Add(0x10); w.Add(0x10); }
                else w.Add(b);
            }
            w.Add(6);
            return w.ToArray();
        }

        /// <summary>C4 reply: addr*4+2, size, adrHi, adrLo, op+2, XOR, 16 data; 1..21 coded; 03.</summary>
        public static byte[] C4Reply(int panel, int addr, int size, int op, byte[] data)
        {
            byte[] f = new byte[23];
            f[0] = (byte)((panel << 2) + 2);
            f[1] = (byte)size; f[2] = (byte)(addr >> 8); f[3] = (byte)addr; f[4] = (byte)(op + 2);
            Array.Copy(data, 0, f, 6, Math.Min(16, data.Length));
            byte x = 0;
            for (int i = 1; i < 22; i++) x ^= f[i];
            f[5] = x;
            Code(f, 1, 22);
            f[22] = 3;
            return f;
        }

        /// <summary>A raw 23-byte C4 request whose checksum holds (XOR of decoded 1..21 = 00).</summary>
        public static bool IsC4(byte[] raw)
        {
            if (raw.Length != 23 || raw[22] != 3 || (raw[0] & 3) != 2) return false;
            byte[] d = (byte[])raw.Clone();
            Code(d, 1, 22);
            byte x = 0;
            for (int i = 1; i < 22; i++) x ^= d[i];
            return x == 0;
        }
    }

    /// <summary>
    /// One link (a TCP connection or the serial device): reads requests byte by byte and answers.
    /// C1 requests start with 04 and end with the first 06 (a 06 inside is always escaped);
    /// C4 requests are 23 bytes starting with addr*4+2. In loader mode (after an accepted A0/A4)
    /// the code sends raw text lines without framing and reads one byte back: bytes are then taken
    /// in chunks ended by 50 ms of silence (the code waits 150 ms before reading); each chunk gets
    /// exactly one byte (06, or 'S' for an end record), until a chunk that is a valid frame ends
    /// loader mode. Outside loader mode, a text chunk whose first byte cannot start a frame (e.g.
    /// an S-record) is answered the same way: forced programming skips A0. Modem data mode: a
    /// "+++" chunk or an AT line returns to command mode.
    /// </summary>
    sealed class Link
    {
        readonly BlockingCollection<int> input = new BlockingCollection<int>();
        readonly Action<byte[]> send;
        readonly bool serial;
        bool command;        // modem in command mode
        Panel loader;        // panel in loader mode, if any

        public Link(Action<byte[]> send, bool serial)
        {
            this.send = send;
            this.serial = serial;
            command = serial && Program.Modem;
        }

        public void Feed(byte[] buf, int n) { for (int i = 0; i < n; i++) input.Add(buf[i]); }
        public void Close() { input.Add(-1); }

        /// <summary>Next byte; -1 when the link closed, -2 after ms milliseconds of silence.</summary>
        int Next(int ms)
        {
            int b;
            return input.TryTake(out b, ms) ? b : -2;
        }

        public void Run()
        {
            StringBuilder line = new StringBuilder();
            while (true)
            {
                int b = Next(Timeout.Infinite);
                if (b == -1) return;
                if (command) { ModemChar(b, line); continue; }
                int c = 0;
                if (loader == null && (b == 4 || (b & 3) == 2))
                {
                    // One frame; 1 s of silence inside a frame drops it.
                    List<byte> f = new List<byte> { (byte)b };
                    while (b == 4 ? f[f.Count - 1] != 6 : f.Count < 23)
                    {
                        if ((c = Next(1000)) < 0) break;
                        f.Add((byte)c);
                    }
                    if (c == -1) return;
                    if (c == -2) Program.Log("incomplete frame dropped: " + Program.HexText(f.ToArray(), 32));
                    else Frame(f.ToArray());
                    continue;
                }
                // Loader mode, or a byte that cannot start a frame: a chunk ended by 50 ms of silence.
                List<byte> chunk = new List<byte> { (byte)b };
                while ((c = Next(50)) >= 0) chunk.Add((byte)c);
                byte[] a = chunk.ToArray();
                string text = Encoding.Latin1.GetString(a);
                if (serial && Program.Modem && text == "+++")
                {
                    loader = null;
                    command = true;
                    Reply("OK");
                    Program.Log("modem: +++ -> OK (command mode)");
                }
                else if (serial && Program.Modem && text.Contains("AT") && text.EndsWith("\r"))
                {
                    // An AT line in data mode: the caller closed its port, which (DTR drop)
                    // hangs a real modem up; take it as a command.
                    foreach (byte x in a) ModemChar(x, line);
                }
                else if (a[0] == 4 && a[a.Length - 1] == 6 || Codec.IsC4(a))
                {
                    if (loader != null) Program.Log("panel " + loader.Addr + " leaves loader mode: frame received");
                    loader = null;
                    Frame(a);
                }
                else if (loader != null || a.All(x => x >= 0x20 || x == '\r' || x == '\n' || x == '\t'))
                    LoaderLine(a, text);
                else
                    Program.Log("bytes ignored: " + Program.HexText(a, 32));
                if (c == -1) return;
            }
        }

        void Frame(byte[] raw)
        {
            bool c1 = raw[0] == 4;
            if (serial && (Program.Echo == "all" || Program.Echo == "c4" && !c1)) send(raw);
            byte[] reply;
            lock (Program.Sync) reply = c1 ? C1(raw) : C4(raw);
            if (reply != null) send(reply);
        }

        byte[] C1(byte[] raw)
        {
            byte[] d = Codec.Destuff(raw);
            if (d.Length < 11) { Program.Log("C1 frame too short, ignored: " + Program.HexText(raw, 32)); return null; }
            Codec.Code(d, 1, d.Length - 1);
            int crc = Codec.Crc(d, 1, d.Length - 3);
            if (crc != d[d.Length - 3] * 256 + d[d.Length - 2]) { Program.Log("C1 frame with bad CRC, ignored: " + Program.HexText(raw, 32)); return null; }
            int pa = d[1], addr = d[3] << 16 | d[4] << 8 | d[5], size = d[6], op = d[7];
            byte[] data = d.Skip(8).Take(d.Length - 11).ToArray();
            Panel p;
            if (!Program.Panels.TryGetValue(pa, out p) || !p.C1)
            {
                Program.Log("C1 op " + op.ToString("X2") + " for address " + pa + " ignored (no C1 panel there)");
                return null;
            }
            return Answer(p, op, addr, size, data);
        }

        byte[] C4(byte[] raw)
        {
            int pa = (raw[0] - 2) >> 2;
            if (!Codec.IsC4(raw)) { Program.Log("C4 frame with bad checksum or end, ignored: " + Program.HexText(raw, 32)); return null; }
            byte[] d = (byte[])raw.Clone();
            Codec.Code(d, 1, 22);
            int size = d[1], addr = d[2] << 8 | d[3], op = d[4];
            byte[] data = d.Skip(6).Take(Math.Min(size, 16)).ToArray();
            Panel p;
            if (!Program.Panels.TryGetValue(pa, out p) || p.C1)
            {
                Program.Log("C4 op " + op.ToString("X2") + " for address " + pa + " ignored (no C4 panel there)");
                return null;
            }
            return Answer(p, op, addr, size, data);
        }

        byte[] Answer(Panel p, int op, int addr, int size, byte[] data)
        {
            int replySize;
            string what;
            byte[] rd = p.Handle(op, addr, size, data, out replySize, out what);
            Program.Log("panel " + p.Addr + " op " + op.ToString("X2") + " " + what);
            if ((op == 0xA0 || op == 0xA4) && rd[0] == 1) loader = p;
            return p.C1 ? Codec.C1Reply(p.Addr, addr, replySize, op, rd) : Codec.C4Reply(p.Addr, addr, replySize, op, rd);
        }

        /// <summary>A raw loader line: exactly one byte back, 06, or 'S' for an end record.</summary>
        void LoaderLine(byte[] a, string text)
        {
            text = text.Trim();
            bool end = text.StartsWith("S7") || text.StartsWith("S8") || text.StartsWith("S9") || text.StartsWith(":00000001FF");
            send(new byte[] { (byte)(end ? 'S' : 6) });
            Program.Log((loader != null ? "panel " + loader.Addr + " loader line" : "loader line without A0 (forced programming)")
                + " (" + a.Length + " bytes) \"" + (text.Length > 40 ? text.Substring(0, 40) + "..." : text) + "\" -> " + (end ? "'S' (end record)" : "06"));
        }

        /// <summary>Modem command mode: lines end with \r; ATD dials (CONNECT 9600), other AT -> OK.</summary>
        void ModemChar(int b, StringBuilder line)
        {
            if (b != '\r') { if (b != '\n' && line.Length < 200) line.Append((char)b); return; }
            string s = line.ToString().ToUpperInvariant();
            line.Clear();
            int at = s.LastIndexOf("AT");
            if (at < 0) return;
            string cmd = s.Substring(at).Trim();
            string answer = cmd.StartsWith("ATD") ? "CONNECT 9600" : "OK";
            Reply(answer);
            Program.Log("modem: " + cmd + " -> " + answer);
            command = !cmd.StartsWith("ATD");
            loader = null;
        }

        void Reply(string s) { send(Encoding.ASCII.GetBytes(s + "\r")); }
    }

    static class Links
    {
        /// <summary>Listens on 127.0.0.1:port; every connection is served until it closes.</summary>
        public static void ServeTcp(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Program.Log("listening on 127.0.0.1:" + port + " (network argument \"127.0.0.1-" + port + "\")");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Program.Log("connection from " + client.Client.RemoteEndPoint);
                NetworkStream s = client.GetStream();
                Link link = new Link(b => { try { s.Write(b, 0, b.Length); } catch (Exception) { } }, false);
                Start(() => { link.Run(); client.Close(); Program.Log("connection closed"); });
                Start(() => Pump(s, link));
            }
        }

        /// <summary>Opens the device as a file (one stream to read, one to write); reopens it if it ends.</summary>
        public static void ServeSerial(string path)
        {
            string last = null;
            while (true)
            {
                try
                {
                    using (FileStream rd = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                    using (FileStream wr = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                    {
                        Program.Log("serial device " + path + " open" + (Program.Modem ? ", modem in command mode" : ""));
                        last = null;
                        Link link = new Link(b => { try { wr.Write(b, 0, b.Length); wr.Flush(); } catch (Exception) { } }, true);
                        Thread t = Start(link.Run);
                        Pump(rd, link);
                        t.Join();
                        Program.Log("serial device " + path + " ended; reopening");
                    }
                }
                catch (Exception e)
                {
                    if (e.Message != last) Program.Log("serial device " + path + ": " + e.Message + " (retrying every second)");
                    last = e.Message;
                }
                Thread.Sleep(1000);
            }
        }

        static void Pump(Stream s, Link link)
        {
            byte[] buf = new byte[4096];
            try
            {
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) link.Feed(buf, n);
            }
            catch (Exception) { }
            link.Close();
        }

        static Thread Start(ThreadStart f)
        {
            Thread t = new Thread(f);
            t.IsBackground = true;
            t.Start();
            return t;
        }
    }
}
