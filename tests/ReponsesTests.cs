using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Communication;
using Xunit;

/// <summary>
/// The reply checks of Centrale.Communiquer, on a C4 panel (type 16, address 3), the exchanges
/// built on them (event collection, image and password writes) on panels at that address, and a
/// pass with no reply.
/// </summary>
public class ReponsesTests
{
    /// <summary>A link that hands back the replies it is given, coded as they come off the wire.</summary>
    private class RéseauEssai : Réseau
    {
        public readonly Queue<byte[]> Réponses = new Queue<byte[]>();
        public int Envois;
        public ArrayList Dernière;
        public RéseauEssai() : base("essai", 1, "", TypeRéseau.IP) { }
        public override bool OuvrirCommunication() { estSocketOuvert = true; return true; }
        public override void FermerCommunication() { estSocketOuvert = false; }
        public override string Tampon(bool nettoyage) { return ""; }
        public override bool EmettreTrame(string trame, ref ArrayList reponse) { return false; }
        public override bool EmettreTrame(string trame, ref ArrayList reponse, TypeCentrale typeCentrale) { return false; }
        public override bool EmettreTrame(ArrayList trame, ref ArrayList reponse, Centrale centrale, int pause)
        {
            Envois++;
            Dernière = new ArrayList(trame);
            reponse.Clear();
            if (Réponses.Count == 0) return false;
            foreach (byte b in Réponses.Dequeue()) reponse.Add(b);
            return true;
        }
    }

