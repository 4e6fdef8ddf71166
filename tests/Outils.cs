/*
 * Shared test helpers: writing the connexion.xml file that centrales read, calling methods and
 * reading fields whatever their access, and formatting byte lists. The assembly attribute stops
 * tests from running in parallel, since they share that file and the static values they set.
 */
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Test helpers: the configuration file every centrale reads, and protected members.</summary>
public static class Outils
{
    public const string DossierConfig = @"C:\eden_config\";

    /// <summary>
    /// Each call overwrites connexion.xml with one row: the given connection string, the SqlClient
    /// provider name, the working folder, created if missing and relative to the current folder
    /// when relative, and post 1.
    /// </summary>
    public static void EcrireConnexion(string connectionString, string dossierTravail)
    {
        Directory.CreateDirectory(DossierConfig);
        Directory.CreateDirectory(dossierTravail);
        DataTable table = new DataTable("connexion");
        foreach (string c in new[] { "connectionString", "providerName", "workingDirectory", "posteActuel" })
            table.Columns.Add(c);
        table.Rows.Add(connectionString, "System.Data.SqlClient", dossierTravail, "1");
        DataSet ds = new DataSet("connexion");
        ds.Tables.Add(table);
        ds.WriteXml(DossierConfig + "connexion.xml");
    }

    /// <summary>
    /// Walks from the runtime type up to object and invokes the first method declared with that
    /// name and argument count; overloads with the same count are not told apart, and an exception
    /// thrown inside arrives wrapped in TargetInvocationException.
    /// </summary>
    public static object Appeler(object o, string méthode, params object[] args)
    {
        for (System.Type t = o.GetType(); t != null; t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (m.Name == méthode && m.GetParameters().Length == args.Length) return m.Invoke(o, args);
        }
        throw new System.MissingMethodException(méthode);
    }

    /// <summary>
    /// A field hidden by a derived class resolves to the most derived declaration.
    /// </summary>
    public static object Champ(object o, string nom)
    {
        for (System.Type t = o.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(nom, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (f != null) return f.GetValue(o);
        }
        throw new System.MissingFieldException(nom);
    }

    /// <summary>
    /// Each element is unboxed to byte, so any other boxed type throws; for example 0x0A then 0xFF
    /// gives "0A FF", and an empty list gives "".
    /// </summary>
    public static string Hex(ArrayList octets)
    {
        string s = "";
        foreach (object b in octets) s += ((byte)b).ToString("X2") + " ";
        return s.Trim();
    }
}
