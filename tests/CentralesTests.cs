using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Communication;
using Xunit;

[Collection("Service")]
public class CentralesTests
{
    private readonly DataAccess.DataAccess bdd;

    public CentralesTests()
    {
        ServiceEnCours.Démarrer();
        bdd = ServiceEnCours.Bdd;
    }

    [Fact]
    public void ChaqueTypeEstIdentifiéEtMisÀLHeure()
    {
        for (int i = 0; i < ServiceEnCours.Types.Length; i++)
        {
            int n = ServiceEnCours.Numéro(i);
            ServiceTests.Attendre(() => bdd.ExecuteScalar("SELECT NuméroSérie FROM Centrale WHERE Centrale = " + n).ToString() == (1001 + i).ToString(), 10);
            Assert.Contains(ServiceEnCours.Lignes(), l => l.Contains("panel " + (i + 1) + " op 20 clock"));
            Assert.Equal((int)StatutCentrale.Nominal, (int)bdd.ExecuteScalar("SELECT EtatCentrale FROM Centrale WHERE Centrale = " + n));
        }
    }

    [Fact]
    public void LesEvènementsNeSontCollectésQueDerrièreLeDongle()
    {
        Réseau.ValeurDongle = 0;
        Thread.Sleep(2000);  // a polling pass begun with the dongle present ends first
        int avant = ServiceEnCours.Lignes().Length;
        ServiceEnCours.Saisir("1 1 2 305419896");
        Thread.Sleep(3000);
        // Locked: besides identifying a panel and setting its clock, only the dongle cell is read;
        // nothing reaches the database.
        Assert.All(ServiceEnCours.Lignes().Skip(avant).Where(l => l.Contains(" op ")), l => Assert.Matches("op 00 read @0000(23|14) n=1|op 00 read @000000 n=16|op 20 clock", l));
        Assert.Equal(0, (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM Evènement WHERE Badge = 305419896"));

        Réseau.ValeurDongle = 1;
        ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM Evènement WHERE Badge = 305419896 AND Centrale = 91 AND TypeEvènement = 1") == 1, 20);
    }

    [Fact]
    public void LesEvènementsDeChaqueFamilleSontDécodésEtEnregistrés()
    {
        Réseau.ValeurDongle = 1;
        // Panel codes of "access accepted" (database nature 1) for each type, in ServiceEnCours.Types order.
        int[] natures = { 2, 1, 2, 2, 1, 2, 1 };
        // A BioVein panel (49) reports the biometric index of the badge.
        bdd.ExecuteNonQuery("DELETE FROM Badge WHERE Badge = 8004");
        bdd.ExecuteNonQuery("INSERT INTO Badge (Badge, IndexBadgeBio) VALUES (8004, 7004)");
        for (int i = 0; i < natures.Length; i++)
            ServiceEnCours.Saisir((i + 1) + " 1 " + natures[i] + " " + (7000 + i));
        for (int i = 0; i < natures.Length; i++)
        {
            string où = " FROM Evènement WHERE TypeEvènement = 1 AND Badge = " + (ServiceEnCours.Types[i] == 49 ? 8004 : 7000 + i) + " AND Centrale = " + ServiceEnCours.Numéro(i);
            ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT COUNT(*)" + où) == 1, 20);
        }
    }

    /// <summary>Hex of n records of the given length from badge 0x100: time 12:00:00 14/12/26, reader 1, nature 2, badge (little-endian).</summary>
    private static string Enregistrements(int premier, int n, int longueur)
    {
        string s = "";
        for (int k = premier; k < premier + n; k++)
            s += ("1200001412260102" + (0x100 + k).ToString("X4").Substring(2) + (0x100 + k).ToString("X4").Substring(0, 2)).PadRight(2 * longueur, '0');
        return s;
    }

    [Theory]
    [InlineData(1, 0x1A5FC0, 18)]   // C1P2FX (22)
    [InlineData(5, 0x244C0, 14)]    // BioVein (49)
    public void LesEvènementsDeLaFinDuTamponSontLusAvantLeRetourAuDébut(int panneau, int début, int longueur)
    {
        Réseau.ValeurDongle = 1;
        Centrale centrale = ServiceEnCours.Centrales().First(c => c.NuméroCentrale == ServiceEnCours.Numéro(panneau - 1));
        List<long> badges = new List<long>();
        centrale.onEvènementsReceiving += (c, e) => { lock (badges) badges.Add(e.NuméroBadge); };
        // Write index (2 B) and wrap counter at @20. A base one ring ahead takes the new wrap
        // counter without reading: all is read up to record 9995 of 10000, wrap FF.
        centrale.NombreEvènementsBase = 19995;
        ServiceEnCours.Saisir("mem " + panneau + " 20 270BFF");
        ServiceTests.Attendre(() => centrale.NombreEvènementsBase == 9995, 10);
        // Then 5 records up to the end and 3 from the start; the wrap counter turns to 00.
        ServiceEnCours.Saisir("flash " + panneau + " " + (début + 9995 * longueur).ToString("X") + " " + Enregistrements(0, 5, longueur));
        ServiceEnCours.Saisir("flash " + panneau + " " + début.ToString("X") + " " + Enregistrements(5, 3, longueur));
        ServiceEnCours.Saisir("mem " + panneau + " 20 000300");
        ServiceTests.Attendre(() => { lock (badges) return badges.Count >= 8; }, 20);
        Thread.Sleep(1000);
        lock (badges) Assert.Equal(Enumerable.Range(0x100, 8).Select(b => (long)b), badges);
    }

    [Fact]
    public void LeJournalDeBordDeLaFinDuTamponEstLuAvantLeRetourAuDébut()
    {
        Réseau.ValeurDongle = 1;
        Centrale centrale = ServiceEnCours.Centrales().First(c => c.NuméroCentrale == 91);
        List<string> dates = new List<string>();
        centrale.onEvènementsJBReceiving += (c, e) => { lock (dates) dates.Add(e.DateEvt); };
        // Logbook of 3000 records of 12 bytes from 0x1D1EE0, index and wrap counter at @24: read
        // up to record 2995, wrap FF, as for the events; then records of type 2 (no template) at
        // 12:01..12:08, 5 up to the end and 3 from the start.
        centrale.NombreEvènementsJBBase = 5995;
        ServiceEnCours.Saisir("mem 1 24 0BB3FF");
        ServiceTests.Attendre(() => centrale.NombreEvènementsJBBase == 2995, 10);
        string journal = "";
        for (int k = 1; k <= 8; k++) journal += "120" + k + "1412260200000000" + "0000";
        ServiceEnCours.Saisir("flash 1 " + (0x1D1EE0 + 2995 * 12).ToString("X") + " " + journal.Substring(0, 120));
        ServiceEnCours.Saisir("flash 1 1D1EE0 " + journal.Substring(120));
        ServiceEnCours.Saisir("mem 1 24 000300");
        ServiceTests.Attendre(() => { lock (dates) return dates.Count >= 8; }, 20);
        Thread.Sleep(1000);
        lock (dates) Assert.Equal(Enumerable.Range(1, 8).Select(k => "#2026-12-14 12:0" + k + "#"), dates);
    }

    [Fact]
    public void UnPassageMetAJourAntiPassbackDernierLecteurPassagesEtOccupation()
    {
        Réseau.ValeurDongle = 1;
        foreach (string sql in new[] {
            "DELETE FROM Lecteur WHERE Lecteur IN (901, 902)", "DELETE FROM Badge WHERE Badge = 5000",
            "DELETE FROM [Zone] WHERE [Zone] = 9", "DELETE FROM ZoneLecteur WHERE [Zone] = 9",
            "INSERT INTO Lecteur (Lecteur, Centrale, [Position], ModeAPB, AutoriseComptage) VALUES (901, 91, 1, 1, -1)",
            "INSERT INTO Lecteur (Lecteur, Centrale, [Position], ModeAPB, AutoriseComptage) VALUES (902, 91, 2, 2, -1)",
            "INSERT INTO [Zone] ([Zone], Occupation) VALUES (9, 0)",
            "INSERT INTO ZoneLecteur ([Zone], Lecteur) VALUES (9, 901)", "INSERT INTO ZoneLecteur ([Zone], Lecteur) VALUES (9, 902)",
            "INSERT INTO Badge (Badge, StatutAPB, TypeSérie, PassagesRestant) VALUES (5000, 0, 2, 3)" })
            bdd.ExecuteNonQuery(sql);

        // Entry on reader 1 of panel 1 (type 22), then exit on its reader 2.
        ServiceEnCours.Saisir("1 1 0 5000");
        // The zone occupation is the last rule applied to an event.
        ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT Occupation FROM [Zone] WHERE [Zone] = 9") == 1, 20);
        Assert.Equal(901, (int)bdd.ExecuteScalar("SELECT DernierLecteur FROM Badge WHERE Badge = 5000"));
        Assert.Equal(1, (int)bdd.ExecuteScalar("SELECT StatutAPB FROM Badge WHERE Badge = 5000"));
        Assert.Equal(2, (int)bdd.ExecuteScalar("SELECT PassagesRestant FROM Badge WHERE Badge = 5000"));
        Assert.IsType<System.DateTime>(bdd.ExecuteScalar("SELECT DateDernierPassage FROM Badge WHERE Badge = 5000"));

        ServiceEnCours.Saisir("1 2 0 5000");
        ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT Occupation FROM [Zone] WHERE [Zone] = 9") == 0, 20);
        Assert.Equal(902, (int)bdd.ExecuteScalar("SELECT DernierLecteur FROM Badge WHERE Badge = 5000"));
        Assert.Equal(2, (int)bdd.ExecuteScalar("SELECT StatutAPB FROM Badge WHERE Badge = 5000"));
    }

    [Fact]
    public void UnPassageSurUneC4PlusFXAvantLaVersion64NeDécomptePasLesPassages()
    {
        Réseau.ValeurDongle = 1;
        System.Diagnostics.Process panneau = Serveurs.Lancer(System.IO.Path.Combine(Serveurs.Racine, "stubs/Centrale/bin/Debug/net10.0/Centrale.dll"),
            "--tcp " + (ServiceEnCours.PortCentrales + 1) + " --panel 1:18:50", ServiceEnCours.PortCentrales + 1);
        foreach (string sql in new[] {
            "DELETE FROM Badge WHERE Badge = 5001", "DELETE FROM [Zone] WHERE [Zone] = 10",
            "INSERT INTO Réseau (Réseau, Libellé, Type, Argument, Poste) VALUES (82, 'C4PlusFX', 2, '127.0.0.1-" + (ServiceEnCours.PortCentrales + 1) + "', 1)",
            "INSERT INTO Centrale (Centrale, Réseau, Adresse, TypeCentrale) VALUES (83, 82, 1, 18)",
            "INSERT INTO Lecteur (Lecteur, Centrale, [Position], ModeAPB, AutoriseComptage) VALUES (904, 83, 1, 1, -1)",
            "INSERT INTO [Zone] ([Zone], Occupation) VALUES (10, 0)", "INSERT INTO ZoneLecteur ([Zone], Lecteur) VALUES (10, 904)",
            "INSERT INTO Badge (Badge, StatutAPB, TypeSérie, PassagesRestant) VALUES (5001, 0, 2, 3)" })
            bdd.ExecuteNonQuery(sql);
        try
        {
            ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT Version FROM Centrale WHERE Centrale = 83") == 50, 20);
            panneau.StandardInput.WriteLine("1 1 0 5001");
            panneau.StandardInput.Flush();
            // The zone occupation is the last rule applied to the event; passes are counted on a
            // type 18 panel only from version 64.
            ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT Occupation FROM [Zone] WHERE [Zone] = 10") == 1, 20);
            Assert.Equal(3, (int)bdd.ExecuteScalar("SELECT PassagesRestant FROM Badge WHERE Badge = 5001"));
        }
        finally
        {
            foreach (string sql in new[] { "DELETE FROM Centrale WHERE Centrale = 83", "DELETE FROM Réseau WHERE Réseau = 82",
                "DELETE FROM Lecteur WHERE Lecteur = 904", "DELETE FROM ZoneLecteur WHERE [Zone] = 10" })
                bdd.ExecuteNonQuery(sql);
            panneau.Kill();
        }
    }

    [Theory]
    [InlineData(1, "", "panel 1 op 80")]          // initialise the panel
    [InlineData(3, "0102", "panel 1 op 10")]      // enrolment
    [InlineData(5, "1", "panel 1 op 40")]         // open a door
    [InlineData(6, "5000", "panel 1 op E0")]      // anti-passback reset of a badge
    [InlineData(6, "3000000000", "panel 1 op E0")] // of a badge above the int range (a BioVein panel present)
    [InlineData(7, "3", "panel 1 op E0")]         // of a group
    [InlineData(8, "", "panel 1 op E0")]          // of the panel
    [InlineData(10, "", "panel 1 op 08")]         // card test
    [InlineData(11, "4321", "panel 1 op 01 .*@000008")] // new password
    [InlineData(17, "", "panel 1 op 00 .*@000030")] // counters read again
    [InlineData(18, "", "panel 1 op 20")]         // clock
    [InlineData(20, "1,2", "panel 1 op 1B")]      // learn a reader's type
    public void UneCommandeDeLaBaseAtteintLaCentrale(int codeOp, string commande, string attendu)
    {
        Réseau.ValeurDongle = 1;
        int avant = ServiceEnCours.Lignes().Length;
        bdd.ExecuteNonQuery("INSERT INTO CommandeCom (CodeOp, Centrale, Commande) VALUES (" + codeOp + ", 91, '" + commande + "')");
        ServiceTests.Attendre(() => ServiceEnCours.Lignes().Skip(avant).Any(l => System.Text.RegularExpressions.Regex.IsMatch(l, attendu)), 20);
        ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM CommandeCom") == 0, 10);
    }

    [Fact]
    public void UneProgrammationDeLecteurPrendLeTypeDuLecteurDeSaCentrale()
    {
        // Reader 2 of panel 7 (Centrale 97, the last panel the service holds) is ready to use with
        // commands (type 102), reader 2 of panel 1 is not; a CBM Prox 3000 command waits. The
        // programming of reader 2 of panel 1, asked twice, is done each time.
        Réseau.ValeurDongle = 1;
        ServiceTests.Attendre(() => ServiceEnCours.Centrales().Last().NuméroCentrale == 97, 10);
        bdd.ExecuteNonQuery("DELETE FROM Badge WHERE Badge = 6100");
        bdd.ExecuteNonQuery("INSERT INTO Badge (Badge) VALUES (6100)");
        bdd.ExecuteNonQuery("INSERT INTO TypeLecteurCentrale (TypeLecteurCentrale, Centrale, [Position], TypeLecteur) VALUES (916, 97, 2, 102)");
        bdd.ExecuteNonQuery("INSERT INTO CommandeCentrale (typeCommande, Badge, NombreBadge, Centrale) VALUES (4, 6100, 1, 0)");
        try
        {
            for (int i = 0; i < 2; i++)
            {
                bdd.ExecuteNonQuery("INSERT INTO CommandeCom (CodeOp, Centrale, Commande) VALUES (4, 91, '2')");
                ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM CommandeCom") == 0, 10);
            }
            // The C1 panels take the waiting command through their own lists.
            ServiceTests.Attendre(() => ServiceEnCours.Centrales().All(c => c.Commandes == null || c.Commandes.Tables[0].Rows.Count == 0)
                && (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM Centrale WHERE EtatCentrale = " + (int)StatutCentrale.MAJ) == 0, 30);
        }
        finally
        {
            bdd.ExecuteNonQuery("DELETE FROM TypeLecteurCentrale WHERE TypeLecteurCentrale = 916");
            bdd.ExecuteNonQuery("DELETE FROM CommandeCentrale WHERE Badge = 6100");
            bdd.ExecuteNonQuery("DELETE FROM CommandeCom WHERE CodeOp = 4");
        }
    }

    [Fact]
    public void UnUpgradeDeLecteurPrendLeTypeÀLaPositionDuLecteur()
    {
        // Locked and not forced: the panel object keeps the request without starting the loader
        // (its file would be read from a Jet database, which Mono cannot open).
        Réseau.ValeurDongle = 0;
        Centrale centrale = ServiceEnCours.Centrales().First(c => c.NuméroCentrale == 91);
        bdd.ExecuteNonQuery("INSERT INTO Lecteur (Lecteur, Centrale, [Position], NuméroSérieBioFX, FichierFlash) VALUES (915, 91, 1, 12, 'lecteur.hex')");
        bdd.ExecuteNonQuery("INSERT INTO TypeLecteurCentrale (TypeLecteurCentrale, Centrale, [Position], TypeLecteur) VALUES (915, 91, 1, " + (int)TypeLecteur.CR_02 + ")");
        try
        {
            bdd.ExecuteNonQuery("INSERT INTO CommandeCom (CodeOp, Centrale, Commande) VALUES (13, 91, '915')");
            ServiceTests.Attendre(() => centrale.DemandeUpgrade && centrale.LecteurProgrammation == 915, 20);
            Assert.Equal(12 + 1048576, centrale.LecteurTrait);
        }
        finally
        {
            centrale.DemandeUpgrade = false;
            bdd.ExecuteNonQuery("DELETE FROM Lecteur WHERE Lecteur = 915");
            bdd.ExecuteNonQuery("DELETE FROM TypeLecteurCentrale WHERE TypeLecteurCentrale = 915");
        }
    }

    [Fact]
    public void UneCommandeBadgeEstEnvoyéeAuxCentralesC1()
    {
        Réseau.ValeurDongle = 1;
        int avant = ServiceEnCours.Lignes().Length;
        bdd.ExecuteNonQuery("INSERT INTO CommandeCentrale (typeCommande, Badge, NombreBadge, Centrale) VALUES (2, 6000, 1, 0)");
        // Delete badge 6000 (0x1770), one badge: op 0B at the command address 96816 (0x17A30).
        ServiceTests.Attendre(() => ServiceEnCours.Lignes().Skip(avant).Any(l => l.Contains("panel 1 op 0B") && l.Contains("02 00 00 17 70 00 01")), 30);
    }

    [Fact]
    public void UneCommandeQueLaCentraleDemandeDeRefaireEstRenvoyée()
    {
        Réseau.ValeurDongle = 1;
        int avant = ServiceEnCours.Lignes().Length;
        // Status register @27 at 2: the last command is to be sent again (the code clears it).
        ServiceEnCours.Saisir("mem 1 27 02");
        bdd.ExecuteNonQuery("INSERT INTO CommandeCentrale (typeCommande, Badge, NombreBadge, Centrale) VALUES (5, 6001, 1, 0)");
        // Type 5, badge 6001 (0x1771): op 0B at the command address, twice.
        ServiceTests.Attendre(() => ServiceEnCours.Lignes().Skip(avant).Count(l => l.Contains("panel 1 op 0B") && l.Contains("05 00 00 17 71")) >= 2, 30);
    }

    [Fact]
    public void LaPerteEtLeRetourDUneCentraleSontJournalisés()
    {
        string standIn = System.IO.Path.Combine(Serveurs.Racine, "stubs/Centrale/bin/Debug/net10.0/Centrale.dll");
        bdd.ExecuteNonQuery("DELETE FROM Evènement WHERE Centrale = 81");
        System.Diagnostics.Process panneau = Serveurs.Lancer(standIn, "--tcp " + (ServiceEnCours.PortCentrales + 1) + " --panel 1:22", ServiceEnCours.PortCentrales + 1);
        bdd.ExecuteNonQuery("INSERT INTO Réseau (Réseau, Libellé, Type, Argument, Poste) VALUES (80, 'Seconde', 2, '127.0.0.1-" + (ServiceEnCours.PortCentrales + 1) + "', 1)");
        bdd.ExecuteNonQuery("INSERT INTO Centrale (Centrale, Réseau, Adresse, TypeCentrale) VALUES (81, 80, 1, 22)");
        try
        {
            ServiceTests.Attendre(() => ServiceEnCours.Centrales().Any(c => c.NuméroCentrale == 81 && c.StatutCentrale == StatutCentrale.Nominal), 20);
            panneau.Kill();
            ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM Evènement WHERE Centrale = 81 AND TypeEvènement = " + (int)TypeEvènement.Deconnexion) == 1, 20);
            Assert.NotEqual((int)StatutCentrale.Nominal, (int)bdd.ExecuteScalar("SELECT EtatCentrale FROM Centrale WHERE Centrale = 81"));
            panneau = Serveurs.Lancer(standIn, "--tcp " + (ServiceEnCours.PortCentrales + 1) + " --panel 1:22", ServiceEnCours.PortCentrales + 1);
            ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM Evènement WHERE Centrale = 81 AND TypeEvènement = " + (int)TypeEvènement.Connexion) == 1, 30);
            Assert.Equal((int)StatutCentrale.Nominal, (int)bdd.ExecuteScalar("SELECT EtatCentrale FROM Centrale WHERE Centrale = 81"));
        }
        finally
        {
            bdd.ExecuteNonQuery("DELETE FROM Centrale WHERE Centrale = 81");
            bdd.ExecuteNonQuery("DELETE FROM Réseau WHERE Réseau = 80");
            panneau.Kill();
        }
    }

    [Fact]
    public void UneCentraleHorsConnexionEstClientWebSansÉvènementDeConnexion()
    {
        bdd.ExecuteNonQuery("INSERT INTO Centrale (Centrale, Réseau, Adresse, TypeCentrale, activeConnexion) VALUES (98, 90, 8, 22, -1)");
        try
        {
            ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT EtatCentrale FROM Centrale WHERE Centrale = 98") == (int)StatutCentrale.ClientWeb, 20);
            Thread.Sleep(2000);
            Assert.Equal(0, (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM Evènement WHERE Centrale = 98"));
        }
        finally { bdd.ExecuteNonQuery("DELETE FROM Centrale WHERE Centrale = 98"); }
    }

    [Fact]
    public void UneDemandeDImageEstConstruiteEtPousséeÀLaCentrale()
    {
        Réseau.ValeurDongle = 1;
        // The images asked at the service's start go first.
        Centrale centrale = ServiceEnCours.Centrales().First(c => c.NuméroCentrale == 91);
        ServiceTests.Attendre(() => !(bool)Outils.Champ(centrale, "demandeCréationImage") && !centrale.EstCréationImangeEnCours && !(bool)bdd.ExecuteScalar("SELECT DemandeCréationImage FROM Centrale WHERE Centrale = 91"), 30);
        bdd.ExecuteNonQuery("DELETE FROM Groupe WHERE Groupe = 77");
        bdd.ExecuteNonQuery("INSERT INTO Groupe (Groupe, Libellé) VALUES (77, 'Nocturne')");
        // The panel object writes its image files once the panel has taken the blocks that
        // changed. Group labels stand in the SPI image of a C1P2FX, written to the panel by op 05.
        string fichier = @"travail\Centrale_91_SPI.imgedn";
        System.IO.File.Delete(fichier);
        int avant = ServiceEnCours.Lignes().Length;
        bdd.ExecuteNonQuery("UPDATE Centrale SET DemandeCréationImage = 1 WHERE Centrale = 91");
        ServiceTests.Attendre(() => System.IO.File.Exists(fichier) && System.Text.Encoding.Default.GetString(System.IO.File.ReadAllBytes(fichier)).Contains("Nocturne"), 30);
        Assert.Contains(ServiceEnCours.Lignes().Skip(avant), l => l.Contains("panel 1 op 05 write flash"));
        Assert.False((bool)bdd.ExecuteScalar("SELECT DemandeCréationImage FROM Centrale WHERE Centrale = 91"));
    }
}
