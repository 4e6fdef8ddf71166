using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Communication;
using Xunit;

/// <summary>
/// The automatisms of the running service: on-line automatisms started by an event (AutoOnlin),
/// by the timer (AutoOnlineHoraire) or by CodeOp 19, the panel's own automatisms reported by its
/// events (CalculAutoCentrale), and each kind of action they run. Panel 6 of the service (type 58,
/// Centrale 96) carries reader 903 at position 1.
/// </summary>
[Collection("Service")]
public class AutomatismesTests : IDisposable
{
    private readonly DataAccess.DataAccess bdd;

    public AutomatismesTests()
    {
        ServiceEnCours.Démarrer();
        Réseau.ValeurDongle = 1;
        bdd = ServiceEnCours.Bdd;
        foreach (string sql in new[] {
            "DELETE FROM AutomatismeOnLine", "DELETE FROM Automatisme", "DELETE FROM AutoCommande", "DELETE FROM CommandeCentrale",
            "DELETE FROM Evènement WHERE TypeEvènement IN (42, 43) OR Centrale = 96", "UPDATE Centrale SET DemandeCréationImage = 0",
            "DELETE FROM Lecteur WHERE Lecteur = 903", "DELETE FROM ProfilLecteur WHERE Lecteur = 903", "DELETE FROM Groupe WHERE Groupe IN (7, 8)",
            "DELETE FROM Badge WHERE Badge IN (5100, 5101, 5200)", "DELETE FROM ProfilBadge WHERE Badge = 5100", "DELETE FROM [Zone] WHERE [Zone] = 19",
            "DELETE FROM ZoneLecteur WHERE [Zone] = 19", "DELETE FROM CompteurGlobal WHERE CompteurGlobal = 3", "DELETE FROM Compteur WHERE Compteur = 4",
            "DELETE FROM PlageAutom WHERE PlageAutom = 9", "DELETE FROM Export WHERE Export = 25", "DELETE FROM EltExport WHERE Export = 25",
            "INSERT INTO Lecteur (Lecteur, Centrale, [Position], ModeAPB, TestPlage) VALUES (903, 96, 1, 1, -1)",
            "INSERT INTO ProfilLecteur (ProfilLecteur, Lecteur) VALUES (903, 903)",
            "INSERT INTO Groupe (Groupe, Interdit) VALUES (7, 0)", "INSERT INTO Groupe (Groupe) VALUES (8)",
            "INSERT INTO Badge (Badge, Groupe, Série, CompteurPassage) VALUES (5100, 8, 51, 3)",
            "INSERT INTO Badge (Badge, Groupe, Série, StatutAPB, DernierLecteur, DateDernierPassage) VALUES (5101, 8, 51, 1, 903, #2020/01/15 10:00:00#)",
            "INSERT INTO Badge (Badge, Groupe, Série) VALUES (5200, 5, 52)",
            "INSERT INTO ProfilBadge (ProfilBadge, Badge, IndexProfil, Selecteur) VALUES (5101, 5100, 1, 5)",
            "INSERT INTO ProfilBadge (ProfilBadge, Badge, IndexProfil, Selecteur) VALUES (5102, 5100, 2, 0)",
            "INSERT INTO [Zone] ([Zone], Occupation) VALUES (19, 1)", "INSERT INTO ZoneLecteur ([Zone], Lecteur) VALUES (19, 903)",
            "INSERT INTO CompteurGlobal (CompteurGlobal, Valeur) VALUES (3, 4)", "INSERT INTO Compteur (Compteur, Centrale, [Position], Valeurs) VALUES (4, 96, 2, 6)",
            "INSERT INTO Export (Export, Adresse, typeFichier, Libellé) VALUES (25, 'exports', 2, 'auto25')",
            "INSERT INTO EltExport (Export, Type, Ressource, Argument) VALUES (25, 1, 1, '19')", "INSERT INTO EltExport (Export, Type, Ressource, Argument) VALUES (25, 1, 2, '8')" })
            bdd.ExecuteNonQuery(sql);
        // Time slot 9 active in this 5-minute step only (one character a step, from 00:00), every day.
        if (DateTime.Now.Minute % 5 == 4 && DateTime.Now.Second >= 57) Thread.Sleep(4000);
        int pas = DateTime.Now.Hour * 12 + DateTime.Now.Minute / 5;
        bdd.ExecuteNonQuery("INSERT INTO PlageAutom (PlageAutom, Lundi, Mardi, Mercredi, Jeudi, Vendredi, Samedi, Dimanche, Feriés) VALUES (9"
            + string.Concat(Enumerable.Repeat(", '" + new string('0', pas) + "1" + new string('0', 287 - pas) + "'", 8)) + ")");
        // The panel's first automatism (Automatisme 70; the images number them from 1), and an
        // on-line automatism 51 that another one calls.
        bdd.ExecuteNonQuery("INSERT INTO Automatisme (Automatisme, Centrale, IndexCentrale, EtatAuto, ChaineAction) VALUES (70, 96, 1, 0, " + Texte(
            "0B 0007 0001  0C 0001 0002  0D 0000 0000  0E 0002 0387  0E 0001 0000  13 0008 000A 21 0B 0007 0000  0C 0001 0000") + ")");
        AutomatismeEnLigne(51, "", "07 0000 000003 000001", "");
    }

