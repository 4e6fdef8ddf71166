using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Communication;
using MappingServiceBdd;
using Xunit;

/// <summary>
/// Configuration images: each builder on the site of tests/Images.sql, called as the service
/// calls it (a new Mappage per build), then the push of an image to the panel stand-in.
/// </summary>
public class ImagesTests
{
    private readonly DataAccess.DataAccess da;

    public ImagesTests()
    {
        da = Serveurs.Base("Site");
        foreach (string lot in Regex.Split(File.ReadAllText(Path.Combine(Serveurs.Racine, "tests/Images.sql")), @"^GO\s*$", RegexOptions.Multiline))
            if (lot.Trim() != "") da.ExecuteNonQuery(lot);
        Outils.EcrireConnexion(Serveurs.ChaîneConnexion("Site"), Path.GetFullPath("travail"));
    }

    private static string Hex(byte[] image, int adresse, int n) { return BitConverter.ToString(image, adresse, n).Replace('-', ' '); }

    private static string Texte(byte[] image, int adresse, int n) { return Encoding.ASCII.GetString(image, adresse, n); }

    // C1 family (C1P2FX, Genius share the layout): badges go by command, not in the image. Time
    // range 1 at 0x4370: 8-byte head, then 40 bytes a day from Monday, Sunday's 08:00-12:00 in BCD
    // after the empty Saturday; groups of 10 bytes from 0xB270 (range of reader 1, range of reader
    // 2); labels of 16 bytes from 0xDA70, text from byte 1.
    [Theory]
    [InlineData("SetImageCentraleC1P2FX", 22)]
    [InlineData("SetImageCentraleGenius", 58)]
    public void C1P2FXEtGeniusPlacentPlagesEtGroupes(string constructeur, int centrale)
    {
        Mappage m = new Mappage();
        Outils.Appeler(m, constructeur, centrale);
        byte[] spi = m.GetImageFutureSPI();
        Assert.Equal("08 00 12 00", Hex(spi, 0x4370 + 8 + 6 * 40, 4));
        Assert.Equal("01 FF", Hex(spi, 0xB270, 2));
        Assert.Equal("FF 01", Hex(spi, 0xB27A, 2));
        Assert.Equal("Personnel", Texte(spi, 0xDA71, 9));
        Assert.Equal("Visiteurs", Texte(spi, 0xDA81, 9));
    }

    // Messages of 32 bytes by message number (line 2 after 16), an empty line left blank (FF).
    [Theory]
    [InlineData("SetImageCentraleC1P2FX", 22, 0x138B0)]
    [InlineData("SetImageCentraleGenius", 58, 80048)]
    [InlineData("SetImageCentraleNewC4PLUSFX", 20, 86464)]
    public void UnMessageÀUneLigneVideVaDansSonEmplacement(string constructeur, int centrale, int messages)
    {
        da.ExecuteNonQuery("UPDATE MessageC1P2FX SET Ligne2 = '' WHERE Centrale = " + centrale);
        da.ExecuteNonQuery("INSERT INTO MessageC1P2FX ([Message], [Centrale], [Ligne1], [Ligne2]) VALUES (2, " + centrale + ", '', 'Au revoir')");
        Mappage m = new Mappage();
        Outils.Appeler(m, constructeur, centrale);
        byte[] spi = m.GetImageFutureSPI();
        Assert.Equal("BIENVENUE", Texte(spi, messages + 32, 9));
        Assert.Equal("FF FF", Hex(spi, messages + 48, 2));
        Assert.Equal("FF FF", Hex(spi, messages + 64, 2));
        Assert.Equal("AU REVOIR", Texte(spi, messages + 80, 9));
    }

    // An empty password: the panel settings after it are written all the same (tamper flag, byte 0).
    [Theory]
    [InlineData("SetImageCentraleC1P2FX", 22)]
    [InlineData("SetImageCentraleGenius", 58)]
    [InlineData("SetImageCentraleBioVein", 49)]
    [InlineData("SetImageCentraleNewC4PLUSFX", 20)]
    public void UnMotDePasseVideLaisseÉcrireLesParamètres(string constructeur, int centrale)
    {
        da.ExecuteNonQuery("UPDATE Centrale SET MotPasse = '', EffractionBoitier = 1 WHERE Centrale = " + centrale);
        Mappage m = new Mappage();
        Outils.Appeler(m, constructeur, centrale);
        Assert.Equal(1, m.GetImageFutureSPI()[0]);
    }

