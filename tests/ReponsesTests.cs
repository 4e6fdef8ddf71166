using System.Collections;
using System.Collections.Generic;
using System.Data;
using Communication;
using Xunit;

/// <summary>The reply checks of Centrale.Communiquer, on a C4 panel (type 16, address 3), and a pass with no reply.</summary>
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

    [Fact]
    public void UnPassageSansRéponseNeRapporteRienEtGardeLesDemandes()
    {
        // No reply queued: the card test, then the counters read again, fail on the link.
        Réseau.ValeurDongle = 1;
        string résultat = null;
        centrale.OnTestCartes += (c, r) => résultat = r;
        centrale.DemandeTestCartes = true;
        centrale.Travailler();
        Assert.Null(résultat);
        Assert.True(centrale.DemandeTestCartes);

        Centrale fx = CentraleProvider.GetCentrale(TypeCentrale.C4PlusFX, réseau, 4, 2);
        fx.StatutCentrale = StatutCentrale.Nominal;
        fx.RelectureCompteurs = true;
        fx.Travailler();
        Assert.True(fx.RelectureCompteurs);
    }

    [Theory]
    [InlineData(TypeCentrale.C1P2FX, 2)]
    [InlineData(TypeCentrale.C1BioVein, 3)]
    public void UneCommandeQuiNePartPasEstRenvoyée(TypeCentrale type, int typeCommande)
    {
        Centrale c1 = CentraleProvider.GetCentrale(type, réseau, 1, 2);
        c1.StatutCentrale = StatutCentrale.Nominal;
        DataTable commandes = new DataTable();
        foreach (string colonne in new[] { "IndexCommande", "typeCommande", "Badge", "NombreBadge", "IndexBadge", "IndexBadgeBio", "Commande" })
            commandes.Columns.Add(colonne);
        commandes.Rows.Add(1, typeCommande, 6000, 1, 5, 7, "AB");
        c1.Commandes = new DataSet();
        c1.Commandes.Tables.Add(commandes);
        // No reply: the send fails, and the next call sends the row again.
        c1.EnvoyerCommandes();
        int envois = réseau.Envois;
        c1.EnvoyerCommandes();
        Assert.True(réseau.Envois > envois);
        Assert.Equal(1, commandes.Rows.Count);
    }
}