    /// <summary>Reply of panel 3 to a read at address 0x14: op, then one data byte (or those given); checksum right unless told.</summary>
    internal static byte[] Réponse(byte op, int adresse = 0x14, bool sommeJuste = true, byte[] données = null)
    {
        byte[] r = new byte[23];
        r[0] = 3 * 4 + 2; r[1] = 1; r[2] = (byte)(adresse >> 8); r[3] = (byte)adresse; r[4] = op; r[22] = 3;
        (données ?? new byte[] { 0x42 }).CopyTo(r, 6);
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

    /// <summary>C4 event records (seconds since 2000, reader and nature, badge), one per badge.</summary>
    private static byte[] Enregistrements(params int[] badges)
    {
        return badges.SelectMany(b => new byte[] { 0, 0, 0x0E, 0x10, 0x02, (byte)(b >> 16), (byte)(b >> 8), (byte)b }).ToArray();
    }

    private List<long> Collecter(Centrale c)
    {
        List<long> badges = new List<long>();
        c.onEvènementsReceiving += (s, e) => badges.Add(e.NuméroBadge);
        Outils.Appeler(c, "CollecterEvènements");
        return badges;
    }

    [Fact]
    public void LaDernièreCaseDuJournalEstLueSeulePuisLaCollecteRepartDuDébut()
    {
        // C4Plus ring of 1536 records from 0x5000: cursor on the last one, counter at 3 after the wrap.
        centrale.NombreEvènementsBase = 1535;
        réseau.Réponses.Enqueue(Réponse(0x02, 0x10, données: new byte[] { 0, 3 }));
        réseau.Réponses.Enqueue(Réponse(0x02, 0x7FF8, données: Enregistrements(100)));
        réseau.Réponses.Enqueue(Réponse(0x02, 0x5000, données: Enregistrements(200, 201)));
        réseau.Réponses.Enqueue(Réponse(0x02, 0x5010, données: Enregistrements(202)));
        Assert.Equal(new long[] { 100, 200, 201, 202 }, Collecter(centrale));
        Assert.Equal(3, centrale.NombreEvènementsBase);

        // C4PlusFX ring of 2560 records from 0xACF0: the wrap counter moved, total 1.
        Centrale fx = CentraleProvider.GetCentrale(TypeCentrale.C4PlusFX, réseau, 3, 2);
        fx.NombreEvènementsBase = 2559;
        réseau.Réponses.Enqueue(Réponse(0x02, 0x10, données: new byte[] { 0, 1, 0, 1 }));
        réseau.Réponses.Enqueue(Réponse(0x02, 0xFCE8, données: Enregistrements(100)));
        réseau.Réponses.Enqueue(Réponse(0x02, 0xACF0, données: Enregistrements(200)));
        Assert.Equal(new long[] { 100, 200 }, Collecter(fx));
        Assert.Equal(1, fx.NombreEvènementsBase);
    }

    [Fact]
    public void UneLectureÉchouéeAprèsLeTourLaisseLeCurseurSurLaPremièreCaseManquante()
    {
        centrale.NombreEvènementsBase = 1530;
        réseau.Réponses.Enqueue(Réponse(0x02, 0x10, données: new byte[] { 0, 3 }));
        réseau.Réponses.Enqueue(Réponse(0x02, 0x7FD0, données: Enregistrements(1, 2)));
        Assert.Equal(new long[] { 1, 2 }, Collecter(centrale));
        Assert.Equal(1532, centrale.NombreEvènementsBase);
    }

    [Theory]
    [InlineData(TypeCentrale.C4Plus)]
    [InlineData(TypeCentrale.C4PlusIO)]
    public void DeuxBlocsChangésDUneZoneLèventSonDrapeau(TypeCentrale type)
    {
        Centrale c = CentraleProvider.GetCentrale(type, réseau, 3, 43);
        System.IO.File.Delete(@"travail\Centrale_43.imgedn");
        c.SetImagesActuelles();
        byte[] future = new byte[44272];
        future[96] = future[112] = 1;
        c.SetImageFuture(future);
        réseau.Réponses.Enqueue(Réponse(0x03, 96));
        réseau.Réponses.Enqueue(Réponse(0x03, 112));
        // The flag write (0x20) gets no answer: the flags are kept for the next update.
        Assert.False((bool)Outils.Appeler(c, "MettreAJourCentrale"));
        Assert.Equal(0x04, (int)Outils.Champ(c, "flagModif"));
    }

    // The password goes in the header at 12 on a C4, at 8 on a C1.
    [Theory]
    [InlineData(TypeCentrale.C4Plus, 12)]
    [InlineData(TypeCentrale.C1P2FX, 8)]
    public void UnMotDePasseRefuséNEntrePasDansLEntête(TypeCentrale type, int position)
    {
        Centrale c = CentraleProvider.GetCentrale(type, réseau, 3, 1);
        c.MotDePasseCentrale = new byte[] { 1, 2, 3, 4 };
        Outils.Appeler(c, "MettreAJourMotDepasse");
        Assert.Equal(new byte[4], ((byte[])Outils.Champ(c, "imageEntête")).Skip(position).Take(4));
    }

    // The SPI image of a C4PlusFX4_0 is 102940 bytes, its last block holds 28 (0x1C); that of a
    // C1P2FX is 96432 bytes, its last block holds 48 (0x30).
    [Theory]
    [InlineData(TypeCentrale.C4PlusFX4_0, 102940, 0x1C)]
    [InlineData(TypeCentrale.C1P2FX, 96432, 0x30)]
    public void LeDernierBlocSPIDéclareSaLongueur(TypeCentrale type, int tailleSPI, int dernierBloc)
    {
        Centrale c = CentraleProvider.GetCentrale(type, réseau, 3, 44);
        System.IO.File.Delete(@"travail\Centrale_44.imgedn");
        System.IO.File.Delete(@"travail\Centrale_44_SPI.imgedn");
        c.SetImagesActuelles();
        c.SetImageFuture(new byte[0xD400]);
        byte[] spi = Enumerable.Repeat((byte)0xFF, tailleSPI).ToArray();
        spi[tailleSPI - 1] = 0;
        c.SetImageFutureSPI(spi);
        Assert.False((bool)Outils.Appeler(c, "MettreAJourCentrale"));
        // The op 05 frame, unstuffed; its size byte (6) is coded with 07.
        List<byte> trame = new List<byte>();
        for (int i = 0; i < réseau.Dernière.Count - 1; i++)
        {
            byte b = (byte)réseau.Dernière[i];
            if (i > 0 && b == 0x10) { b = (byte)réseau.Dernière[++i]; if (b != 0x10) b -= 0x10; }
            trame.Add(b);
        }
        Assert.Equal(0x05, trame[7] ^ 0x0E);
        Assert.Equal(dernierBloc, trame[6] ^ 0x07);
    }

    [Fact]
    public void UnDétailDeJournalIllisibleNeReprendPasUneRéponseRejetée()
    {
        Centrale c = CentraleProvider.GetCentrale(TypeCentrale.C4PlusFX4_0, réseau, 3, 45);
        // Logbook record of type 1 (template of slot 5): its 3 reads of 128 bytes get a reply that
        // is rejected (it does not start with 05).
        ArrayList reponse = (ArrayList)Outils.Champ(c, "reponse");
        reponse.Clear();
        foreach (byte b in new byte[] { 5, 3, 0, 0, 0, 0, 12, 6, 0x10, 0x30, 0x14, 0x03, 0x15, 0x01, 0, 0, 0, 0x20, 0, 5 }) reponse.Add(b);
        for (int i = 0; i < 3; i++) réseau.Réponses.Enqueue(Enumerable.Repeat((byte)0x11, 140).ToArray());
        InfoEvènementsJB reçu = null;
        c.onEvènementsJBReceiving += (s, e) => reçu = e;
        Outils.Appeler(c, "TraiterEvènementJB", 1);
        Assert.Equal(5, reçu.IndexEmpreinte);
        Assert.Equal(new byte[384], reçu.Empreinte);
    }
}