    // A pending opening (remote mode 2, plus 4) is taken off by the build, no one listening here.
    [Fact]
    public void UneOuvertureSansAbonnéEstIgnorée()
    {
        da.ExecuteNonQuery("UPDATE Lecteur SET Télécommande = 6 WHERE Lecteur = 221");
        new Mappage().SetImageCentraleC1P2FX(22);
        Assert.Equal(2, da.ExecuteScalar("SELECT Télécommande FROM Lecteur WHERE Lecteur = 221"));
    }

    [Fact]
    public void NewC4PLUSFXPlacePlagesEtGroupes()
    {
        Mappage m = new Mappage();
        m.SetImageCentraleNewC4PLUSFX(20);
        byte[] spi = m.GetImageFutureSPI();
        // Ranges from 17792, groups of 18 bytes from 46208 (a range per reader 1-4), labels from 64640.
        Assert.Equal("08 00 12 00", Hex(spi, 17792 + 8 + 6 * 40, 4));
        Assert.Equal("01 FF FF FF", Hex(spi, 46208, 4));
        Assert.Equal("FF 01 FF FF", Hex(spi, 46208 + 18, 4));
        Assert.Equal("Visiteurs", Texte(spi, 64640 + 16 + 1, 9));
    }

    // Transit delays from 98816: a block of 256 bytes per destination reader (positions 1-4), the
    // delay in seconds at 2 × (source address - 1).
    [Fact]
    public void NewC4PLUSFXPlaceLeDélaiDeTransitVersLeLecteur4()
    {
        da.ExecuteNonQuery("INSERT INTO TypeLecteurCentrale (TypeLecteurCentrale, Centrale, [Position], TypeLecteur, NombreBit) VALUES (204, 20, 4, 1, 26)");
        da.ExecuteNonQuery("UPDATE TypeLecteurCentrale SET AdresseLecteur = 3 WHERE TypeLecteurCentrale = 201");
        da.ExecuteNonQuery("DELETE FROM DelaiTransit WHERE Lecteur2 = 204");
        da.ExecuteNonQuery("INSERT INTO DelaiTransit (Lecteur1, Lecteur2, Delai) VALUES (201, 204, 2)");
        try
        {
            Mappage m = new Mappage();
            m.SetImageCentraleNewC4PLUSFX(20);
            Assert.Equal("00 78", Hex(m.GetImageFutureSPI(), 98816 + 768 + 4, 2));
        }
        finally { da.ExecuteNonQuery("DELETE FROM DelaiTransit WHERE Lecteur2 = 204"); }
    }

    [Fact]
    public void BioVeinPlacePlagesEtGroupes()
    {
        Mappage m = new Mappage();
        m.SetImageCentraleBioVein(49);
        byte[] spi = m.GetImageFutureSPI();
        // One reader: ranges from 17200, groups of 3 bytes from 0xB230 (range, max counter), labels
        // from 0xBE30; group 2 has no reader here.
        Assert.Equal("08 00 12 00", Hex(spi, 17200 + 8 + 6 * 40, 4));
        Assert.Equal("01 00 00 FF", Hex(spi, 0xB230, 4));
        Assert.Equal("Personnel", Texte(spi, 0xBE31, 9));
    }

    [Fact]
    public void C4PlusFXPlaceBadgesGroupesEtPlages()
    {
        Mappage m = new Mappage();
        m.SetImageCentraleC4PlusFX(18);
        byte[] f = m.GetImageFuture();
        // The site has C4Plus panels: no FX layout. Badges from 24128: series head (type, first
        // badge, count, next), then group and range slot * 4 per badge.
        Assert.Equal("00 00 03 E9 00 02 00 00 01 04 02 04", Hex(f, 24128, 12));
        // Groups of 18 bytes from 17984: forbidden flag, then 255 per reader the group opens.
        Assert.Equal("00 FF 00", Hex(f, 17984, 3));
        Assert.Equal("00 00 FF", Hex(f, 17984 + 18, 3));
        // Range slot 1 at 3968, a byte per 10 minutes, a bit per day from Monday: 08:00-18:00 on
        // weekdays (1F), Sunday (40) until 12:00, nothing on the empty Saturday and holiday.
        Assert.Equal("00 5F 5F", Hex(f, 3968 + 47, 3));
        Assert.Equal("5F 1F", Hex(f, 3968 + 71, 2));
    }

