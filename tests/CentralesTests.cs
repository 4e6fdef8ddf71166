using System.Linq;
using System.Threading;
using Communication;
using Xunit;

[Collection("Service")]
public class CentralesTests
{
    private readonly DataAccess.DataAccess bdd;

    public CentralesTests()
    {
        ServiceEnCours.Démarrer();
        bdd = ServiceEnCours.Bdd;
    }

    [Fact]
    public void ChaqueTypeEstIdentifiéEtMisÀLHeure()
    {
        for (int i = 0; i < ServiceEnCours.Types.Length; i++)
        {
            int n = ServiceEnCours.Numéro(i);
            ServiceTests.Attendre(() => bdd.ExecuteScalar("SELECT NuméroSérie FROM Centrale WHERE Centrale = " + n).ToString() == (1001 + i).ToString(), 10);
            Assert.Contains(ServiceEnCours.Lignes(), l => l.Contains("panel " + (i + 1) + " op 20 clock"));
            Assert.Equal((int)StatutCentrale.Nominal, (int)bdd.ExecuteScalar("SELECT EtatCentrale FROM Centrale WHERE Centrale = " + n));
        }
    }

    [Fact]
    public void LesEvènementsNeSontCollectésQueDerrièreLeDongle()
    {
        Réseau.ValeurDongle = 0;
        int avant = ServiceEnCours.Lignes().Length;
        ServiceEnCours.Saisir("1 1 2 305419896");
        Thread.Sleep(3000);
        // Locked: only the dongle cell is read, nothing reaches the database.
        Assert.All(ServiceEnCours.Lignes().Skip(avant).Where(l => l.Contains(" op ")), l => Assert.Matches("op 00 read @0000(23|14) n=1", l));
        Assert.Equal(0, (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM Evènement WHERE Badge = 305419896"));

        Réseau.ValeurDongle = 1;
        ServiceTests.Attendre(() => (int)bdd.ExecuteScalar("SELECT COUNT(*) FROM Evènement WHERE Badge = 305419896 AND Centrale = 91 AND TypeEvènement = 1") == 1, 20);
    }
}
