/*
 * Drives a C4PlusFX unit through the generic C4Plus base, adding a second, residual memory image,
 * its own update sequence and its own event format. MettreAJourCentrale sends only the 16-byte
 * frames that differ between the current and future images and records the changed areas in
 * flagModif bits. It reports those bits with command 0x80, repeats the comparison for the residual
 * image, then updates the programming date, the header and the clock. CollecterEvènements reads
 * the event counters and pulls 8-byte records from a circular area into TraiterEvènement, which
 * builds each InfoEvènements through ConvertirNatureEvènement.
 */
using System;
using System.Windows.Forms;
using System.Data;
using TracageErreurs;

namespace Communication
{
    /// <summary>
    /// Uses the same ETX and mapping version as Centrale_C4Plus, but a minimum version of 49
    /// instead of 33, plus a residual image file.
    /// </summary>
    internal class Centrale_C4PlusFX : Centrale_C4PlusGénérique
    {	
        #region CONSTRUCTEUR

        public Centrale_C4PlusFX(Réseau réseau, int adresseCentrale, int numéroCentrale)
            : base(réseau, adresseCentrale, numéroCentrale)
        {
            this.typeCentrale = TypeCentrale.C4PlusFX;

            ETX = 3;

            // INITIALISATION DE VARIABLES //
            imageEntête = new byte[16];
            versionMapping = 0x03;
            VersionMinimale = 49;

            DataSet ds = new DataSet();
            ds.ReadXml(répertoireConfig + "connexion.xml");
            string workingDirectory = ds.Tables[0].Rows[0]["workingDirectory"].ToString();
            fichierImage = workingDirectory + "\\Centrale_" + numéroCentrale + ".imgedn";
            fichierImageRésiduelle = workingDirectory + "\\Centrale_" + numéroCentrale + "_Resid.imgedn";
        }

        #endregion

        #region MISE A JOUR