    public void Dispose() { bdd.ExecuteNonQuery("DELETE FROM AutomatismeOnLine"); }

    /// <summary>The bytes written in hexadecimal, as text in the default code page, as the chains are stored.</summary>
    private static string Chaîne(string hex)
    {
        hex = hex.Replace(" ", "");
        byte[] octets = new byte[hex.Length / 2];
        for (int i = 0; i < octets.Length; i++) octets[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
        return Encoding.Default.GetString(octets);
    }

    private static string Texte(string hex) { return "N'" + Chaîne(hex).Replace("'", "''") + "'"; }

    private void AutomatismeEnLigne(int n, string condition, string action, string contraire)
    {
        bdd.ExecuteNonQuery("INSERT INTO AutomatismeOnLine (AutomatismeOnLine, ChaineCondition, ChaineAction, ChaineActionContraire) VALUES ("
            + n + ", " + Texte(condition) + ", " + Texte(action) + ", " + Texte(contraire) + ")");
    }

    private int Nombre(string où) { return (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM " + où); }

    /// <summary>"panel ..." a line the panel stand-in printed after line <c>avant</c>; "fichier ..." a file; otherwise "SELECT ...|value".</summary>
    private void Vérifier(int avant, string attendu)
    {
        string[] p = attendu.Split('|');
        Func<bool> vrai = attendu.StartsWith("panel ") ? () => ServiceEnCours.Lignes().Skip(avant).Any(l => Regex.IsMatch(l, attendu))
            : attendu.StartsWith("fichier ") ? () => Directory.GetFiles(".", attendu.Substring(8)).Length == 1
            : (Func<bool>)(() => bdd.ExecuteScalar(p[0]).ToString() == p[1]);
        for (int i = 0; i < 200 && !vrai(); i++) Thread.Sleep(100);
        Assert.True(vrai(), attendu);
    }

    [Theory]
    [InlineData("01 0060 000002 000007", "panel 6 op B0 output 02 02 05")]     // output 2 of Centrale 96 on, tempo 5
    [InlineData("02 0000 000387 000002", "SELECT Télécommande FROM Lecteur WHERE Lecteur = 903|2", "SELECT ModeAPB FROM ProfilLecteur WHERE Lecteur = 903|2",
        "panel 1 op 01 write @000004")]                                          // reader remote mode, every image made again
    [InlineData("02 0000 000387 000004", "panel 6 op 40 pulse open 01")]       // open the door of reader 903
    [InlineData("02 0000 000387 000006  02 0000 000387 000007", "SELECT TestGroupe FROM Lecteur WHERE Lecteur = 903|True",
        "SELECT TestPlage FROM Lecteur WHERE Lecteur = 903|False")]            // group test off, time-slot test on
    [InlineData("03 0000 000007 000000", "SELECT Interdit FROM Groupe WHERE Groupe = 7|True")]
    [InlineData("04 0000 0013EC 000000  04 0000 0013EC 000004", "SELECT Statut FROM Badge WHERE Badge = 5100|1",
        "SELECT Selecteur FROM ProfilBadge WHERE ProfilBadge = 5101|0", "SELECT Selecteur FROM ProfilBadge WHERE ProfilBadge = 5102|5",
        "SELECT COUNT(*) FROM AutoCommande WHERE IndexAuto = 5100 AND typeCommande = 1|1")]
    [InlineData("05 0000 000013 000008", "SELECT StatutAPB FROM Badge WHERE Badge = 5101|0", "SELECT Occupation FROM [Zone] WHERE [Zone] = 19|0",
        "SELECT COUNT(*) FROM AutoCommande WHERE IndexAuto = 5101 AND typeCommande = 1|1", "panel 6 op E0 APB reset 02 00 00 13 ED")] // zone 19, group 8
    [InlineData("06 0000 0013EC 000000", "SELECT COUNT(*) FROM AutoCommande WHERE IndexAuto = 5100 AND typeCommande = 2|1")]
    [InlineData("07 0000 000003 000001", "SELECT Valeur FROM CompteurGlobal WHERE CompteurGlobal = 3|5")]
    [InlineData("08 0000 000004 000002", "SELECT Valeurs FROM Compteur WHERE Compteur = 4|5", "panel 6 op 01 write @000034 n=4 <- 00 00 00 05")] // counter 4, second of Centrale 96
    [InlineData("09 0000 000000 000000  0A 0000 00000C 000000", "SELECT COUNT(*) FROM AutoCommande WHERE IndexAuto = 0 AND typeCommande = 7|1",
        "SELECT COUNT(*) FROM AutoCommande WHERE IndexAuto = 12 AND typeCommande = 8|1")]
    [InlineData("0B 0000 000013 000000  0C 0000 000013 000000  0D 0000 000013 000000", "SELECT COUNT(*) FROM AutoCommande WHERE IndexAuto = 19|3")] // send, open, close zone
    [InlineData("0E 0060 000002 000001", "SELECT COUNT(*) FROM AutoCommande WHERE IndexAuto = 2 AND Centrale = 96 AND typeCommande = 6 AND NumAuto = 50 AND Etat = 1|1")]
    [InlineData("0F 0000 000033 000000", "SELECT Valeur FROM CompteurGlobal WHERE CompteurGlobal = 3|5",
        "SELECT COUNT(*) FROM Evènement WHERE TypeEvènement = 42 AND Badge = 50|2")] // automatism 51 run from 50
    [InlineData("10 0000 000046 000001", "SELECT DésactiveAuto FROM Automatisme WHERE Automatisme = 70|1")]
    [InlineData("19 0000 000019 000000", "fichier exports\\auto25_*.xml")]   // export 25
    public void UneActionDUnAutomatismeAppeléParLaBaseEstExécutée(string action, params string[] attendus)
    {
        foreach (string f in Directory.GetFiles(".", "exports\\auto25_*")) File.Delete(f);
        AutomatismeEnLigne(50, "", action, "");
        int avant = ServiceEnCours.Lignes().Length;
        bdd.ExecuteNonQuery("INSERT INTO CommandeCom (CodeOp, Centrale, Commande) VALUES (19, 0, '50')");
        foreach (string attendu in attendus) Vérifier(avant, attendu);
        // The command is reset last, after the call is logged as automatism 50 started.
        Vérifier(avant, "SELECT COUNT(*) FROM CommandeCom WHERE CodeOp = 19|0");
        Assert.True(Nombre("Evènement WHERE TypeEvènement = 42 AND Badge = 50 AND Centrale = 0") >= 1);
    }

    [Fact]
    public void UnPassageQuiRemplitLaConditionLanceLAutomatismeEtLeTimerSonContraire()
    {
        // A passage (nature 0) at reader 903 AND a badge of group 5: the badge leaves the site
        // (the last of its series is deleted and the panels are told); when the event is over, the
        // contrary chain resets global counter 3.
        AutomatismeEnLigne(60, "01 0387 00000000 00000000 3E C1 0000 00000000 00000005", "04 0000 000000 000005", "07 0000 000003 000000");
        int avant = ServiceEnCours.Lignes().Length;
        ServiceEnCours.Saisir("6 1 0 5100");
        ServiceEnCours.Saisir("6 1 0 5200");
        Vérifier(avant, "panel 6 op 0B command 02 00 00 14 50 00 01");
        Assert.Equal(0, Nombre("Badge WHERE Badge = 5200"));
        Assert.Equal(1, Nombre("Evènement WHERE TypeEvènement = 42 AND Badge = 60"));
        Vérifier(avant, "SELECT Valeur FROM CompteurGlobal WHERE CompteurGlobal = 3|0");
        Vérifier(avant, "SELECT COUNT(*) FROM Evènement WHERE TypeEvènement = 43 AND Badge = 60|1");
        Assert.Equal(false, bdd.ExecuteScalar("SELECT Execution FROM AutomatismeOnLine WHERE AutomatismeOnLine = 60"));
        // Badge 5100 (group 8) passed first and started nothing.
        Assert.Equal(1, Nombre("Evènement WHERE TypeEvènement = 42"));
    }

    [Fact]
    public void UnAutomatismeHoraireNeSExécuteQuAuChangementDeSaCondition()
    {
        // Global counter 3 at least 5: output 3 of Centrale 96 on; below 5: off.
        AutomatismeEnLigne(80, "09 0003 00000001 00000005", "01 0060 000003 000001", "01 0060 000003 000000");
        Thread.Sleep(2000);
        Assert.Equal(0, Nombre("Evènement WHERE Badge = 80 AND TypeEvènement IN (42, 43)"));
        int avant = ServiceEnCours.Lignes().Length;
        bdd.ExecuteNonQuery("UPDATE CompteurGlobal SET Valeur = 5 WHERE CompteurGlobal = 3");
        Vérifier(avant, "panel 6 op B0 output 03 01 00");
        Vérifier(avant, "SELECT Execution FROM AutomatismeOnLine WHERE AutomatismeOnLine = 80|True");
        Thread.Sleep(2000);
        Assert.Equal(1, Nombre("Evènement WHERE Badge = 80 AND TypeEvènement = 42"));
        bdd.ExecuteNonQuery("UPDATE CompteurGlobal SET Valeur = 4 WHERE CompteurGlobal = 3");
        Vérifier(avant, "panel 6 op B0 output 03 00 00");
        Vérifier(avant, "SELECT COUNT(*) FROM Evènement WHERE Badge = 80 AND TypeEvènement = 43|1");
        Assert.Equal(false, bdd.ExecuteScalar("SELECT Execution FROM AutomatismeOnLine WHERE AutomatismeOnLine = 80"));
    }

    [Fact]
    public void LeDébutEtLaFinDUnAutomatismeDeLaCentraleExécutentSesActionsEtSesContraires()
    {
        int avant = ServiceEnCours.Lignes().Length;
        // Panel codes 0x46 and 0x47: automatism 1 of the panel starts (nature 24), then ends (25).
        ServiceEnCours.Saisir("6 1 0x46 1");
        Vérifier(avant, "SELECT COUNT(*) FROM Evènement WHERE Centrale = 96 AND TypeEvènement = 24 AND Badge = 70|1");
        Vérifier(avant, "SELECT PassagesRestant FROM Badge WHERE Badge = 5100|10");     // the last action
        Assert.Equal(1, bdd.ExecuteScalar("SELECT EtatAuto FROM Automatisme WHERE Automatisme = 70"));
        Assert.Equal(false, bdd.ExecuteScalar("SELECT Interdit FROM Groupe WHERE Groupe = 7"));
        Assert.Equal(2, bdd.ExecuteScalar("SELECT Télécommande FROM Lecteur WHERE Lecteur = 903"));
        Assert.Equal(1, Nombre("AutoCommande WHERE IndexAuto = 903 AND typeCommande = 2"));
        Assert.Equal(0, Nombre("Badge WHERE StatutAPB <> 0"));
        Assert.Equal(10, bdd.ExecuteScalar("SELECT CompteurPassage FROM Badge WHERE Badge = 5100"));
        Vérifier(avant, "panel 6 op 00 read @000030");                                   // counters read again

        ServiceEnCours.Saisir("6 1 0x47 1");
        Vérifier(avant, "SELECT EtatAuto FROM Automatisme WHERE Automatisme = 70|0");
        Vérifier(avant, "SELECT Télécommande FROM Lecteur WHERE Lecteur = 903|0");
        Assert.Equal(true, bdd.ExecuteScalar("SELECT Interdit FROM Groupe WHERE Groupe = 7"));
    }

    [Theory]
    [InlineData(false, "02 0000 00000009 00000001", true)]          // time slot 9 active now
    [InlineData(false, "02 0000 00000009 00000000", false)]         // inactive
    [InlineData(false, "03 0000 000013EC 00000000", true)]          // badge 5100 status 0
    [InlineData(false, "04 0000 00000007 00000001", true)]          // group 7 Interdit other than 1
    [InlineData(false, "05 0004 00000001 00000006", true)]          // counter 4 at least 6
    [InlineData(false, "06 0013 00000008 00010001", true)]          // at least 1 of group 8 present in zone 19
    [InlineData(false, "07 0000 00000387 00000001", false)]         // reader 903 in remote mode 1
    [InlineData(false, "08 0000 01011400 00000001", true)]          // 01/01/2020 is past
    [InlineData(false, "09 0003 00000001 00000005", false)]         // global counter 3 at least 5
    [InlineData(false, "0A 0000 00000000 00000001", true)]          // 00:00 passed
    [InlineData(false, "0A 0000 000000 000001", true)]              // the same in a 9-byte record
    [InlineData(false, "0B 0013 00000000 00000008", true)]          // someone of group 8 present in zone 19
    [InlineData(false, "0B 0014 00000000 00000008", false)]         // in zone 20
    [InlineData(false, "0C 0013 00000078 000013ED", true)]          // badge 5101 in zone 19 for more than 120 minutes
    [InlineData(false, "10 0000 00000046 00000000", true)]          // automatism 70 in state 0
    [InlineData(false, "0A 0000 00000000 00000001 3E 09 0003 00000001 00000005", false)] // and
    [InlineData(false, "0A 0000 00000000 00000001 3D 09 0003 00000001 00000005", true)]  // or
    [InlineData(false, "0A 0000 00000000 00000001 3F 03 0000 000013EC 00000000", false)] // exclusive or
    [InlineData(false, "01 0387 00000000 00000000", false)]         // an event never holds on the timer
    [InlineData(true, "01 0387 00000000 00000000", true)]           // a passage at reader 903
    [InlineData(true, "01 0388 00000000 00000000", false)]          // at another reader
    [InlineData(true, "81 0000 00000000 000013ED", true)]           // of badge 5101
    [InlineData(true, "C1 0000 00000000 00000008", true)]           // of a badge of group 8
    [InlineData(true, "0A 0000 00000000 00000001", false)]          // a state alone is not started by an event
    public void UneConditionEstÉvaluée(bool àLÉvènement, string condition, bool attendu)
    {
        object mappage = Outils.Champ(ServiceEnCours.Service, "objMappage");
        object résultat = àLÉvènement
            ? Outils.Appeler(mappage, "TestConditionEvt", 0, 0, 903, 5101L, Chaîne(condition))
            : Outils.Appeler(mappage, "TestConditionHeure", 0, Chaîne(condition));
        Assert.Equal(attendu, résultat);
    }
}
