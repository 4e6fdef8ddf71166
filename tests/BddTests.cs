/*
 * Checks that DataAccess on the site database writes an awkward string back unchanged through
 * Update, and that a failing query or empty statement returns empty results instead of throwing.
 */
using Xunit;

public class BddTests
{
    private readonly DataAccess.DataAccess da;

    public BddTests()
    {
        da = Serveurs.Base("Site");
    }

    [Fact]
    public void UpdateLieSaValeurEnParamètre()
    {
        // Clears any row 9 left by an earlier run, so the insert below cannot collide.
        da.ExecuteNonQuery("DELETE FROM Centrale WHERE Centrale = 9");
        da.ExecuteNonQuery("INSERT INTO Centrale (Centrale, Réseau, Adresse, TypeCentrale) VALUES (9, 1, 1, 22)");
        // Holds a NUL, a single quote and characters at 0x80 and above, which must be read back
        // unchanged.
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
}