        /// <summary>
        /// Returns false at the first failed frame, leaving the status at MAJ; flagModif is a
        /// field, so bits already set stay there until a 0x80 command succeeds.
        /// </summary>
        protected override bool MettreAJourCentrale()
        {
            statutCentrale = StatutCentrale.MAJ;
            DéclencherOnStatutChange();
            // Flag bits reported to the unit can combine: a change at 0x40 sets USER and
            // FLAGRESID, 0x10 | 0x04 = 0x14.
            byte USER = 0x10, CODE = 0x20, BADGEE = 0x40, ANGLAIS = 0x80, FLAGRESID = 0x04;
            int tailleTrame = 16;
            byte[] TableauModificationBrut = new byte[tailleTrame];
            byte[] TableauModification = new byte[tailleTrame];
            int Décalage = 0;

            // Starts at offset 0x20, so this loop never compares or sends the first 32 bytes.
            // Décalage is 0, so device addresses equal image offsets.
            for (int i = 0x20; i < imageFuture.Length; i += tailleTrame)
            {
                // When exactly 16 bytes or fewer remain, the else branch sizes both buffers to
                // what is left.
                if (imageFuture.Length - i > tailleTrame)
                {
                    Array.Copy(imageActuelle, i, TableauModificationBrut, 0, tailleTrame);
                    Array.Copy(imageFuture, i, TableauModification, 0, tailleTrame);
                }
                else
                {
                    TableauModification = new byte[imageFuture.Length - i];
                    TableauModificationBrut = new byte[imageActuelle.Length - i];
                    Array.Copy(imageFuture, i, TableauModification, 0, imageFuture.Length - i);
                    Array.Copy(imageActuelle, i, TableauModificationBrut, 0, imageActuelle.Length - i);
                }
                // Unchanged frames are skipped, so an identical image sends no frame and sets no
                // flag.
                if (sontTramesDifférentes(TableauModificationBrut, TableauModification))
                {
                    string image = "";
                    for (int j = 0; j < TableauModification.Length; ++j)
                    {
                        image += TableauModification[j].ToString("X02");
                    }
                    if (!Communiquer(0x01, Décalage + i, image, (byte)tailleTrame, 3))
                        return false;
                    // Area flags: offsets below 0x50 (0x20 to 0x40) and 0x680 to 0xF7F mark
                    // residual data, and the single frames at 0x40, 0x50, 0x60 and 0x70 set USER,
                    // CODE, BADGEE and ANGLAIS.
                    if (i < 0x50)
                        flagModif |= FLAGRESID;
                    if (i == 0x40)
                        flagModif |= USER;
                    if (i == 0x50)
                        flagModif |= CODE;
                    if (i == 0x60)
                        flagModif |= BADGEE;
                    if (i == 0x70)
                        flagModif |= ANGLAIS;
                    if (i >= 0x680 && i < 0xF80)
                        flagModif |= FLAGRESID;
                    // The extra residual range depends on the unit's version: 0x5780-0x583F below
                    // version 48, 0x4580-0x463F from version 48 on.
                    if (versioncentrale < 48)
                    {
                        if (i >= 0x5780 && i < 0x5840)
                            flagModif |= FLAGRESID;
                    }
                    else if (i >= 0x4580 && i < 0x4640)
                        flagModif |= FLAGRESID;
                }
            }
            // If the flag command fails, the unit is marked disconnected; flagModif is cleared
            // only once the command succeeds.
            if (flagModif != 0)
            {
                if (!Communiquer(0x80, 0, flagModif.ToString("x02"), 01, 3))
                {
                    statutCentrale = StatutCentrale.Déconnectée;
                    DéclencherOnStatutChange();
                    return false;
                }
                flagModif = 0;
            }
            // The first loop may have shrunk both buffers for its last, partial frame, so they are
            // reset to 16 bytes before the residual pass.
            TableauModificationBrut = new byte[tailleTrame];
            TableauModification = new byte[tailleTrame];
            int Décalage2 = 0;

            // The residual image goes to device addresses from 65008 (0xFDF0) upward, while
            // Décalage2 walks the array offsets in step: array offset 16 goes to address 65024.
            for (int i = 65008; i < imageFutureRésiduelle.Length + 65008; i += tailleTrame)
            {
                if (imageFutureRésiduelle.Length - Décalage2 > tailleTrame)
                {
                    Array.Copy(imageActuelleRésiduelle, Décalage2, TableauModificationBrut, 0, tailleTrame);
                    Array.Copy(imageFutureRésiduelle, Décalage2, TableauModification, 0, tailleTrame);
                }
                else
                {
                    TableauModification = new byte[imageFutureRésiduelle.Length - Décalage2];
                    TableauModificationBrut = new byte[imageActuelleRésiduelle.Length - Décalage2];
                    Array.Copy(imageFutureRésiduelle, Décalage2, TableauModification, 0, imageFutureRésiduelle.Length - Décalage2);
                    Array.Copy(imageActuelleRésiduelle, Décalage2, TableauModificationBrut, 0, imageActuelleRésiduelle.Length - Décalage2);
                }
                if (sontTramesDifférentes(TableauModificationBrut, TableauModification))
                {
                    string image = "";
                    for (int j = 0; j < TableauModification.Length; ++j)
                    {
                        image += TableauModification[j].ToString("X02");
                    }
                    // Residual frames set no flag bits, unlike frames of the main image.
                    if (!Communiquer(0x01, Décalage + i, image, (byte)tailleTrame, 3))
                        return false;
                }
                Décalage2 += tailleTrame;
            }
            // After both passes: the programming date, then a 16-byte read at 0 whose reply
            // refreshes the header fields, then the clock. Any failure before the clock step
            // returns false.
            if (!MettreAJourDateProg())
                return false;

            if (Communiquer(0, 0, "", 16, 3))
                MajEntêteCentrale();  // Mise à jour des variables membres de la centrale affectées par la commande d'image
            else
                return false;
            MettreALheure();
            // The status is set back to MAJ after the clock step. True means every step up to the
            // header read succeeded.
            statutCentrale = StatutCentrale.MAJ;
            DéclencherOnStatutChange();
            return true;
        }

        #endregion

        #region COLLECTE EVENEMENT

