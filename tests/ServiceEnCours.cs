using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Communication;
using CommunicationCentrales2;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("OrdreDesCollections", "Tests")]

/// <summary>
/// The collection "Service" runs last: the service started in the test process keeps its threads
/// until the run ends, so the tests that call the code directly run before it.
/// </summary>
public class OrdreDesCollections : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
    {
        return collections.OrderBy(c => c.DisplayName == "Service" ? 1 : 0);
    }
}

[CollectionDefinition("Service")]
public class CollectionService { }

/// <summary>
/// The service as its users start it, in the test process, on the database "Site" with one IP
/// network to the panel stand-in holding a panel of each type the library implements.
/// </summary>
public static class ServiceEnCours
{
    // Other ports (this one and the next two) may be given for runs side by side on one machine.
    public static readonly int PortCentrales = int.Parse(System.Environment.GetEnvironmentVariable("PORT_CENTRALES_TESTS") ?? "10101");
    public static readonly int[] Types = { 22, 16, 18, 20, 49, 58, 17 };
    /// <summary>What the panel stand-in printed: one line per request answered.</summary>
    public static readonly List<string> Journal = new List<string>();
    public static Process Panneaux;
    public static frmService Service;
    public static DataAccess.DataAccess Bdd;

    public static void Démarrer()
    {
        if (Service != null) return;
        Bdd = Serveurs.Base("Site");
        foreach (string table in new[] { "Réseau", "Centrale", "ConfigurationXML", "Evènement" })
            Bdd.ExecuteNonQuery("DELETE FROM " + table);
        Bdd.ExecuteNonQuery("INSERT INTO ConfigurationXML (ConfigurationXML, TraiterXML) VALUES (1, 0)");
        Bdd.ExecuteNonQuery("INSERT INTO Réseau (Réseau, Libellé, Type, Argument, Poste) VALUES (90, 'Centrales', 2, '127.0.0.1-" + PortCentrales + "', 1)");
        string panneaux = "--tcp " + PortCentrales;
        for (int i = 0; i < Types.Length; i++)
        {
            Bdd.ExecuteNonQuery("INSERT INTO Centrale (Centrale, Réseau, Adresse, TypeCentrale, MotPasse) VALUES (" + Numéro(i) + ", 90, " + (i + 1) + ", " + Types[i] + ", '0000')");
            panneaux += " --panel " + (i + 1) + ":" + Types[i];
        }
        Panneaux = Serveurs.Lancer(Path.Combine(Serveurs.Racine, "stubs/Centrale/bin/Debug/net10.0/Centrale.dll"), panneaux, PortCentrales, Journal);
        Outils.EcrireConnexion(Serveurs.ChaîneConnexion("Site"), "travail");
        // As in Program.Main: the hidden form runs its message loop, through which the panels
        // report the frames they exchange.
        ManualResetEvent créé = new ManualResetEvent(false);
        Thread fil = new Thread(() => { Service = new frmService(); Service.Visible = false; créé.Set(); Application.Run(Service); });
        fil.SetApartmentState(ApartmentState.STA);
        fil.IsBackground = true;
        fil.Start();
        créé.WaitOne();
        ServiceTests.Attendre(() => Centrales().All(c => c.StatutCentrale == StatutCentrale.Nominal), 60);
    }

    /// <summary>Number in the database of the panel at index i of Types (bus address i + 1).</summary>
    public static int Numéro(int i) { return 91 + i; }

    public static IEnumerable<Centrale> Centrales()
    {
        return ((List<Réseau>)Outils.Champ(Service, "réseaux")).SelectMany(r => r.GetCentrales()).ToList();
    }

    /// <summary>Types a line on the panel stand-in's input.</summary>
    public static void Saisir(string ligne) { Panneaux.StandardInput.WriteLine(ligne); Panneaux.StandardInput.Flush(); }

    public static string[] Lignes() { lock (Journal) return Journal.ToArray(); }
}
