using System.Collections;
using System.Collections.Generic;
using Communication;
using Xunit;

/// <summary>The reply checks of Centrale.Communiquer, on a C4 panel (type 16, address 3).</summary>
public class ReponsesTests
{
    /// <summary>A link that hands back the replies it is given, coded as they come off the wire.</summary>
    private class RéseauEssai : Réseau
    {
        public readonly Queue<byte[]> Réponses = new Queue<byte[]>();
        public int Envois;
        public RéseauEssai() : base("essai", 1, "", TypeRéseau.IP) { }
        public override bool OuvrirCommunication() { estSocketOuvert = true; return true; }
        public override void FermerCommunication() { estSocketOuvert = false; }
        public override string Tampon(bool nettoyage) { return ""; }
        public override bool EmettreTrame(string trame, ref ArrayList reponse) { return false; }
        public override bool EmettreTrame(string trame, ref ArrayList reponse, TypeCentrale typeCentrale) { return false; }
        public override bool EmettreTrame(ArrayList trame, ref ArrayList reponse, Centrale centrale, int pause)
        {
            Envois++;
            reponse.Clear();
            if (Réponses.Count == 0) return false;
            foreach (byte b in Réponses.Dequeue()) reponse.Add(b);
            return true;
        }
    }

    /// <summary>Reply of panel 3 to a read at address 0x14: op, then one data byte; checksum right unless told.</summary>
    private static byte[] Réponse(byte op, int adresse = 0x14, bool sommeJuste = true)
    {
        byte[] r = new byte[23];
        r[0] = 3 * 4 + 2; r[1] = 1; r[2] = (byte)(adresse >> 8); r[3] = (byte)adresse; r[4] = op; r[6] = 0x42; r[22] = 3;
        for (int i = 1; i < 22; i++) if (i != 5) r[5] ^= r[i];
        if (!sommeJuste) r[5] ^= 1;
        byte[] masque = { 0x07, 0x0E, 0x1C, 0x38, 0x70 };
        for (int i = 1; i < 22; i++) r[i] ^= masque[(i - 1) % 5];
        return r;
    }

    private readonly RéseauEssai réseau = new RéseauEssai();
    private readonly Centrale centrale;

    public ReponsesTests()
    {
        Outils.EcrireConnexion("", "travail");
        centrale = CentraleProvider.GetCentrale(TypeCentrale.C4Plus, réseau, 3, 1);
        centrale.StatutCentrale = StatutCentrale.Nominal;
    }

    private bool Lire() { return (bool)Outils.Appeler(centrale, "Communiquer", (byte)0x00, 0x14, "", (byte)1, 3, 0); }

    [Fact]
    public void UneRéponseJusteEstAcceptée()
    {
        réseau.Réponses.Enqueue(Réponse(0x02));
        Assert.True(Lire());
        Assert.Equal((byte)0x42, (byte)((ArrayList)Outils.Champ(centrale, "reponse"))[6]);
    }

    [Fact]
    public void UneRéponseFausseÉchoueSansNouvelEssai()
    {
        foreach (byte[] fausse in new[] { Réponse(0x02, 0x15), Réponse(0x02, 0x14, false), Réponse(0x03) })
        {
            réseau.Envois = 0;
            réseau.Réponses.Enqueue(fausse);
            Assert.False(Lire());
            Assert.Equal(1, réseau.Envois);
        }
    }

    [Fact]
    public void UneCentraleOccupéeEstRappeléeJusquÀSaRéponse()
    {
        List<StatutCentrale> statuts = new List<StatutCentrale>();
        centrale.onStatutChange += c => statuts.Add(c.StatutCentrale);
        réseau.Réponses.Enqueue(Réponse(0xED));
        réseau.Réponses.Enqueue(Réponse(0xED));
        réseau.Réponses.Enqueue(Réponse(0x02));
        Assert.True(Lire());
        Assert.Equal(3, réseau.Envois);
        Assert.Equal(new List<StatutCentrale> { StatutCentrale.Occupée, StatutCentrale.Occupée, StatutCentrale.Nominal }, statuts);
    }
}
