/*
 * Drives the migration window FormMain through reflection: each test gets its own shown form,
 * clicks its buttons or calls its private methods, then reads private fields such as the message
 * list, the trace box and the server list. MigrerEtLireMessages clicks the migration button, waits
 * on the worker thread the form keeps in its th field, and returns the messages that thread
 * recorded, so the validation tests compare that list whole. The SQL tests first start the server
 * through Serveurs.DémarrerSql; the validation tests fail before any connection is needed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FormImportExport;
using Xunit;

public class MigrationTests : System.IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets a fresh form, which Dispose
    /// releases afterwards.
    /// </summary>
    private readonly FormMain form = new FormMain(@"C:\sites\Migration.dbs", 1036);

    // A button clicks only when it can be selected: the window is shown.
    public MigrationTests() { form.Show(); }

    public void Dispose() { form.Dispose(); }

    /// <summary>
    /// Reads a private control through Outils.Champ and casts it; a wrong name throws
    /// MissingFieldException and a wrong type throws InvalidCastException.
    /// </summary>
    private T Contrôle<T>(string nom) { return (T)Outils.Champ(form, nom); }

    private List<string> MigrerEtLireMessages()
    {
        Contrôle<Button>("buttonMigration").PerformClick();
        ((Thread)Outils.Champ(form, "th")).Join(10000);
        return (List<string>)Outils.Champ(form, "messages");
    }

    [Fact]
    public void LaTraceReçoitChaqueMessageDuTraitementEnCours()
    {
        // The migration thread logs (here a base that cannot be created, without a connection) while the timer empties the list.
        // A window not shown does not redraw its trace at each line, so the timer ticks as often as the thread logs.
        using (FormMain f = new FormMain(@"C:\sites\Migration.dbs", 1036))
        {
            Thread th = new Thread(() => { for (int i = 0; i < 6000; i++) Outils.Appeler(f, "SqlCreateBdd", "Migration"); });
            // Installs the thread as the form's th field, as the migration button would, before
            // the first tick sees it.
            typeof(FormMain).GetField("th", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, th);
            Outils.Appeler(f, "timerImportExport_Tick", null, System.EventArgs.Empty);
            th.Start();
            while (th.IsAlive) Outils.Appeler(f, "timerImportExport_Tick", null, System.EventArgs.Empty);
            // This last tick, after the thread has ended, drains the messages logged between the
            // final loop tick and the thread's exit; without it, the count would come up short.
            Outils.Appeler(f, "timerImportExport_Tick", null, System.EventArgs.Empty);
            // Exactly 6000 trace lines must end with the failure text: one per call, none lost and
            // none written twice.
            Assert.Equal(6000, ((TextBox)Outils.Champ(f, "textBoxTrace")).Lines.Count(l => l.EndsWith("La création de la base de données a échoué.")));
        }
    }

    [Fact]
    public void ActualiserListeLeServeurQuiRépondAuBrowser()
    {
        Serveurs.DémarrerSql();
        Contrôle<Button>("buttonActualiser").PerformClick();
        ComboBox serveurs = Contrôle<ComboBox>("comboServeur");
        // The list must show the local SQLEXPRESS instance on loopback that DémarrerSql answers
        // for.
        Assert.Contains(@"127.0.0.1\SQLEXPRESS", serveurs.Items.Cast<object>().Select(s => s.ToString()));
    }

    [Fact]
    public void MigrationSansServeurLeSignale()
    {
        Contrôle<ComboBox>("comboServeur").Text = "";
        Assert.Equal(new[] { "Aucun serveur SQL Server n'est sélectionné." }, MigrerEtLireMessages());
    }

    [Fact]
    public void MigrationAvecConnexionSqlSansUtilisateurLeSignale()
    {
        Contrôle<ComboBox>("comboServeur").Text = "serveur";
        Contrôle<RadioButton>("radioButtonSQLSERVER").Checked = true;
        Contrôle<TextBox>("textBoxName").Text = "";
        Assert.Equal(new[] { "Le nom d'utilisateur SQL Server est obligatoire." }, MigrerEtLireMessages());
    }

    [Fact]
    public void LeCôtéSqlDeLaMigrationCréeLaBaseDepuisLesScripts()
    {
        Serveurs.DémarrerSql();
        // The host,port form makes the client connect on the test server's port.
        typeof(FormMain).GetField("serverName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, "127.0.0.1," + Serveurs.PortSql);
        Contrôle<RadioButton>("radioButtonSenatorFx").Checked = true;
        Assert.True((bool)Outils.Appeler(form, "SqlServerConnexion"));
        // Its result is ignored; the call only has to run before the base is created.
        Outils.Appeler(form, "SqlFindBdd", "Migration");
        Assert.True((bool)Outils.Appeler(form, "SqlCreateBdd", "Migration"));
        Assert.True((bool)Outils.Appeler(form, "SqlCreateTables", "Migration"));
        Assert.True((bool)Outils.Appeler(form, "SqlAddConstrainte", "Constrainte.sql"));
        DataAccess.DataAccess da = Serveurs.Base("Migration");
        // Once the scripts have run, the new base has a Badge table and it is empty.
        Assert.Equal(0, (int)da.ExecuteScalar("SELECT COUNT(*) FROM Badge"));
    }
}
