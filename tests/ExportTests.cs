/*
 * Tests the export builder against a seeded Site database. The constructor empties the export,
 * badge, zone, reader, panel and event tables, then inserts two groups, two panels, two readers,
 * two zones, three badges and four events: two from the last hours and two from January 2020. Each
 * test calls Exporter, which registers one Export row with its EltExport arguments, runs
 * ExportELDEVEX on it and returns the one file it wrote under exports. The .xls files are read as
 * HTML-decoded text, and the .xml files are read through LireXml.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

/// <summary>The export builder (an automatism of action 25 runs it): one export of each type, into .xls and .xml.</summary>
public class ExportTests
{
    private readonly DataAccess.DataAccess da;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from the same rows, whatever
    /// an earlier test added to ChampRequete or Export.
    /// </summary>
    public ExportTests()
    {
        da = Serveurs.Base("Site");
        Outils.EcrireConnexion(Serveurs.ChaîneConnexion("Site"), "travail");
        foreach (string t in new[] { "Export", "EltExport", "ChampRequete", "Groupe", "Badge", "Zone", "ZoneLecteur", "Lecteur", "Centrale", "TypeEvènement", "Evènement" })
            da.ExecuteNonQuery("DELETE FROM " + t);
        // The first two event dates are taken relative to now, one hour and two hours back, so the
        // last-24-hours test keeps exactly those two and drops the 2020 pair.
        foreach (string s in new[] {
            "INSERT INTO Groupe (Groupe, Libellé) VALUES (1, 'Personnel')", "INSERT INTO Groupe (Groupe, Libellé) VALUES (2, 'Visiteurs')",
            "INSERT INTO Centrale (Centrale, Libellé, Réseau, Adresse, TypeCentrale) VALUES (1, 'Entrée', 1, 1, 22)",
            "INSERT INTO Centrale (Centrale, Libellé, Réseau, Adresse, TypeCentrale) VALUES (2, 'Parking', 1, 2, 16)",
            "INSERT INTO Lecteur (Lecteur, Centrale, Libellé, ModeAPB) VALUES (10, 1, 'Porte A', 1)",
            "INSERT INTO Lecteur (Lecteur, Centrale, Libellé, ModeAPB) VALUES (11, 1, 'Porte B', 1)",
            "INSERT INTO Zone (Zone, Libellé) VALUES (1, 'Hall')", "INSERT INTO Zone (Zone, Libellé) VALUES (2, 'Atelier')",
            "INSERT INTO ZoneLecteur (Zone, Lecteur) VALUES (1, 10)", "INSERT INTO ZoneLecteur (Zone, Lecteur) VALUES (2, 11)",
            "INSERT INTO Badge (Badge, Nom, Prénom, Groupe, DernierLecteur) VALUES (100, 'Dupont', 'Jean', 1, 10)",
            "INSERT INTO Badge (Badge, Nom, Prénom, Groupe, DernierLecteur) VALUES (101, 'Martin', 'Anne', 2, 11)",
            "INSERT INTO Badge (Badge, Nom, Prénom, Groupe, DernierLecteur) VALUES (102, 'Durand', 'Paul', 1, 11)",
            "INSERT INTO TypeEvènement (TypeEvènement, Libellé) VALUES (2, 'Accès accepté')",
            "INSERT INTO TypeEvènement (TypeEvènement, Libellé) VALUES (3, 'Accès refusé')",
            "INSERT INTO Evènement (DateEvt, Badge, Centrale, Lecteur, TypeEvènement) VALUES (#" + DateTime.Now.AddHours(-1).ToString("yyyy/MM/dd HH:mm:ss") + "#, 100, 1, 10, 2)",
            "INSERT INTO Evènement (DateEvt, Badge, Centrale, Lecteur, TypeEvènement) VALUES (#" + DateTime.Now.AddHours(-2).ToString("yyyy/MM/dd HH:mm:ss") + "#, 101, 1, 11, 3)",
            "INSERT INTO Evènement (DateEvt, Badge, Centrale, Lecteur, TypeEvènement) VALUES (#2020/01/15 10:00:00#, 102, 1, 10, 2)",
            "INSERT INTO Evènement (DateEvt, Badge, Centrale, Lecteur, TypeEvènement) VALUES (#2020/01/15 11:00:00#, 100, 1, 11, 3)" })
            da.ExecuteNonQuery(s);
    }

    /// <summary>Runs the export builder on an export of that type and file kind; returns the file it wrote.</summary>
    private string Exporter(int type, int typeFichier, params string[] ressources)
    {
        string libellé = "essai" + type;
        // For type 3 the pattern is exports\essai3_*. Files left by earlier runs are removed so
        // that the single-file check sees only this run's output.
        foreach (string f in Directory.GetFiles(".", "exports\\" + libellé + "_*")) File.Delete(f);
        // The Export key is the type itself, so a test can register each type only once.
        da.ExecuteNonQuery("INSERT INTO Export (Export, Adresse, typeFichier, Libellé) VALUES (" + type + ", 'exports', " + typeFichier + ", '" + libellé + "')");
        for (int i = 0; i < ressources.Length; i++)
            da.ExecuteNonQuery("INSERT INTO EltExport (Export, Type, Ressource, Argument) VALUES (" + type + ", " + type + ", " + (i + 1) + ", '" + ressources[i] + "')");
        new Exportation.ExportELDEVEX().Exporter(type);
        // Assert.Single fails when no file or several files match, and otherwise returns the path.
        // A typeFichier of 1 expects .xls; any other value expects .xml.
        return Assert.Single(Directory.GetFiles(".", "exports\\" + libellé + "_*" + (typeFichier == 1 ? ".xls" : ".xml")));
    }

    private static DataTable LireXml(string fichier)
    {
        DataSet ds = new DataSet();
        using (Stream flux = File.OpenRead(fichier)) ds.ReadXml(flux);
        // Only the first table is returned, and the test reads its columns by position.
        return ds.Tables[0];
    }

    [Fact]
    public void LesPrésentsDesZonesPourLesGroupesVontEnXls()
    {
        // Zones 1 and 2, group 1 only: the last reader of each badge puts it in a zone.
        string html = WebUtility.HtmlDecode(File.ReadAllText(Exporter(1, 1, "1;2", "1")));
        Assert.Contains("<td>1</td><td>100</td><td>Dupont</td><td>Jean</td><td>Personnel</td>", html);
        Assert.Contains("<td>2</td><td>102</td><td>Durand</td><td>Paul</td><td>Personnel</td>", html);
        Assert.DoesNotContain("Martin", html);
        // Splitting on "<tr>" gives one more piece than there are matches, so this asserts three
        // rows. Martin is left out because badge 101 is in group 2.
        Assert.Equal(3, html.Split(new[] { "<tr>" }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void UneRequêteEnregistréeAvecFiltresEtTriVaEnXml()
    {
        da.ExecuteNonQuery("INSERT INTO ChampRequete (Requete, Champ, Affiché, Filtre) VALUES (7, 'Badge.Nom', -1, '')");
        da.ExecuteNonQuery("INSERT INTO ChampRequete (Requete, Champ, Affiché, Filtre) VALUES (7, 'Evènement.Lecteur', -1, '')");
        // Affiché 0 keeps Badge.Groupe out of the output but still applies its filter value 1. The
        // date filter on the next line is a tab-separated range.
        da.ExecuteNonQuery("INSERT INTO ChampRequete (Requete, Champ, Affiché, Filtre) VALUES (7, 'Badge.Groupe', 0, '1')");
        da.ExecuteNonQuery("INSERT INTO ChampRequete (Requete, Champ, Affiché, Filtre) VALUES (7, 'Evènement.DateEvt', -1, '2020/01/01\t2020/01/31')");
        // Group 1, January 2020, sorted by name descending.
        DataTable t = LireXml(Exporter(2, 2, "7", "", "Badge.Nom", "1"));
        // Reader 10 is Porte A and reader 11 is Porte B. Substring(0, 19) keeps the date up to the
        // seconds. Dupont's recent event falls outside the January range.
        Assert.Equal(new[] { "Durand|Porte A|2020-01-15T10:00:00", "Dupont|Porte B|2020-01-15T11:00:00" },
            t.Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1] + "|" + r[2].ToString().Substring(0, 19)));
    }

    [Fact]
    public void LesDerniersEvènementsDesLecteursEtGroupesVontEnXls()
    {
        // Readers 10 and 11, groups 1 and 2, at most 5, the last 24 hours: the two January 2020 events are left out.
        string html = WebUtility.HtmlDecode(File.ReadAllText(Exporter(3, 1, "10;11", "1;2", "5", "24")));
        Assert.Contains("<th>Date_Evènement</th><th>Badge</th><th>Nom</th><th>Prénom</th><th>Centrale</th><th>Lecteur</th><th>Nature</th>", html);
        int dupont = html.IndexOf("<td>100</td><td>Dupont</td><td>Jean</td><td>Entrée</td><td>Porte A</td><td>Accès accepté</td>");
        int martin = html.IndexOf("<td>101</td><td>Martin</td><td>Anne</td><td>Entrée</td><td>Porte B</td><td>Accès refusé</td>");
        // Dupont's event is one hour old and Martin's is two hours old, so the newer event comes
        // first.
        Assert.True(dupont > 0 && martin > dupont);
        Assert.Equal(3, html.Split(new[] { "<tr>" }, StringSplitOptions.None).Length - 1);
    }
}
