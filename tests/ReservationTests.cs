/*
 * Runs Réservations.Résa on XML reservation files against the Site database and checks the
 * resulting Badge, AutoCommande, CommandeCentrale, Journal and fichierXML rows. The constructor
 * empties those tables and sets up group 7 and a ConfigurationXML row that points Résa at the
 * reservations folder, with element names and the action letters M, A and S. Traiter writes a
 * file, signs it with a CRC, runs TraiterXML on a background thread and waits for the event. Two
 * tests stand apart: one with no reachable database, and one with a malformed file that looks
 * through /proc for a descriptor still open on it.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

/// <summary>Reservation files processed by Résa as the service's XML thread creates and runs it.</summary>
public class ReservationTests
{
    private readonly DataAccess.DataAccess da;
    /// <summary>
    /// Full path because it is stored in the database row, from which Résa finds the folder.
    /// </summary>
    private readonly string dossier = Path.GetFullPath("reservations");

    public ReservationTests()
    {
        da = Serveurs.Base("Site");
        Outils.EcrireConnexion(Serveurs.ChaîneConnexion("Site"), Path.GetFullPath("travail") + "/");
        // Emptying fichierXML as well clears the date of the last file processed, so a date from
        // an earlier test cannot get a new file rejected.
        foreach (string table in new[] { "Badge", "AutoCommande", "CommandeCentrale", "Journal", "ConfigurationXML", "Groupe", "fichierXML" })
            da.ExecuteNonQuery("DELETE FROM " + table);
        // Lets the group text in each line map to number 7.
        da.ExecuteNonQuery("INSERT INTO Groupe (Groupe, Libellé) VALUES (7, 'Visiteurs')");
        // The values name the folder, the file prefix, the element names and the action letters
        // for modify, add and delete that the lines below use.
        da.ExecuteNonQuery("INSERT INTO ConfigurationXML VALUES (1, 1, 1, '" + dossier + "', 1, 1, 'resa', 'badge', 'debut', 'fin', 'nom', 'prenom', 'groupe', 'action', 'M', 'A', 'S', 0, 0, 1)");
        Directory.CreateDirectory(dossier);
    }

    /// <summary>Drops a file (CRC from Résa's own computation unless given), runs Résa; true if OnFichierXMLTraité was raised.</summary>
    private bool Traiter(string date, string lignes, string crc = null)
    {
        string fichier = Path.Combine(dossier, "resa.xml");
        XmlDocument doc = new XmlDocument();
        // Saved once without a CRC, so Résa's CalculerCRC works on the content as it stands before
        // the crc element is added and saved again.
        doc.LoadXml("<resas><date_fichier>" + date + "</date_fichier>" + lignes + "</resas>");
        doc.Save(fichier);
        XmlElement e = doc.CreateElement("crc");
        e.InnerText = crc ?? (string)Outils.Appeler(new Réservations.Résa(), "CalculerCRC", fichier);
        doc.DocumentElement.AppendChild(e);
        doc.Save(fichier);

        ManualResetEvent traité = new ManualResetEvent(false);
        Thread t = new Thread(() =>
        {
            Réservations.Résa objRésa = new Réservations.Résa();
            objRésa.OnFichierXMLTraité += (s, a) => traité.Set();
            objRésa.TraiterXML();
        });
        // With the folder empty after a file, Résa waits a minute: the test goes on once the event is raised.
        t.IsBackground = true;
        t.Start();
        // Waits at most 300 times 100 ms, stopping early when the event fires or the thread ends.
        for (int i = 0; i < 300 && t.IsAlive && !traité.WaitOne(100); i++) { }
        // The file must be gone whether it was applied or rejected.
        Assert.False(File.Exists(fichier));
        return traité.WaitOne(0);
    }

    private static string Ligne(string action, int badge, string nom, string plus = "")
    {
        return "<resa><badge>" + badge + "</badge><debut>2024-03-01 08:30:00</debut><fin>2024-03-05 18:00:00</fin><nom>" + nom
            + "</nom><prenom>Anne</prenom><groupe>Visiteurs</groupe><action>" + action + "</action><chambre>12</chambre>" + plus + "</resa>";
    }

    private string Journal()
    {
        string s = "";
        // One action per line in Compteur order, so tests can check two entries in sequence with
        // Contains.
        foreach (DataRow r in da.GetDataSet("SELECT Action FROM Journal ORDER BY Compteur").Tables[0].Rows) s += r[0] + "\n";
        return s;
    }

    private DataRow Badge(int badge)
    {
        // Rows[0] throws when the badge does not exist.
        return da.GetDataSet("SELECT * FROM Badge WHERE Badge = " + badge).Tables[0].Rows[0];
    }

    [Fact]
    public void UnAjoutCréeLeBadgeAvecSesChampsInfosEtSaCommande()
    {
        Assert.True(Traiter("2024-02-01 10:00:00", Ligne("A", 123, "Martin", "<infos><societe>Acme</societe></infos>")));
        DataRow b = Badge(123);
        Assert.Equal("Martin", b["Nom"]);
        Assert.Equal(7, b["Groupe"]);
        Assert.Equal(new DateTime(2024, 3, 1), b["DébutValidité"]);
        Assert.Equal("18:00", b["FinHValidité"]);
        // Elements not in the settings land in columns named with an underscore before the element
        // name, even when they are nested under infos.
        Assert.Equal("12", b["_chambre"]);
        Assert.Equal("Acme", b["_societe"]);
        // An add leaves an AutoCommande row of type 9, where a modification or a move to the bin
        // leaves type 1.
        Assert.Equal(9, da.ExecuteScalar("SELECT typeCommande FROM AutoCommande WHERE IndexAuto = 123"));
        Assert.Contains("XML : Ajout Badge : 123\n", Journal());

        // Adding a badge that exists overwrites it when the settings say so.
        da.ExecuteNonQuery("UPDATE ConfigurationXML SET écraserBadgesExistants = 1");
        Assert.True(Traiter("2024-02-02 10:00:00", Ligne("A", 123, "Durand")));
        Assert.Equal("Durand", Badge(123)["Nom"]);
        Assert.Equal(1, da.ExecuteScalar("SELECT COUNT(*) FROM Badge"));
        Assert.Contains("XML : Ajout Badge (écrase le précédent) : 123", Journal());
    }

    [Fact]
    public void SansBaseLeNuméroDeSérieÉchoueAuLieuDeChercherSansFin()
    {
        // Port 1 with a one-second connect timeout makes the connection fail quickly; GetSérie
        // must then throw within 20 seconds instead of retrying.
        Outils.EcrireConnexion("Data Source=127.0.0.1,1;Connect Timeout=1;Initial Catalog=Site;User ID=sa;Password=", Path.GetFullPath("travail") + "/");
        Réservations.Résa résa = new Réservations.Résa();
        Exception erreur = null;
        Thread t = new Thread(() => { try { Outils.Appeler(résa, "GetSérie"); } catch (Exception e) { erreur = e; } });
        t.IsBackground = true;
        t.Start();
        Assert.True(t.Join(20000));
        Assert.NotNull(erreur);
    }

    [Fact]
    public void UneModificationMetLeBadgeÀJour()
    {
        da.ExecuteNonQuery("INSERT INTO Badge (Série, Badge, Nom) VALUES (4, 123, 'Martin')");
        Assert.True(Traiter("2024-02-01 10:00:00", Ligne("M", 123, "Durand")));
        DataRow b = Badge(123);
        Assert.Equal("Durand", b["Nom"]);
        Assert.Equal(new DateTime(2024, 3, 5), b["FinValidité"]);
        Assert.Equal(1, da.ExecuteScalar("SELECT typeCommande FROM AutoCommande WHERE IndexAuto = 123"));
        Assert.Contains("XML : Modification Badge : 123", Journal());
    }

    [Fact]
    public void UneSuppressionEffaceLeBadgeSeulDeSaSérieEtMetLesAutresÀLaCorbeille()
    {
        da.ExecuteNonQuery("INSERT INTO Badge (Série, Badge, Nom) VALUES (4, 123, 'Martin')");
        da.ExecuteNonQuery("INSERT INTO Badge (Série, Badge, Nom) VALUES (5, 300, 'Petit')");
        da.ExecuteNonQuery("INSERT INTO Badge (Série, Badge, Nom) VALUES (5, 301, 'Petit')");
        // Badge 123 is the only one of series 4, so it is deleted with a panel command; 300 shares
        // series 5 with 301, so it is only marked deleted with status 3.
        Assert.True(Traiter("2024-02-01 10:00:00", Ligne("S", 123, "Martin") + Ligne("S", 300, "Petit")));

        Assert.Equal(0, da.ExecuteScalar("SELECT COUNT(*) FROM Badge WHERE Badge = 123"));
        DataRow c = da.GetDataSet("SELECT * FROM CommandeCentrale").Tables[0].Rows[0];
        Assert.Equal(new object[] { 2, 123, 1, 0, 0, "\u0002\0{\u0001" }, new[] { c["typeCommande"], c["Badge"], c["NombreBadge"], c["IndexBadge"], c["Centrale"], c["Commande"] });

        Assert.True((bool)Badge(300)["Supprimé"]);
        Assert.Equal(3, Badge(300)["Statut"]);
        Assert.False((bool)Badge(301)["Supprimé"]);
        Assert.Equal(1, da.ExecuteScalar("SELECT typeCommande FROM AutoCommande WHERE IndexAuto = 300"));
        Assert.Contains("XML : Suppression Badge : 123\nXML : Mise à la corbeille Badge : 300\n", Journal());
    }

    [Fact]
    public void EnModeValidationValideeAjouteEtAnnuleeSupprime()
    {
        // With validation mode on, the action element is empty: Validee set to 1 adds the badge
        // and Annulee set to 1 deletes it.
        da.ExecuteNonQuery("UPDATE ConfigurationXML SET valeurChampValidation = 1");
        da.ExecuteNonQuery("INSERT INTO Badge (Série, Badge, Nom) VALUES (4, 200, 'Martin')");
        Assert.True(Traiter("2024-02-01 10:00:00", Ligne("", 123, "Martin", "<Validee>1</Validee>") + Ligne("", 200, "Martin", "<Annulee>1</Annulee>")));
        Assert.Equal("Martin", Badge(123)["Nom"]);
        Assert.Equal(0, da.ExecuteScalar("SELECT COUNT(*) FROM Badge WHERE Badge = 200"));
        Assert.Contains("XML : Ajout Badge : 123\nXML : Suppression Badge : 200\n", Journal());
    }

    [Fact]
    public void UnCrcFauxOuAbsentRejetteLeFichier()
    {
        // A wrong CRC still raises the processed event and logs the failure; an empty CRC raises
        // no event.
        Assert.True(Traiter("2024-02-01 10:00:00", Ligne("A", 123, "Martin"), "1234"));
        Assert.Contains("ECHEC cause:CRC non valide", Journal());
        Assert.False(Traiter("2024-02-01 10:00:00", Ligne("A", 123, "Martin"), ""));
        Assert.EndsWith("ECHEC cause:CRC non trouvé\n", Journal());
        Assert.Equal(0, da.ExecuteScalar("SELECT COUNT(*) FROM Badge"));
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int readlink(string chemin, byte[] tampon, int taille);

    [Fact]
    public void UnFichierMalforméEstSuppriméEtRefermé()
    {
        string fichier = Path.Combine(dossier, "resa.xml");
        File.WriteAllText(fichier, "<resas><resa><badge>123</badge></resas>");
        new Réservations.Résa().TraiterXML();
        Assert.False(File.Exists(fichier));
        // A file left open cannot be deleted under Windows; here the process would still hold it.
        byte[] lien = new byte[4096];
        // Each entry is a link to an open file, and a file deleted while still open reads as its
        // path followed by " (deleted)"; readlink returns -1 on error, which Math.Max turns into
        // an empty string.
        foreach (string fd in Directory.GetFiles("/proc/self/fd"))
            Assert.DoesNotMatch("/resa.xml \\(deleted\\)$", System.Text.Encoding.UTF8.GetString(lien, 0, Math.Max(0, readlink(fd, lien, lien.Length))));
    }

    [Fact]
    public void UnFichierDatéAvantLeDernierTraitéEstRejeté()
    {
        Assert.True(Traiter("2024-02-01 10:00:00", Ligne("A", 123, "Martin")));
        // The older file is still reported as processed, but its badge is not added and the stored
        // date of the last file stays that of the first one.
        Assert.True(Traiter("2024-01-15 10:00:00", Ligne("A", 124, "Martin")));
        Assert.Contains("ECHEC cause:date antérieure à la date du dernier fichier traité", Journal());
        Assert.Equal(0, da.ExecuteScalar("SELECT COUNT(*) FROM Badge WHERE Badge = 124"));
        Assert.Equal("2024-02-01 10:00:00", da.ExecuteScalar("SELECT dateDernierFichier FROM fichierXML").ToString().Trim());
    }
}