        /// <summary>
        /// Follows the same baseline comparison as the BioVein unit, but with a 2560-slot ring of
        /// 8-byte records, two records per frame on every link type, and a reset of the counters
        /// when the total drops.
        /// </summary>
        protected override void CollecterEvènements()
        {
            bool flagRécupérerEvènement = false;
            // Reads six bytes at 0x10. The payload starts at reponse[6]: a big-endian total at
            // 6-7, a big-endian second counter at 8-9 and the dongle byte at 10.
            if (!Communiquer(0, 0x10, "", 6, 3))
                return;
            int nbEvènementsTotal = (byte)reponse[6] * 256 + (byte)reponse[7];
            int nbEvènementsRestant = (byte)reponse[8] * 256 + (byte)reponse[9];

            if (estDongleDétecté && (byte)reponse[10] == 0)
            {
                estDongleDétecté = false;
                Communication.Réseau.ValeurDongle = 0;
                this.DéclencherOnDongleDétection(Communication.Réseau.ValeurDongle);
            }
            if ((this.compteurEvènementsBase != nbEvènementsRestant) || (this.nombreEvènementsBase != nbEvènementsTotal))
            {
                if (nbEvènementsRestant != this.compteurEvènementsBase)
                {
                    flagRécupérerEvènement = true;
                }

                int nbEvènementsÀLire = 0;
                int nbEvènementsLus = 0;
                if (nbEvènementsTotal >= this.nombreEvènementsBase)
                {
                    // A changed second counter reads the whole ring of 2560 slots, starting from
                    // the slot given by the total.
                    if (flagRécupérerEvènement)
                    {
                        nbEvènementsLus = nbEvènementsTotal;
                        nbEvènementsÀLire = 2560;
                    }
                    else
                    {
                        nbEvènementsLus = this.nombreEvènementsBase;
                        nbEvènementsÀLire = nbEvènementsTotal - this.nombreEvènementsBase;
                    }
                }
                else
                {
                    // A total that drops while the second counter stays the same skips reading.
                    // The code writes four zero bytes over both counters at 0x10 without checking
                    // the reply, zeroes the baselines and reports the collection as done.
                    if (!flagRécupérerEvènement)
                    {
                        Communiquer(0x01, 0x10, "00000000", 4, 3);
                        this.compteurEvènementsBase = 0;
                        this.nombreEvènementsBase = 0;
                        this.DéclencherOnEvènementsReceived();
                        return;
                    }
                    nbEvènementsLus = this.nombreEvènementsBase;
                    // Example: baseline 2550 and total 6 give 2560 - 2544 = 16 records, slots
                    // 2550-2559 and then slots 0-5 after the wrap.
                    nbEvènementsÀLire = 2560 - (this.nombreEvènementsBase - nbEvènementsTotal);
                }

                // 0xFCF0 - 0xACF0 = 0x5000 = 20480 bytes, i.e. 2560 records of 8 bytes.
                int posMemoire = nbEvènementsLus * 8 + 0xACF0;

                while (nbEvènementsÀLire != 0)
                {
                    if (posMemoire >= 0xFCF0)
                        posMemoire = 0xACF0;
                    // Reads two records (16 bytes) per frame whatever the link type; the last slot
                    // (0xFCE8) is read alone, so no read runs past the end of the ring.
                    if (nbEvènementsÀLire > 2 && posMemoire < 0xFCE8)
                    {
                        if (!Communiquer(0, posMemoire, "", 16, 3))
                            return;
                        statutCentrale = StatutCentrale.Collecte;
                        this.DéclencherOnStatutChange();
                        nbEvènementsÀLire -= 2;
                        posMemoire += 16;
                        this.TraiterEvènement(2);
                    }
                    else
                    {
                        // Example: with 3 records left at 0xFCE8, only one (8 bytes) is read, the
                        // position reaches 0xFCF0 and wraps; with 2 left at 0xFCE0, both come in a
                        // single 16-byte frame.
                        int nombre = posMemoire < 0xFCE8 ? nbEvènementsÀLire : 1;
                        if (!Communiquer(0, posMemoire, "", (byte)(nombre * 8), 3))
                            return;
                        statutCentrale = StatutCentrale.Collecte;
                        this.DéclencherOnStatutChange();
                        this.TraiterEvènement(nombre);
                        nbEvènementsÀLire -= nombre;
                        posMemoire += nombre * 8;
                    }
                }

                // Saves the baselines only after the whole batch has been read; an early return
                // leaves them unchanged, so the next poll reads the same range again.
                this.nombreEvènementsBase = nbEvènementsTotal;
                this.compteurEvènementsBase = nbEvènementsRestant;
                this.DéclencherOnEvènementsReceived();
            }
        }

