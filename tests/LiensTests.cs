using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Communication;
using Xunit;
using S = Communication.Réseau_Modem.StatutConnexionModem;

/// <summary>
/// The serial, modem and USB networks, as the service builds and polls them, carry the panel jobs
/// to the panel stand-in over links made here: the panels are identified, then an event is
/// collected once the dongle check is passed.
/// </summary>
public class LiensTests
{
    private const int PortUsb = 10401;
    private static readonly string Panneaux = Path.Combine(Serveurs.Racine, "stubs/Centrale/bin/Debug/net10.0/Centrale.dll");

    [Fact]
    public void LeRéseauUSBPasseParLAdaptateur()
    {
        Environment.SetEnvironmentVariable("USB_PERIPHERIQUE_7", "127.0.0.1:" + PortUsb);
        Process panneaux = Serveurs.Lancer(Panneaux, "--tcp " + PortUsb + " --panel 1:22", PortUsb);
        Réseau réseau = RéseauProvider.GetRéseau("usb", 7, "7", TypeRéseau.USB);
        try { IdentifierPuisCollecter(réseau, panneaux, TypeCentrale.C1P2FX); }
        finally { Arrêter(réseau); panneaux.Kill(); }
    }

    [Fact]
    public void LeRéseauSérieSauteLÉchoDesTramesC4()
    {
        // The bus echoes the C4 requests (panel 2), not the C1 ones (panel 1).
        Process[] liaison = RelierCOM1("--panel 1:22 --panel 2:16");
        Réseau réseau = RéseauProvider.GetRéseau("série", 8, "COM1", TypeRéseau.PortSérie);
        try { IdentifierPuisCollecter(réseau, liaison[1], TypeCentrale.C1P2FX, TypeCentrale.C4Plus); }
        finally { Arrêter(réseau); Délier(liaison); }
    }

    [Fact]
    public void LeModemNuméroteCollecteEtRaccroche()
    {
        Process[] liaison = RelierCOM1("--modem --panel 1:22");
        Réseau_Modem réseau = (Réseau_Modem)RéseauProvider.GetRéseau("modem", 9, "0123456789", TypeRéseau.Modem);
        List<S> statuts = new List<S>();
        réseau.onStatutConnexionChange += e => { lock (statuts) statuts.Add(e.Statut); };
        réseau.DemandeConnexion = true;
        réseau.DoitCollecterEvènements = true;
        try
        {
            IdentifierPuisCollecter(réseau, liaison[1], TypeCentrale.C1P2FX);
            // The service turns a connection request withdrawn from the database into a hang-up.
            réseau.DemandeConnexion = false;
            réseau.DemandeDéconnexion = true;
            ServiceTests.Attendre(() => { lock (statuts) return statuts.Contains(S.scmFinConnexion); }, 30);
            lock (statuts) Assert.Equal(new[] { S.scmRechercheModem, S.scmConnexionEnCours, S.scmConnexionEffectuée, S.scmDéconnexionEnCours, S.scmFinConnexion }, statuts.ToArray());
            Assert.Equal(StatutCentrale.RéseauIndisponible, réseau.GetCentrale(0).StatutCentrale);
        }
        finally { Arrêter(réseau); Délier(liaison); }
    }

    [Fact]
    public void LeModemSansAbonnéNuméroteEtRaccroche()
    {
        Process[] liaison = RelierCOM1("--modem --panel 1:22");
        Réseau_Modem réseau = (Réseau_Modem)RéseauProvider.GetRéseau("modem", 9, "0123456789", TypeRéseau.Modem);
        try
        {
            Assert.True(réseau.ConnexionDistante());
            réseau.DéconnexionModem();
        }
        finally { réseau.FermerCommunication(); Délier(liaison); }
    }

