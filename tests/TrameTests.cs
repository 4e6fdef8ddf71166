/*
 * Pins the exact bytes that FormaterTrame leaves in the private field trameEmise for a C1P2FX and
 * a C4Plus panel. It also checks that the frame CRC and the hex-string CRC agree.
 */
using System.Collections;
using Communication;
using Xunit;

public class TrameTests
{
    private static Centrale Créer(TypeCentrale type, int adresse)
    {
        Outils.EcrireConnexion("", "travail");
        Réseau réseau = RéseauProvider.GetRéseau("r", 1, "127.0.0.1-1", TypeRéseau.IP);
        return CentraleProvider.GetCentrale(type, réseau, adresse, 1);
    }

    [Fact]
    public void TrameC1CodéeAvecCrcEtEchappements()
    {
        Centrale centrale = Créer(TypeCentrale.C1P2FX, 1);
        // These are the same arguments as in the C4 test below, so the two expected frames differ
        // only by panel type and address.
        object[] args = { (byte)0x00, 0, "", (byte)0x10 };
        Outils.Appeler(centrale, "FormaterTrame", args);
        Assert.Equal("04 10 16 0E 1C 38 70 17 0E 18 88 06", Outils.Hex((ArrayList)Outils.Champ(centrale, "trameEmise")));
    }

    [Fact]
    public void LeCrcDUneChaîneHexaEstCeluiDesMêmesOctets()
    {
        // The frame CRC skips the start byte; the hex-string CRC covers every byte it is given.
        Centrale centrale = Créer(TypeCentrale.C1P2FX, 1);
        // The parameter type is given to pick the ArrayList form, and its result is then read back
        // from the CRC field.
        typeof(Centrale).GetMethod("CalculerCRC", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(ArrayList) }, null)
            .Invoke(centrale, new object[] { new ArrayList { (byte)0x04, (byte)0x81, (byte)0xFF, (byte)0x00 } });
        Assert.Equal(Outils.Champ(centrale, "CRC"), Outils.Appeler(centrale, "CalculerCRC16", "81FF00"));
    }

    [Fact]
    public void TrameC4CodéeAvecSommeXor()
    {
        Centrale centrale = Créer(TypeCentrale.C4Plus, 3);
        object[] args = { (byte)0x00, 0, "", (byte)0x10 };
        Outils.Appeler(centrale, "FormaterTrame", args);
        Assert.Equal("0E 17 0E 1C 38 60 07 0E 1C 38 70 07 0E 1C 38 70 07 0E 1C 38 70 07 03", Outils.Hex((ArrayList)Outils.Champ(centrale, "trameEmise")));
    }
}
