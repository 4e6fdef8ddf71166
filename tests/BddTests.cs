using System;
using System.Data;
using System.Data.SqlClient;
using Xunit;

public class BddTests
{
    private readonly DataAccess.DataAccess da;

    public BddTests()
    {
        Serveurs.DémarrerSql();
        da = DataAccess.DataProvider.GetDataAccess(Serveurs.ChaîneConnexion("Site"), "System.Data.SqlClient");
    }

    [Fact]
    public void LesColonnesSeLisentAvecLesTypesQueLeCodeConvertit()
    {
        da.ExecuteNonQuery("DELETE FROM Groupe");
        da.ExecuteNonQuery("INSERT INTO Groupe (Groupe, Libellé, Interdit, MaxCompteur) VALUES (7, 'Visiteurs', -1, 3)");
        DataRow r = da.GetDataSet("SELECT * FROM Groupe WHERE Groupe = 7").Tables[0].Rows[0];
        Assert.Equal(7, (int)r["Groupe"]);
        Assert.True((bool)r["Interdit"]);
        Assert.Equal("Visiteurs", (string)r["Libellé"]);
        Assert.Equal(1, (int)da.ExecuteScalar("SELECT COUNT(*) FROM Groupe"));
        Assert.Null(da.ExecuteScalar("SELECT Groupe FROM Groupe WHERE Groupe = 8"));
    }

    [Fact]
    public void UneDateJetSeRelitEnDateTime()
    {
        da.ExecuteNonQuery("DELETE FROM Journal");
        da.ExecuteNonQuery("INSERT INTO Journal (DateOpé, Utilisateur, Action) VALUES (#2015/03/03 09:05:14#, 0, 'essai')");
        da.ExecuteNonQuery("INSERT INTO Journal (DateOpé, Utilisateur, Action) VALUES (#2016-01-02 10:00:00#, 0, 'essai')");
        DataTable t = da.GetDataSet("SELECT TOP 1 DateOpé FROM Journal ORDER BY DateOpé DESC").Tables[0];
        Assert.Equal(1, t.Rows.Count);
        Assert.Equal(new DateTime(2016, 1, 2, 10, 0, 0), (DateTime)t.Rows[0]["DateOpé"]);
    }

    [Fact]
    public void UpdateLieSaValeurEnParamètre()
    {
        da.ExecuteNonQuery("DELETE FROM Centrale WHERE Centrale = 9");
        da.ExecuteNonQuery("INSERT INTO Centrale (Centrale, Réseau, Adresse, TypeCentrale) VALUES (9, 1, 1, 22)");
        string octets = "\0\u0001'\u00ff" + new string('\u0080', 12);
        Assert.Equal(1, da.Update("Centrale", "Centrale", 9, "ImageActuelle", octets));
        Assert.Equal(octets, da.ExecuteScalar("SELECT ImageActuelle FROM Centrale WHERE Centrale = 9"));
    }

    [Fact]
    public void UneErreurDonneUnDataSetVide()
    {
        Assert.Empty(da.GetDataSet("SELECT * FROM TableAbsente").Tables);
        Assert.Equal(0, da.ExecuteNonQuery(""));
    }

    [Fact]
    public void CréationUsageEtSuppressionDUneBase()
    {
        using (SqlConnection c = new SqlConnection(Serveurs.ChaîneConnexion("master")))
        {
            c.Open();
            new SqlCommand("CREATE DATABASE [Essai]", c).ExecuteNonQuery();
            c.ChangeDatabase("Essai");
            Assert.Equal("Essai", c.Database);
            new SqlCommand("CREATE TABLE [T] ([A] [int] NOT NULL) INSERT INTO [T] VALUES (1)", c).ExecuteNonQuery();
            new SqlCommand("USE [master] DROP DATABASE [Essai]", c).ExecuteNonQuery();
            SqlException ex = Assert.Throws<SqlException>(() => new SqlCommand("USE [Essai]", c).ExecuteNonQuery());
            Assert.Contains("Essai", ex.Message);
        }
    }
}