        /// <summary>
        /// Decodes NbEvt 8-byte records from reponse[6] onward, 16 hex characters each, consuming
        /// the text until it is empty. A parse failure is traced and drops the rest of the frame.
        /// </summary>
        protected void TraiterEvènement(int NbEvt)
        {
            try
            {
                string evenements;
                evenements = "";
                for (int i = 0; i < NbEvt * 8; ++i)
                    evenements += ((byte)reponse[(i + 6)]).ToString("X02");
                while (evenements != "")
                {
                    //Lecture de la date
                    string date = evenements.Substring(0, 8);
                    // Bytes 0-3 are a big-endian count of seconds added to the DateTime(2000, 1,
                    // 1) base; 3600 gives one o'clock on that base day.
                    long date_seconde = int.Parse(date, System.Globalization.NumberStyles.HexNumber);
                    TimeSpan ts = new TimeSpan(date_seconde * TimeSpan.TicksPerSecond);
                    DateTime d = new DateTime(2000, 1, 1);
                    DateTime newdate = d.Add(ts);
                    // The "T" format uses the current culture's long time pattern, so both the
                    // date text and the heure text depend on the machine's culture settings.
                    date = newdate.ToString("yyyy-MM-dd");
                    date = date + " " + newdate.ToString("T");
                    // Lecture de l'heure
                    string heure = newdate.ToString("T");

                    // Lecture de l'identifiant clavier
                    string identifiant = evenements.Substring(8, 2);
                    // Byte 4 packs the nature into its low 6 bits and the keypad identifier minus
                    // 1 into its top 2 bits: 0xC5 gives nature 5 and identifier 4.
                    int nature = byte.Parse(identifiant, System.Globalization.NumberStyles.HexNumber) & 0x3f;
                    int identifiantclavier = (byte.Parse(identifiant, System.Globalization.NumberStyles.HexNumber) / 0x40) + 1;

                    // Lecture du numero de badge
                    string numbadge = evenements.Substring(10, 2) + evenements.Substring(12, 2) + evenements.Substring(14, 2);
                    // Bytes 5-7 form a big-endian 24-bit badge number, at most 16777215, so the
                    // int conversion below fits.
                    long numerobadge = long.Parse(numbadge, System.Globalization.NumberStyles.HexNumber);

                    InfoEvènements infoEvt = new InfoEvènements("#" + date + "#", identifiantclavier,
                        ConvertirNatureEvènement(nature), int.Parse(numerobadge.ToString()), "#" + heure + "#");
                    this.DéclencherOnEvènementReceiving(infoEvt);

                    evenements = evenements.Substring(16);
                }
            }
            catch (Exception e)
            {
                TraceErreur.TracerErreur(e);
            }
        }

        #endregion

        #region CONVERSION NATURE EVENEMENT

        /// <summary>
        /// Converts the 6-bit nature to the application's code. Several device codes share a result
        /// (16 and 37 give 33, 19 and 42 give 55), and codes not listed give -1.
        /// </summary>
        protected int ConvertirNatureEvènement(int nature)
        {
            switch (nature)
            {
                case 0:
                    return 0;
                case 1:
                    return 37;
                case 2:
                    return 1;
                case 3:
                    return 2;
                case 4:
                    return 3;
                case 5:
                    return 4;
                case 6:
                    return 5;
                case 7:
                    return 6;
                case 8:
                    return 7;
                case 9:
                    return 8;
                case 10:
                    return 18;
                case 11:
                    return 20;
                case 12:
                    return 26;
                case 13:
                    return 27;
                case 14:
                    return 30;
                case 15:
                    return 31;
                case 16:
                    return 33;
                case 17:
                    return 34;
                case 18:
                    return 35;
                case 19:
                    return 55;
                case 20:
                    return 9;
                case 21:
                    return 10;
                case 22:
                    return 11;
                case 23:
                    return 12;
                case 24:
                    return 13;
                case 25:
                    return 14;
                case 26:
                    return 15;
                case 27:
                    return 16;
                case 28:
                    return 17;
                case 29:
                    return 19;
                case 30:
                    return 21;
                case 31:
                    return 22;
                case 32:
                    return 23;
                case 33:
                    return 28;
                case 34:
                    return 29;
                case 35:
                    return 32;
                case 36:
                    return 36;
                case 37:
                    return 33;

                case 42:
                    return 55;
                case 50:
                    return 24;
                case 51:
                    return 25;
                case 52:
                    return 38;
                case 53:
                    return 39;
                case 54:
                    return 40;
                case 55:
                    return 41;
                case 56:
                    return 42;
                case 57:
                    return 43;
                case 59:
                    return 58;
                case 60:
                    return 60;
                case 61:
                    return 61;
                case 62:
                    return 62;
                case 63:
                    return 63;
                case 64:
                    return 64;
                case 65:
                    return 65;
                case 66:
                    return 66;
                case 67:
                    return 67;
                case 68:
                    return 68;
                case 69:
                    return 69;
                default:
                    return -1;
            }
        }

        #endregion
    }
}