    [Fact]
    public void C4PlusFXPrendLeLecteurDeSonClavierSurSaCentrale()
    {
        // A keypad at position 3 of panel 18 used by its reader 2; reader 1 of panel 16 uses the
        // keypad at position 3 of its own panel.
        da.ExecuteNonQuery("INSERT INTO Lecteur (Lecteur, Centrale, [Position], EstUnClavier) VALUES (183, 18, 3, 1)");
        da.ExecuteNonQuery("UPDATE Lecteur SET RessourceDigicode = 3 WHERE Lecteur IN (161, 182)");
        Mappage m = new Mappage();
        m.SetImageCentraleC4PlusFX(18);
        // Keypad block at 96: byte 14 the mask of the reader that uses it (position 2), then 192.
        Assert.Equal("02 C0", Hex(m.GetImageFuture(), 96 + 14, 2));
    }

    [Fact]
    public void C4PlusFXACinqLecteursPlaceLesCartesDesQuatrePremiers()
    {
        // Readers at positions 3 to 5; I/O card 1 of panel 18 serves reader 4.
        foreach (int p in new[] { 3, 4, 5 }) da.ExecuteNonQuery("INSERT INTO Lecteur (Lecteur, Centrale, [Position]) VALUES (18" + p + ", 18, " + p + ")");
        da.ExecuteNonQuery("DELETE FROM CarteIO WHERE CarteIO = 18");
        da.ExecuteNonQuery("DELETE FROM GroupeCarteIO WHERE CarteIO = 18");
        da.ExecuteNonQuery("INSERT INTO CarteIO (CarteIO, Centrale, Adresse) VALUES (18, 18, 1)");
        da.ExecuteNonQuery("INSERT INTO GroupeCarteIO (Groupe, CarteIO, Lecteur) VALUES (1, 18, 184)");
        Mappage m = new Mappage();
        m.SetImageCentraleC4PlusFX(18);
        // Cards from 24016, 13 bytes a reader: the 10 bits of card 1 in the last two.
        Assert.Equal("00 00 00 00 00 00 00 00 00 00 00 3F F0", Hex(m.GetImageFuture(), 24016 + 3 * 13, 13));
    }

    // C4Plus bio (SPI): a record of 34 bytes from 20000 per badge address (status, ..., badge from
    // byte 4, name from byte 18); from 0, two bytes per fingerprint code give the address.
    [Fact]
    public void C4PlusBioPlaceLesNomsDesBadgesÀEmpreinte()
    {
        da.ExecuteNonQuery("UPDATE Centrale SET ModeGestionMémoire = 1 WHERE Centrale = 18");
        da.ExecuteNonQuery("UPDATE Badge SET CodeEmpreinte = 1, Adresse = 1 WHERE Badge = 1001");
        Mappage m = new Mappage();
        Outils.Appeler(m, "SetImageCentraleC4PlusBioSPI", 18);
        byte[] spi = m.GetImageFutureSPI();
        Assert.Equal("00 03 E9", Hex(spi, 20000 + 4, 3));
        Assert.Equal("MARTIN 00", Texte(spi, 20000 + 18, 6) + " " + Hex(spi, 20000 + 24, 1));
        Assert.Equal("00 01", Hex(spi, 0, 2));
        // Without badges, the fixed area alone.
        da.ExecuteNonQuery("DELETE FROM Badge");
        m = new Mappage();
        Outils.Appeler(m, "SetImageCentraleC4PlusBioSPI", 18);
        Assert.Equal(156000, m.GetImageFutureSPI().Length);
    }

