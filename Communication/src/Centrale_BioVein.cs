/*
 * Drives one BioVein unit over the shared Réseau link, on top of the generic C1P2FX base,
 * overriding event collection and command sending. CollecterEvènements compares the unit's event
 * counters with saved baselines and reads new 14-byte records from a circular memory area. Each
 * frame goes to TraiterEvènement, which decodes it into InfoEvènements and raises one event per
 * record. EnvoyerCommandes works through a queue of DataRows in dsCommandes: each call either
 * settles the row sent before or sends the head row, so it must be called again and again to drain
 * the queue. Every decoder reads the reply bytes that the last Communiquer call left in the shared
 * reponse buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Data;
using TracageErreurs;

namespace Communication
{
    /// <summary>
    /// Uses the same constructor settings as Centrale_Genius (ETX 6, mapping version 0x10, an SPI
    /// image file); the overrides below are what set it apart.
    /// </summary>
    internal class Centrale_BioVein : Centrale_C1P2FXGénérique
    {
        #region CONSTRUCTEUR

        /// <summary>
        /// Reads connexion.xml from répertoireConfig on every construction; indexing
        /// Tables[0].Rows[0] throws if the file has no table or row with workingDirectory.
        /// </summary>
        public Centrale_BioVein(Réseau réseau, int adresseCentrale, int numéroCentrale)
            : base(réseau, adresseCentrale, numéroCentrale)
        {
            ETX = 6;
            this.typeCentrale = TypeCentrale.C1BioVein;

            // INITIALISATION DE VARIABLES //
            imageEntête = new byte[16];
            versionMapping = 0x10;
            VersionMinimale = 0;
            DataSet ds = new DataSet();
            ds.ReadXml(répertoireConfig + "connexion.xml");
            string workingDirectory = ds.Tables[0].Rows[0]["workingDirectory"].ToString();
            // With numéroCentrale 3 this gives <workingDirectory>\Centrale_3.imgedn, and the SPI
            // image on the next line gets the _SPI suffix.
            fichierImage = workingDirectory + "\\Centrale_" + numéroCentrale + ".imgedn";
            fichierImageSPI = workingDirectory + "\\Centrale_" + numéroCentrale + "_SPI.imgedn";
        }

        #endregion

        #region COLLECTE EVENEMENT

        /// <summary>
        /// Nothing is read unless the total or the second counter differs from the baselines saved
        /// after the last complete collection, and the baselines only move once every record of the
        /// batch has been read.
        /// </summary>
        protected override void CollecterEvènements()
        {
            // The ring spans 0x467A0 - 0x244C0 = 140000 bytes, exactly 10000 records of 14 bytes,
            // which matches the 10000-record counts used below.
            int débutMémoireEvènements = 0x244C0;
            int finMémoireEvènements = 0x467A0;
            bool flagRécupérerEvènement=false;
            // Reads the counter block at 0x20. The payload starts at reponse[8]: bytes 8-9 are a
            // big-endian total, byte 10 a one-byte counter and byte 11 the dongle flag.
            if (!Communiquer(0, 0x20, "", 6 + 1, 3))
                return;
            int nbEvènementsTotal = (byte)reponse[8] * 256 + (byte)reponse[9];
            int nbEvènementsRestant = (byte)reponse[10];
            // A zero byte 11 while a dongle is known clears the static Réseau.ValeurDongle and
            // notifies listeners; the estDongleDétecté flag keeps this to one notification.
            if (estDongleDétecté && (byte)reponse[11] == 0)
            {
                estDongleDétecté = false;
                Communication.Réseau.ValeurDongle = 0;
                this.DéclencherOnDongleDétection(Communication.Réseau.ValeurDongle);
            }
            if ((this.compteurEvènementsBase != nbEvènementsRestant)
                || (this.nombreEvènementsBase != nbEvènementsTotal))
            {
                // A changed second counter switches to reading the whole ring, starting at the
                // slot given by the total; otherwise only the growth of the total is read.
                if (nbEvènementsRestant != this.compteurEvènementsBase)
                {
                    flagRécupérerEvènement = true;
                }
                int nbEvènementsÀLire = 0;
                int nbEvènementsLus = 0;
                if (nbEvènementsTotal >= this.nombreEvènementsBase)
                {
                    if (flagRécupérerEvènement)
                    {
                        nbEvènementsLus = nbEvènementsTotal;
                        nbEvènementsÀLire = 10000;
                    }
                    else
                    {
                        // Example: baseline 100, total 105, counter unchanged, so reading starts
                        // at slot 100 (0x244C0 + 1400) and covers 5 records.
                        nbEvènementsLus = this.nombreEvènementsBase;
                        nbEvènementsÀLire = nbEvènementsTotal - this.nombreEvènementsBase;
                    }
                }
                else
                {
                    // A total below the baseline with an unchanged counter returns without reading
                    // or updating the baselines, so the same comparison repeats on the next poll.
                    if (!flagRécupérerEvènement)
                    {
                        return;
                    }
                    nbEvènementsLus = this.nombreEvènementsBase;
                    // The total has wrapped. With baseline 9990 and total 5 this gives 10000 -
                    // 9985 = 15 records: slots 9990-9999, then slots 0-4 after the position wraps.
                    nbEvènementsÀLire = 10000 - (this.nombreEvènementsBase - nbEvènementsTotal);
                }
                // A start slot of 10000 or more puts the position at or past the ring end, and the
                // loop below then resets it to the ring start.
                int posMemoire = nbEvènementsLus * 14 + débutMémoireEvènements;
                while (nbEvènementsÀLire != 0)
                {
                    // Checked before each read; a frame stops at the end of the buffer, so the
                    // position is only wrapped between frames.
                    if (posMemoire >= finMémoireEvènements)
                    {
                        posMemoire = débutMémoireEvènements;
                    }
                    // Caps each frame at 9 records (126 bytes, within the byte length argument)
                    // and at the records left before the ring end. For example, at 0x467A0 - 28
                    // only 2 records fit.
                    int nbEvtsTrame = Math.Min(9, (finMémoireEvènements - posMemoire) / 14);

                    // Non-USB links batch records; the USB branch reads a single 14-byte record
                    // per frame.
                    if (réseau.TypeRéseau != TypeRéseau.USB)
                    {
                        if (nbEvènementsÀLire > nbEvtsTrame)
                        {
                            // Any failed read returns at once and leaves the baselines as they
                            // were, so the next poll reads the same range again.
                            if (!Communiquer(4, posMemoire, "", (byte)(nbEvtsTrame * 14), 3))
                                return;
                            statutCentrale = StatutCentrale.Collecte;
                            this.DéclencherOnStatutChange();
                            nbEvènementsÀLire -= nbEvtsTrame;
                            posMemoire += nbEvtsTrame * 14;
                            this.TraiterEvènement(nbEvtsTrame);
                        }
                        else
                        {
                            if (!Communiquer(4, posMemoire, "", (byte)(nbEvènementsÀLire * 14), 3))
                                return;
                            statutCentrale = StatutCentrale.Collecte;
                            this.DéclencherOnStatutChange();
                            this.TraiterEvènement(nbEvènementsÀLire);
                            nbEvènementsÀLire = 0;
                        }
                    }
                    else
                    {
                        if (!Communiquer(4, posMemoire, "", 14, 3))
                            return;
                        statutCentrale = StatutCentrale.Collecte;
                        this.DéclencherOnStatutChange();
                        posMemoire += 14;
                        nbEvènementsÀLire--;
                        this.TraiterEvènement(1);
                    }
                }
                // Saves the baselines only after the whole batch has been read, then tells
                // listeners that the batch is done.
                this.nombreEvènementsBase = nbEvènementsTotal;
                this.compteurEvènementsBase = nbEvènementsRestant;
                this.DéclencherOnEvènementsReceived();
            }
            // Reached when nothing changed or after a full read; every early return above skips
            // this reset.
            if (statutCentrale != StatutCentrale.Nominal)
            {
                statutCentrale = StatutCentrale.Nominal;
                this.DéclencherOnStatutChange();
            }
        }

        #endregion

        #region COMMANDES

        /// <summary>
        /// Each call does exactly one thing. While drCommande still points at a live queued row, it
        /// settles that previously sent command and returns. Otherwise it sends the head of
        /// dsCommandes.Tables[0] and keeps that row in drCommande.
        /// </summary>
        public override void EnvoyerCommandes()
        {
            // Sends nothing while an initialisation is requested or its iterations are still
            // running, or when the queue is empty.
            if (estInitialisationDemandée
                || itérationPourInitialisation > 0
                || dsCommandes.Tables[0].Rows.Count == 0)
                return;
            string commande = "";

            if (drCommande != null)
            {
                // A row already detached or deleted skips the settling step, and the current head
                // row is sent instead.
                if (drCommande.RowState != DataRowState.Detached && drCommande.RowState != DataRowState.Deleted)
                {
                    // When the status check is on, the row is kept only while the last status is 2
                    // and fewer than three failures have been counted; without the check it is
                    // dropped at once. Dropping a row records its IndexCommande, clears the
                    // in-progress flag and raises OnCommandeEmise.
                    if ((this.VérifierStatutCommande && (this.statutDernièreCommande != 2 || compteurCommandeEchec == 3))
                        || !this.VérifierStatutCommande)
                    {
                        dernierIndexCommande = int.Parse(drCommande["IndexCommande"].ToString());
                        dsCommandes.Tables[0].Rows.Remove(drCommande);
                        drCommande = null;
                        this.estCommandeCentraleEnCours = false;
                        this.DéclencherOnCommandeEmise();
                        this.compteurCommandeEchec = 0;
                    }
                    else
                    {
                        this.compteurCommandeEchec++;
                    }
                    // If the check was on, it is switched off here, and command 1 sends a single
                    // 00 byte to address 0x27.
                    if (this.VérifierStatutCommande)
                    {
                        this.VérifierStatutCommande = false;
                        this.Communiquer(1, 0x27, 0.ToString("x02"), 1, 3);
                    }
                    // Resetting the status to 0 and returning means the next call, not this one,
                    // sends the following row. An empty queue puts the unit back to Nominal.
                    this.statutDernièreCommande = 0;
                    if (dsCommandes.Tables[0].Rows.Count > 0)
                    {
                        this.estCommandeCentraleEnCours = true;
                    }
                    else
                    {
                        this.statutCentrale = StatutCentrale.Nominal;
                        this.DéclencherOnStatutChange();
                    }
                    return;
                }
            }
            // A send that fails lets the row go, so the next call sends it again.
            drCommande = dsCommandes.Tables[0].Rows[0];

            // Pour envoyer par rapport à la centrale //
            byte[] encoded = System.Text.Encoding.Default.GetBytes(drCommande["commande"].ToString());
            // Hex-encodes the command text in the system default code page, two characters per
            // byte, so commande.Length / 2 is its length in bytes; "AB" becomes 4142.
            foreach (byte b in encoded)
            {
                commande += b.ToString("x02");
            }

            // Only types 12 and 2 take the number from IndexBadge; every other type uses
            // IndexBadgeBio. Of the cases below, only case 3 tests this number.
            int typeCommande = int.Parse(drCommande["typeCommande"].ToString());
            long numBadge = 0;
            if (typeCommande != 12 && typeCommande != 2)
            {
                numBadge = long.Parse(drCommande["IndexBadgeBio"].ToString());
            }
            else
            {
                numBadge = long.Parse(drCommande["IndexBadge"].ToString());
            }
            
            // Parsed for every command type, so IndexBadge must hold an integer even when only the
            // biometric index is used; otherwise int.Parse throws out of this method.
            int codeBadge = int.Parse(drCommande["IndexBadge"].ToString());
            // image c1+ pour bio vein
            int memoireUser = 0;
            // memoire image bio vein = 400 octets = 200 mots
            int memoireBio = 0x467A0;
            switch (typeCommande)
            {
                case 3:	// Envoi de badge seul => SINON IRT "ENVOYER CODE BADGE" issu des messages envoi code badge 
                    // A badge number of 0 sends nothing but still reaches the in-progress flag at
                    // the end, so the next call settles the row as if it had been sent.
                    if (numBadge != 0 && !Communiquer(0x18, memoireUser, commande, (byte)(commande.Length / 2), 3))
                    {
                        drCommande = null;
                        return;
                    }
                    break;
                case 12:
                    // Turns on the status check, so the settling call looks at
                    // statutDernièreCommande before it drops the row. The badge goes out as four
                    // hex digits: codeBadge 300 gives 012c.
                    this.VérifierStatutCommande = true;
                    // SI IRT "EFFACER CODE BADGE" issu des messages effacer code badge
                    if (!Communiquer(0x25, memoireUser, codeBadge.ToString("x04"), 2, 3))
                    {
                        drCommande = null;
                        return;
                    }
                    break;

                case 8:   // Envoi d'une empreinte  3*128 + 16 octets
                {
                    this.VérifierStatutCommande = true;
                    byte[] tableauEmpreinteBio = new byte[400];
                    // codeBadge 2 selects the second template column and any other value the
                    // first; the 400-byte array created above is replaced by the encoded text.
                    if (codeBadge == 2)
                    {
                         tableauEmpreinteBio = System.Text.Encoding.Default.GetBytes(drCommande["EmpreinteBioVein2"].ToString());
                    }
                    else
                    {
                         tableauEmpreinteBio = System.Text.Encoding.Default.GetBytes(drCommande["EmpreinteBioVein1"].ToString());
                    }

                    String cmdEmpreinteBio = "";
                    // Text longer than 400 bytes ends the call without sending anything and
                    // without clearing drCommande.
                    if (tableauEmpreinteBio.Length > 400)
                        return;
                    for (int i = 0; i < tableauEmpreinteBio.Length; ++i)
                    {
                        cmdEmpreinteBio += tableauEmpreinteBio[i].ToString("x02");
                    }
                    // L'image c1+ de BioVein prend 400 octets
                    for (; cmdEmpreinteBio.Length < 800; cmdEmpreinteBio += "0");
                    string morceauEmpreinte;
                    // Sends the template as three 128-byte frames (256 hex characters each) at
                    // memoireBio, +128 and +256, then the last 16 bytes at +384: 3 × 128 + 16 =
                    // 400.
                    for (int i = 0; i < 3; ++i)
                    {
                        morceauEmpreinte = cmdEmpreinteBio.Substring(256 * i, 256);
                        if (!Communiquer(0x05, memoireBio + i * 128, morceauEmpreinte, 128, 3))
                        {
                            drCommande = null;
                            return;
                        }
                    }
                    morceauEmpreinte = cmdEmpreinteBio.Substring(768, 32);
                    if (!Communiquer(0x05, memoireBio + 384, morceauEmpreinte, 16, 3))
                    {
                        drCommande = null;
                        return;
                    }
                    // Pour erreur temps réponse
                    int timeout = réseau.TimeOut;
                    réseau.TimeOut = 10 * 1000;
                    if (!Communiquer(0x21, memoireUser, commande, (byte)(commande.Length / 2), 3))
                    {
                        réseau.TimeOut = timeout;
                        drCommande = null;
                        return;
                    }
                    réseau.TimeOut = timeout;

                    break;
                }
                default:
                    break;
            }

            // Reached after a successful send, and also for case 3 with badge 0 and for unknown
            // types, where nothing was sent; in every case the next call settles the row.
            this.estCommandeCentraleEnCours = true;
        }

        #endregion

        #region TRAITEMENT DES EVENEMENTS

        /// <summary>
        /// Decodes NbEvt records of 14 bytes from reponse[8] onward, so it must run straight after
        /// the Communiquer that read them, before any other exchange overwrites reponse.
        /// </summary>
        private void TraiterEvènement(int NbEvt)
        {
            statutCentrale = StatutCentrale.Collecte;
            DéclencherOnStatutChange();

            try
            {
                string evenements;
                evenements = "";
                // Builds two uppercase hex characters per byte, 28 per record, which is what the
                // loop below consumes on each pass.
                for (int i = 0; i < NbEvt * 14; ++i)
                    evenements += ((byte)reponse[(i + 8)]).ToString("X02");
                // Record layout: bytes 0-2 are hour, minute and second, bytes 3-5 day, month and
                // two-digit year, byte 6 the reader, byte 7 the nature, and bytes 8-9 the badge
                // (low byte, then high); bytes 10-13 are skipped. Date and time bytes are copied
                // as their hex text, so 0x09 becomes "09", and the result takes the form
                // "#20YY-MM-DD hh:mm:ss#".
                while (evenements != "")
                {
                    // Lecture de la nature
                    int nature = int.Parse(evenements.Substring(14, 2), System.Globalization.NumberStyles.HexNumber);
                    // Lecture du numéro de badge
                    string badgeEvt = evenements.Substring(18, 2) + evenements.Substring(16, 2);
                    // Badge bytes 0x34 then 0x12 give the text 1234, which reads as hex 4660.
                    long numéroBadge = long.Parse(badgeEvt, System.Globalization.NumberStyles.HexNumber);
                    // Lecture de la date
                    string dateEvt = "#20" + evenements.Substring(10, 2) + "-" + evenements.Substring(8, 2) + "-"
                        + evenements.Substring(6, 2) + " " + evenements.Substring(0, 2) + ":"
                        + evenements.Substring(2, 2) + ":" + evenements.Substring(4, 2) + "#";
                    // Lecture du lecteur
                    int lecteur = int.Parse(evenements.Substring(12, 2), System.Globalization.NumberStyles.HexNumber);
                    // Lecture de l'heure
                    string heure = "#" + evenements.Substring(0, 2) + ":" + evenements.Substring(2, 2) + ":"
                        + evenements.Substring(4, 2) + "#";
                    // The badge goes through int.Parse of its own text; a 16-bit value always
                    // fits.
                    InfoEvènements infoEvt = new InfoEvènements(dateEvt, lecteur, ConvertirNatureEvènement(nature),
                        int.Parse(numéroBadge.ToString()), heure);
                    this.DéclencherOnEvènementReceiving(infoEvt);
                    evenements = evenements.Substring(28);
                }
            }
            catch (Exception e)
            {
                // A parse failure stops the rest of the frame. Events already raised stay raised,
                // and the caller still moves its memory position forward.
                TraceErreur.TracerErreur(e);
            }
        }

        #endregion

        #region CONVERSION NATURE EVENEMENT

        /// <summary>
        /// Maps the unit's nature codes to the application's codes. Codes 2 and 12 both give 3, 74
        /// and 75 pass through unchanged, and any code not listed gives -1.
        /// </summary>
        protected int ConvertirNatureEvènement(int nature)
        {
            switch (nature)
            {
                case 0:
                    return 0;
                case 1:
                    return 1;
                case 2:
                    return 3;
                case 3:
                    return 4;
                case 4:
                    return 5;
                case 5:
                    return 6;
                case 6:
                    return 7;
                case 7:
                    return 8;
                case 8:
                    return 18;
                case 9:
                    return 73;
                case 10:
                    return 30;
                case 11:
                    return 34;
                case 12:
                    return 3;
                case 13:
                    return 63;
                case 14:
                    return 64;
                case 15:
                    return 65;
                case 16:
                    return 66;
                case 17:
                    return 21;
                case 18:
                    return 22;
                case 19:
                    return 23;
                case 20:
                    return 57;
                case 40:
                    return 9;
                case 41:
                    return 10;
                case 42:
                    return 11;
                case 43:
                    return 12;
                case 44:
                    return 13;
                case 45:
                    return 14;
                case 46:
                    return 15;
                case 47:
                    return 16;
                case 48:
                    return 17;
                case 49:
                    return 19;
                case 50:
                    return 29;
                case 70:
                    return 24;
                case 71:
                    return 25;
                case 72:
                    return 38;
                case 73:
                    return 39;
                // Biovein lecture exacte
                case 74:
                    return 74;
                // Biovein lecture aléatoire
                case 75:
                    return 75;
                case 76:
                    return 69;
                default:
                    return -1;
            }
        }

        #endregion
    }
}
