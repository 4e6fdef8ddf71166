using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Communication;
using Xunit;

public class ServiceTests
{
    /// <summary>
    /// Starts the service as its users do, in its own folder and database so that it shares its
    /// settings with no test; the caller stops it.
    /// </summary>
    public static Process DémarrerService(string dossier, string bdd, int poste)
    {
        Directory.CreateDirectory(Path.Combine(dossier, "travail"));
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Serveurs.Racine, "CommunicationCentrales2/bin/Debug/net48/CommunicationCentrales2.exe") + "\" \""
            + Serveurs.ChaîneConnexion(bdd).Replace(' ', '%') + "\" System.Data.SqlClient \"" + Path.GetFullPath(Path.Combine(dossier, "travail")) + "/\" " + poste);
        psi.UseShellExecute = false;
        psi.WorkingDirectory = dossier;
        Process p = Process.Start(psi);
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { p.Kill(); } catch { } };
        return p;
    }

    public static void Attendre(Func<bool> condition, int secondes)
    {
        for (int i = 0; i < secondes * 10 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    [Fact]
    public void LeDémarrageÉcritLaConnexionEtLanceLesCentralesDuPoste()
    {
        DataAccess.DataAccess da = Serveurs.Base("Demarrage");
        da.ExecuteNonQuery("DELETE FROM Réseau");
        da.ExecuteNonQuery("DELETE FROM Centrale");
        da.ExecuteNonQuery("DELETE FROM ConfigurationXML");
        da.ExecuteNonQuery("INSERT INTO ConfigurationXML (ConfigurationXML, TraiterXML) VALUES (1, 0)");
        da.ExecuteNonQuery("INSERT INTO Réseau (Réseau, Libellé, Type, Argument, Poste) VALUES (5, 'r', 2, '127.0.0.1-" + (ServiceEnCours.PortCentrales + 2) + "', 3)");
        da.ExecuteNonQuery("INSERT INTO Centrale (Centrale, Réseau, Adresse, TypeCentrale, EtatCentrale) VALUES (50, 5, 1, 22, 0)");
        Process panneau = Serveurs.Lancer(Path.Combine(Serveurs.Racine, "stubs/Centrale/bin/Debug/net10.0/Centrale.dll"), "--tcp " + (ServiceEnCours.PortCentrales + 2) + " --panel 1:22", ServiceEnCours.PortCentrales + 2);
        Process service = DémarrerService("demarrage", "Demarrage", 3);
        try
        {
            // The service read its arguments back from connexion.xml: it reached the database of its
            // connection string and launched the network of its workstation, whose panel it
            // identified.
            Attendre(() => da.ExecuteScalar("SELECT NuméroSérie FROM Centrale WHERE Centrale = 50").ToString() == "1001", 30);
            Assert.Equal((int)StatutCentrale.Nominal, (int)da.ExecuteScalar("SELECT EtatCentrale FROM Centrale WHERE Centrale = 50"));

            // The stop command for this host: the service quits after resetting the states.
            da.ExecuteNonQuery("UPDATE Réseau SET EtatDG = 1");
            da.ExecuteNonQuery("INSERT INTO CommandeCom (CodeOp, Centrale, Commande) VALUES (16, 0, '" + Environment.MachineName + "')");
            Assert.True(service.WaitForExit(30000));
            Assert.Equal(0, (int)da.ExecuteScalar("SELECT EtatCentrale FROM Centrale WHERE Centrale = 50"));
            Assert.Equal(0, (int)da.ExecuteScalar("SELECT EtatDG FROM Réseau WHERE Réseau = 5"));
        }
        finally { if (!service.HasExited) service.Kill(); panneau.Kill(); }
    }
}
