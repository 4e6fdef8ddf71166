// Stands in for SQL Server: a small replacement over SQLite for this project's tests and runs.
//
// Usage:
//   dotnet SqlServer.dll <port> <dataFolder> [--instance NAME] [--replace] [<database> <script.sql> [<script.sql> ...]] ...
//
//   <port>        TCP port on 127.0.0.1 for TDS clients (System.Data.SqlClient: "Data Source=127.0.0.1,<port>").
//   <dataFolder>  one SQLite file per database: <dataFolder>/<name>.db (master.db is made on demand).
//   --instance    instance name answered on the SQL Browser port (UDP 127.0.0.1:1434), default SQLEXPRESS, so that
//                 "127.0.0.1\NAME" or "localhost\NAME" data sources resolve; skipped if that port is taken.
//   <database> <script.sql>...  create that database at start and run the T-SQL scripts into it ("GO" lines split
//                 batches; a UTF-8 BOM is allowed). A database that already exists is kept and its scripts are not run,
//                 unless --replace is given (then it is made anew). Several databases may follow one another.
//
// Any user and password are accepted. One thread serves each connection; one line is printed per connection and error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            var rest = new List<string>();
            string instance = "SQLEXPRESS"; bool replace = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--instance" && i + 1 < args.Length) instance = args[++i];
                else if (args[i] == "--replace") replace = true;
                else rest.Add(args[i]);
            }
            if (rest.Count < 2 || !int.TryParse(rest[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServer <port> <dataFolder> [--instance NAME] [--replace] [<database> <script.sql> ...] ...");
                return 2;
            }
            var srv = new Server(rest[1]);
            int errors = 0;
            for (int i = 2; i < rest.Count;)
            {
                string db = rest[i++];
                var scripts = new List<string>();
                while (i < rest.Count && rest[i].EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) scripts.Add(rest[i++]);
                errors += Load(srv, db, scripts, replace);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, data in {srv.Folder}, instance {instance}" + (errors > 0 ? $" ({errors} script errors)" : ""));
            new Thread(() => Browser(instance, port)) { IsBackground = true }.Start();
            int next = 0;
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                int id = Interlocked.Increment(ref next);
                new Thread(() => new TdsConnection(client, srv, id).Run()) { IsBackground = true, Name = "tds" + id }.Start();
            }
        }

        // Creates a database and runs scripts into it; returns the number of failed statements.
        static int Load(Server srv, string db, List<string> scripts, bool replace)
        {
            string existing = srv.Find(db);
            if (existing != null && !replace) { Console.WriteLine($"database {db} exists: scripts not run"); return 0; }
            if (existing != null) foreach (var f in new[] { existing, existing + "-wal", existing + "-shm" }) File.Delete(f);
            srv.Create(Path.Combine(srv.Folder, db + ".db"));
            int errors = 0;
            using var ses = new Session(srv, 0);
            ses.Use(db); ses.Pinned = true;
            foreach (var f in scripts)
            {
                string text = File.ReadAllText(f, Encoding.UTF8);
                foreach (var batch in Regex.Split(text, @"^\s*GO\s*(?:\d+\s*)?;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0) continue;
                    errors += ses.Batch(batch, null).OfType<ErrorEv>().Count();
                }
                Console.WriteLine($"script {Path.GetFileName(f)} run into {db}" + (errors > 0 ? $": {errors} errors so far" : ""));
            }
            return errors;
        }

        // SQL Browser (SSRP) on UDP 1434: answers instance look-ups with our TCP port.
        static void Browser(string instance, int port)
        {
            UdpClient udp;
            try { udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434)); }
            catch (SocketException e) { Console.WriteLine("browser port 1434 not available (" + e.Message + "): instance names will not resolve"); return; }
            // The server is named by the only address it listens on, so "127.0.0.1\INSTANCE" reaches it.
            string info = $"ServerName;127.0.0.1;InstanceName;{instance};IsClustered;No;Version;11.0.2100.60;tcp;{port};;";
            byte[] body = Encoding.ASCII.GetBytes(info);
            byte[] resp = new byte[] { 0x05, (byte)body.Length, (byte)(body.Length >> 8) }.Concat(body).ToArray();
            while (true)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] req = udp.Receive(ref from);
                    if (req.Length == 0) continue;
                    bool answer = req[0] == 0x02 || req[0] == 0x03;
                    if (req[0] == 0x04)
                    {
                        string name = Encoding.ASCII.GetString(req, 1, req.Length - 1).TrimEnd('\0');
                        answer = name.Equals(instance, StringComparison.OrdinalIgnoreCase) || name == "";
                    }
                    if (answer) udp.Send(resp, resp.Length, from);
                }
                catch (SocketException) { }
            }
        }
    }
}