    // C4Plus and C4PlusIO: badge series (first badge on 4 bytes, count, next), then per badge the
    // rights of its group's readers (8 = reader 1, 4 = reader 2) and its range; ranges of 128 bytes
    // from 0x4000, 16 a day (Sunday after the empty Saturday); reader blocks from 0x40, of 8 bytes
    // on C4Plus (TempoCG, exit or door flag, mode, free range, TempoCP, door flag, remote, 1) and
    // 16 on C4PlusIO (mode, free range, RessCG, TempoCG, ...).
    [Theory]
    [InlineData("SetImageCentraleC4Plus", 16, 0x4C0, "03 00 00 00 00 00 00 01")]
    [InlineData("SetImageCentraleC4PlusIO", 17, 1504, "00 00 01 03 00 00 00 00 00 00 00 00 00 00 01 00")]
    public void C4PlusEtC4PlusIOPlacentBadgesGroupesEtPlages(string constructeur, int centrale, int badges, string lecteur1)
    {
        Mappage m = new Mappage();
        Outils.Appeler(m, constructeur, centrale);
        byte[] f = m.GetImageFuture();
        Assert.Equal("00 00 03 E9 00 02 00 00 08 01 04 01", Hex(f, badges, 12));
        Assert.Equal("08 00 12 00", Hex(f, 0x4000 + 6 * 16, 4));
        Assert.Equal(lecteur1, Hex(f, 0x40, lecteur1.Length / 3 + 1));
    }

    // Automatic range 1 (07:00-09:00) with an empty Saturday: Sunday's slot still 16 bytes a day on.
    [Theory]
    [InlineData("SetImageCentraleC4Plus", 16, 0x60)]
    [InlineData("SetImageCentraleC4PlusIO", 17, 384)]
    public void C4PlusEtC4PlusIOPlacentLaPlageAutomatiqueAprèsUnJourVide(string constructeur, int centrale, int plages)
    {
        da.ExecuteNonQuery("UPDATE PlageAutom SET Samedi = '' WHERE PlageAutom = 1");
        Mappage m = new Mappage();
        Outils.Appeler(m, constructeur, centrale);
        Assert.Equal("07 00 09 00", Hex(m.GetImageFuture(), plages + 6 * 16, 4));
    }

    // C4PlusIO automatism on event 8 of resources 1 and 2 with operation 1: orders of 4 bytes from
    // 288 (input, second input, operation, output resource from 64), event 8 giving an order of its
    // own (operation 4); then the automatism from 96 (index, resource, event, action, its resource,
    // tempo) on the combined order's output.
    [Fact]
    public void C4PlusIOPlaceLesOrdresDUnAutomatisme()
    {
        da.ExecuteNonQuery("UPDATE Automatisme SET Evt1 = 8, Ressource2 = 2, Evt2 = 8, Opération = 1 WHERE Automatisme = 17");
        Mappage m = new Mappage();
        m.SetImageCentraleC4PlusIO(17);
        byte[] f = m.GetImageFuture();
        Assert.Equal("01 00 04 40 02 00 04 41 40 41 01 42", Hex(f, 288, 12));
        Assert.Equal("01 42 04 01 02 05", Hex(f, 96, 6));
    }

    [Fact]
    public void C4PlusBioPlaceLecteurMessagesEtBadges()
    {
        // Panel 19 (version 48), its reader with 3 attempts, message 1 read before message 0, the
        // null-line marker, badge 1001 with a fingerprint.
        da.ExecuteNonQuery("INSERT INTO Centrale (Centrale, Réseau, Adresse, TypeCentrale, Version) VALUES (19, 1, 19, 19, 48)");
        da.ExecuteNonQuery("INSERT INTO Lecteur (Lecteur, Centrale, [Position], NombreEssais) VALUES (191, 19, 1, 3)");
        da.ExecuteNonQuery("DELETE FROM Message WHERE Centrale = 19");
        da.ExecuteNonQuery("INSERT INTO Message (Message, Centrale, Ligne1, Ligne2) VALUES (1, 19, 'Porte', '[HMN]')");
        da.ExecuteNonQuery("INSERT INTO Message (Message, Centrale, Ligne1, Ligne2) VALUES (0, 19, 'Bienvenue', 'Site')");
        da.ExecuteNonQuery("UPDATE Badge SET CodeEmpreinte = 1 WHERE Badge = 1001");
        Mappage m = new Mappage();
        m.SetImageCentraleC4PlusBio(19, 0);
        byte[] f = m.GetImageFuture();
        // Reader from 80: attempts at 95, then the remote byte (bit 7, bit 3 for the attempts).
        Assert.Equal("03 88", Hex(f, 95, 2));
        // Message 0 at 25568, its line 2 at 25616; message 1 at 25632; lines centred in 16.
        Assert.Equal("    BIENVENUE   ", Texte(f, 25568, 16));
        Assert.Equal("      SITE      ", Texte(f, 25616, 16));
        Assert.Equal("      PORTE           11111     ", Texte(f, 25632, 32));
        // Badge from 7376: 17 header bytes (version above 16), then the name in 16.
        Assert.Equal("MARTIN          ", Texte(f, 7376 + 17, 16));
    }

