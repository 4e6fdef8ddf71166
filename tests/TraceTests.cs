/*
 * Checks that TraceErreur.TracerErreur writes an exception's message and the query text passed
 * with it into traces.log, whose folder the test creates first.
 */
using System;
using System.IO;
using TracageErreurs;
using Xunit;

public class TraceTests
{
    [Fact]
    public void UneErreurTracéeEstAjoutéeAuJournal()
    {
        Directory.CreateDirectory(@"C:\eden_config\");
        string journal = @"C:\eden_config\traces.log";
        TraceErreur.TracerErreur(new InvalidOperationException("essai de trace"), "SELECT 1");
        string texte = File.ReadAllText(journal);
        Assert.Contains("Message d'erreur : essai de trace", texte);
        Assert.Contains("SELECT 1", texte);
    }
}
