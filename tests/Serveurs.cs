using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Starts the stand-ins the tests talk to (SQL Server with a database made from the schema
/// script, and the panels), once per test run, and stops them when the run ends.
/// </summary>
public static class Serveurs
{
    // Another port may be given for runs side by side on one machine.
    public static readonly int PortSql = int.Parse(Environment.GetEnvironmentVariable("PORT_SQL_TESTS") ?? "14331");
    public static readonly string Racine = TrouverRacine();
    public static string ChaîneConnexion(string bdd) { return "Data Source=127.0.0.1," + PortSql + ";Initial Catalog=" + bdd + ";User ID=sa;Password="; }

    private static Process sql;
    private static readonly string Schéma = Path.Combine(Racine, "FormImportExport/SenatorFx.sql");

    private static string TrouverRacine()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "ControleAcces.sln"))) d = Path.GetDirectoryName(d);
        return d;
    }

    public static Process Lancer(string dll, string arguments, int port, System.Collections.Generic.List<string> sortie = null)
    {
        // A stand-in left by an earlier run that was stopped short still holds the port.
        string fichierPid = Path.Combine(Path.GetTempPath(), "stand-in-" + port + ".pid");
        try { Process.GetProcessById(int.Parse(File.ReadAllText(fichierPid))).Kill(); Thread.Sleep(500); } catch { }
        ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments);
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        Process p = Process.Start(psi);
        File.WriteAllText(fichierPid, p.Id.ToString());
        p.OutputDataReceived += (s, e) => { if (sortie != null && e.Data != null) lock (sortie) sortie.Add(e.Data); };
        p.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { p.Kill(); } catch { } };
        for (int i = 0; i < 600; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return p; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException(dll + " ne répond pas");
    }

    /// <summary>A database of the SQL Server stand-in, which is started first if need be.</summary>
    public static DataAccess.DataAccess Base(string bdd)
    {
        DémarrerSql();
        return DataAccess.DataProvider.GetDataAccess(ChaîneConnexion(bdd), "System.Data.SqlClient");
    }

    /// <summary>The SQL Server stand-in, with the databases "Site" and "Demarrage" made from the schema script.</summary>
    public static void DémarrerSql()
    {
        if (sql != null) return;
        string dossier = Path.Combine(Path.GetTempPath(), "bdd-tests-" + Process.GetCurrentProcess().Id);
        sql = Lancer(Path.Combine(Racine, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll"),
            PortSql + " \"" + dossier + "\" --replace Site \"" + Schéma + "\" Demarrage \"" + Schéma + "\"", PortSql);
    }
}