    // Commands of the database as the service reads them: a badge command carries the remaining
    // passes (bytes 89-90) and, for a BioVein, the vein template index (bytes 5-6), big-endian;
    // one queued initialisation is seen.
    [Fact]
    public void LesCommandesSontLuesCommeLesCentralesLesAttendent()
    {
        da.ExecuteNonQuery("INSERT INTO Badge (Badge, PassagesRestant, IndexBadgeBio) VALUES (16843009, 300, 300)");
        da.ExecuteNonQuery("INSERT INTO CommandeCentrale (typeCommande, Badge, NombreBadge, Centrale, Commande) VALUES (1, 16843009, 1, 0, '1\u0001\u0001\u0001\u0001" + new string('0', 95) + "')");
        byte[] commande = Encoding.Default.GetBytes(new Mappage().GetListeCommandes(49, 48, 49).Tables[0].Rows[0]["Commande"].ToString());
        Assert.Equal("01 2C", Hex(commande, 5, 2));
        Assert.Equal("01 2C", Hex(commande, 89, 2));
        da.ExecuteNonQuery("INSERT INTO CommandeCom (CodeOp, Centrale, Commande) VALUES (1, 22, '')");
        Assert.True(new Mappage().EstCommandeInitialisationPrésente());
    }

    [Fact]
    public void LImageEstPousséeBlocParBlocEtLeFichierÉcrit()
    {
        foreach (string fichier in Directory.GetFiles(".", "travail*Centrale_22*")) File.Delete(fichier);
        List<string> lignes = new List<string>();
        Process panneau = Serveurs.Lancer(Path.Combine(Serveurs.Racine, "stubs/Centrale/bin/Debug/net10.0/Centrale.dll"), "--tcp 10302 --panel 22:22", 10302);
        panneau.OutputDataReceived += (s, e) => { lock (lignes) lignes.Add(e.Data ?? ""); };
        // Reads back from the panel's flash (the stand-in answers in order, after the writes it
        // logged), then gives the blocks written since the last call.
        Func<string, string, string[]> relire = (adresse, octets) =>
        {
            panneau.StandardInput.WriteLine("dump 22 " + adresse + " " + (octets.Length + 1) / 3 + " flash");
            ServiceTests.Attendre(() => { lock (lignes) return lignes.Any(x => x.Contains("@00" + adresse + ": " + octets)); }, 5);
            lock (lignes)
            {
                string[] blocs = lignes.Where(x => x.Contains("write flash")).Select(x => x.Substring(x.IndexOf('@') + 1, 6)).ToArray();
                lignes.Clear();
                return blocs;
            }
        };
        try
        {
            Réseau_IP réseau = new Réseau_IP("r", 1, "127.0.0.1-10302", TypeRéseau.IP);
            réseau.OuvrirCommunication();
            Centrale c = CentraleProvider.GetCentrale(TypeCentrale.C1P2FX, réseau, 22, 22);
            c.SetImagesActuelles();
            Réseau.ValeurDongle = 1;
            c.Travailler();
            Assert.Equal(StatutCentrale.Nominal, c.StatutCentrale);

            // As ThreadCréationImage hands the image over; the next pass pushes it.
            Action pousser = () =>
            {
                Mappage m = new Mappage();
                m.SetImageCentraleC1P2FX(22);
                c.SetImageFutureSPI(m.GetImageFutureSPI());
                c.SetImageFuture(m.GetImageFuture());
                c.DemandeCréationImage = true;
                c.Travailler();
            };
            pousser();
            Assert.Contains("00DA00", relire("DA71", "50 65 72 73 6F 6E 6E 65 6C"));
            Assert.Equal(Encoding.ASCII.GetBytes("Personnel"), File.ReadAllBytes(@"travail\Centrale_22_SPI.imgedn").Skip(0xDA71).Take(9));

            // A new label: only its block goes to the panel.
            da.ExecuteNonQuery("UPDATE Groupe SET Libellé = 'Livreurs' WHERE Groupe = 2");
            pousser();
            Assert.Equal(new[] { "00DA80" }, relire("DA81", "4C 69 76 72 65 75 72 73"));
        }
        finally
        {
            Réseau.ValeurDongle = 0;
            panneau.Kill();
        }
    }
}