    [Fact]
    public void UneRéponseC4CoupéeÉchoueEtLaRequêteEstRenvoyée()
    {
        // The test answers on the port's other end: 10 bytes of the reply, then, to the request
        // sent again, the whole reply.
        string pty = Pty();
        Process port = OuvrirCOM1(pty);
        Réseau réseau = RéseauProvider.GetRéseau("série", 8, "COM1", TypeRéseau.PortSérie);
        Outils.EcrireConnexion("", "travail");
        Centrale centrale = CentraleProvider.GetCentrale(TypeCentrale.C4Plus, réseau, 3, 1);
        centrale.StatutCentrale = StatutCentrale.Nominal;
        try
        {
            FileStream panneau = new FileStream(pty, FileMode.Open, FileAccess.ReadWrite);
            Thread réponses = new Thread(() =>
            {
                byte[] requête = new byte[23], réponse = ReponsesTests.Réponse(0x02);
                try
                {
                    using (panneau)
                        foreach (int n in new[] { 10, 23 })
                        {
                            for (int lu = 0; lu < 23; ) lu += panneau.Read(requête, lu, 23 - lu);
                            panneau.Write(réponse, 0, n);
                            panneau.Flush();
                        }
                }
                catch (IOException) { }   // the port closed first: the test has failed already
            });
            réponses.IsBackground = true;
            réponses.Start();
            Assert.True((bool)Outils.Appeler(centrale, "Communiquer", (byte)0x00, 0x14, "", (byte)1, 3, 0));
        }
        finally { réseau.FermerCommunication(); Délier(new[] { port }); }
    }

    /// <summary>
    /// Polls the network on its own thread as the service does, panels at bus addresses 1, 2...;
    /// they must reach Nominal with the serial numbers the stand-in gives, then the event typed on
    /// panel 1 must be collected once the dongle check is passed.
    /// </summary>
    private static void IdentifierPuisCollecter(Réseau réseau, Process panneaux, params TypeCentrale[] types)
    {
        Outils.EcrireConnexion(Serveurs.ChaîneConnexion("Site"), "travail");
        for (int i = 0; i < types.Length; i++) réseau.AjouterCentrale(types[i], i + 1, 80 + i);
        List<long> badges = new List<long>();
        réseau.GetCentrale(0).onEvènementsReceiving += (c, e) => { lock (badges) badges.Add(e.NuméroBadge); };
        réseau.Lancer();
        try
        {
            ServiceTests.Attendre(() => réseau.GetCentrales().All(c => c.StatutCentrale == StatutCentrale.Nominal), 60);
            Assert.Equal(Enumerable.Range(1001, types.Length), réseau.GetCentrales().Select(c => c.NuméroSérie));
            Réseau.ValeurDongle = 1;
            panneaux.StandardInput.WriteLine("1 1 2 305419896");
            ServiceTests.Attendre(() => { lock (badges) return badges.Contains(305419896); }, 30);
        }
        finally { Réseau.ValeurDongle = 0; }
    }

    /// <summary>Stops the polling thread, then closes the link (before its stand-ins go).</summary>
    private static void Arrêter(Réseau réseau)
    {
        réseau.StopperRéseau();
        ((Thread)Outils.Champ(réseau, "threadRéseau")).Join(10000);
        réseau.FermerCommunication();
    }

    /// <summary>
    /// The serial port stand-in over the file COM1 of the current folder (the name the service
    /// opens, under Mono a file there), its other end to the panel stand-in's serial side.
    /// </summary>
    private static Process[] RelierCOM1(string argumentsPanneaux)
    {
        string pty = Pty();
        Process port = OuvrirCOM1(pty);
        return new[] { port, Démarrer("dotnet", "\"" + Panneaux + "\" --serial \"" + pty + "\" " + argumentsPanneaux, "serial device") };
    }

    private static string Pty() { return Path.Combine(Path.GetTempPath(), "liens-" + Process.GetCurrentProcess().Id); }

    private static Process OuvrirCOM1(string pty)
    {
        string dossier = Path.Combine(Serveurs.Racine, "stubs/PortSerie");
        Process.Start("make", "-s -C \"" + dossier + "\"").WaitForExit();
        return Démarrer(Path.Combine(dossier, "port_serie"), "COM1 \"" + pty + "\"", "port COM1 open");
    }

    /// <summary>Stops the panel stand-in if there is one, then the port.</summary>
    private static void Délier(Process[] liaison)
    {
        if (liaison.Length > 1) liaison[1].Kill();
        liaison[0].StandardInput.Close();
        liaison[0].WaitForExit(5000);
        File.Delete("COM1");
    }

    private static Process Démarrer(string programme, string arguments, string attendu)
    {
        ProcessStartInfo psi = new ProcessStartInfo(programme, arguments);
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        ManualResetEvent prêt = new ManualResetEvent(false);
        Process p = Process.Start(psi);
        p.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains(attendu)) prêt.Set(); };
        p.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { p.Kill(); } catch { } };
        Assert.True(prêt.WaitOne(20000), programme + " ne démarre pas");
        return p;
    }
}
