using System.Reflection;
using Communication;
using Xunit;

public class ReseauIPTests
{
    private static object Champ(object o, string nom)
    {
        return typeof(Réseau_IP).GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void LArgumentDonneAdresseNormaliséeEtPort()
    {
        Réseau_IP réseau = new Réseau_IP("r", 1, "192.168.001.010-10002_", TypeRéseau.IP);
        Assert.Equal("192.168.1.10", Champ(réseau, "adresseIP"));
        Assert.Equal(10002, Champ(réseau, "portIP"));
    }

    [Fact]
    public void SansTiretLePortParDéfautEstGardé()
    {
        Réseau_IP réseau = new Réseau_IP("r", 1, "127.0.0.1", TypeRéseau.IP);
        Assert.Equal("127.0.0.1", Champ(réseau, "adresseIP"));
        Assert.Equal(10001, Champ(réseau, "portIP"));
    }
}
