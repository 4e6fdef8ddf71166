/*
 * Implements the C4Plus protocol shared by the C4Plus panel variants: framing with an XOR
 * checksum, connection checks, event history collection and EEPROM image updates. Every exchange
 * goes through Communiquer, and its reply in reponse is read right after the call. Connecter reads
 * the 16-byte header at address 0 and checks it against imageEntête. MettreAJourDateProg,
 * MettreAJourMotDepasse and MajEntêteCentrale keep imageEntête in step with the panel.
 * CollecterEvènements walks the circular history from the nombreEvènementsBase cursor and hands
 * each batch to TraiterEvènement. MettreAJourCentrale writes the changed blocks of imageFuture,
 * then a flag byte, the programming date and the clock.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using TracageErreurs;

namespace Communication
{
    public abstract class Centrale_C4PlusGénérique : Centrale
    {
        /// <summary>
        /// Sizes used when no image file exists or when ReparamétrerCentrale resets the images.
        /// </summary>
        private const int TAILLE_IMAGE = 44272;
        private const int TAILLE_IMAGE_RESIDUELLE = 528;
        public Centrale_C4PlusGénérique(Réseau réseau, int adresseCentrale, int numéroCentrale) : base( réseau, adresseCentrale, numéroCentrale) { }

        protected override void CalculerCRC(System.Collections.ArrayList commande)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        protected override void CalculerCRC(string commande)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        protected override int CalculerCRC16(string commande)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Reads 6 bytes at address 16 to get the panel's event counter from reponse[6..7], high
        /// byte first (0x01, 0x2C gives 300). It then fetches every record between the local cursor
        /// nombreEvènementsBase and that counter. Each read is parsed at once by TraiterEvènement,
        /// because the next Communiquer replaces reponse.
        /// </summary>
        protected override void CollecterEvènements()
        {
            if (!Communiquer(0, 16, "", 6, 3))
                    return;

            int NbEvent = (byte)this.reponse[6] * 256 + (byte)this.reponse[7];
            // Only an already detected dongle is watched: a zero in reponse[10] clears the flag,
            // resets the network-wide Réseau.ValeurDongle and raises the dongle event with that
            // value.
            if (estDongleDétecté)
            {
                if ((byte)this.reponse[10] == 00)
                {
                    estDongleDétecté = false;
                  // déclenche un évènement ici pour informer l'affichage que le dongle est retiré
                     Réseau.ValeurDongle = 0;
                    this.DéclencherOnDongleDétection(Communication.Réseau.ValeurDongle);
                }

            }
            // Refreshed on every collection from reponse[4..5], high byte first, even when no new
            // event is waiting.
            this.CodeInstallateur = (byte)this.reponse[4] * 256 + (byte)this.reponse[5];

            // Equal counters mean nothing new, so no record is read and no event is raised.
            if (this.nombreEvènementsBase != NbEvent)
            {
                int total, index;

                if (NbEvent >= this.nombreEvènementsBase)
                {
                    index = this.nombreEvènementsBase;
                    total = NbEvent - this.nombreEvènementsBase; //On lit le nb d'evt nécessaire pour renvoyer le nb total d'evt demandé depuis le curseur local
                }
                else
                { //Il y a eu un tour de roue
                    // The history holds 1536 records of 8 bytes, from 0x5000 to 0x7FFF. Example:
                    // cursor 1530 and counter 4 give total = 1536 - 1526 = 10, which covers
                    // records 1530-1535 and then 0-3.
                    index = this.nombreEvènementsBase;
                    total = (1536 - (this.nombreEvènementsBase - NbEvent));   //On lit aussi le nb d'evt nécessaire pour renvoyer le nb total d'evt histo depuis le curseur local et vers la fin du tour de roue
                }
                // Record n sits at 0x5000 + 8n, so cursor 1530 gives 0x7FD0.
                int adresseIndex = index * (8) + 0x5000;

                // Tracing the wrap example: double reads at 0x7FD0, 0x7FE0 and 0x7FF0 bring the
                // address to 0x8000, which goes back to 0x5000. A double read there and a final
                // one through the else branch with nombre = 2 finish records 0-3.
                while (total != 0)
                {
                    //N1 :+0x5000, N2 :+0x5008, N3 :+0x5010 ...
                   if (adresseIndex >= 0x7FFF)
                        adresseIndex = 0x5000;

                    // More than two records left: read 16 bytes (two records). Otherwise read only
                    // total * 8 bytes so no stale record is processed; the last slot (0x7FF8) is
                    // read alone, so no read runs past the end of the history.
                    if (total > 2 && adresseIndex < 0x7FF8)
                    {
                        if (!this.Communiquer(0, adresseIndex, "", 16, 3))
                        {
                            // On failure the cursor moves only past the records already read, so
                            // the next collection resumes from the first missing one (modulo 1536
                            // after a wrap).
                            this.nombreEvènementsBase = (NbEvent - total + 1536) % 1536;
                            // Worked resume cursor: counter 4 with 6 records still missing gives
                            // (4 - 6 + 1536) % 1536 = 1534. Listeners are still told about the
                            // events delivered before the failure.
                            this.DéclencherOnEvènementsReceived();
                            return;
                        }
                        else
                        {
                            // The status moves to Collecte only after a successful read, so a
                            // collection with nothing new never raises it.
                            statutCentrale = StatutCentrale.Collecte;
                            this.DéclencherOnStatutChange();
                            total -= 2;
                            adresseIndex += 16;
                            this.TraiterEvènement(2);
                        }
                    }
                    else
                    {
                        // A record at 0x7FF8 is always read alone and the next pass wraps to
                        // 0x5000. For example, cursor 1535 lands here with nombre = 1 even when
                        // total is larger.
                        int nombre = adresseIndex < 0x7FF8 ? total : 1;
                        if (!this.Communiquer(0, adresseIndex, "", (byte)(nombre * 8), 3))
                        {
                            this.nombreEvènementsBase = (NbEvent - total + 1536) % 1536;
                            this.DéclencherOnEvènementsReceived();
                            return;
                        }
                        else
                        {
                            statutCentrale = StatutCentrale.Collecte;
                            this.DéclencherOnStatutChange();
                            this.TraiterEvènement(nombre);
                            total -= nombre;
                            adresseIndex += nombre * 8;
                        }
                    }
                }

                // The cursor reaches the panel counter only once every record has been read and
                // parsed.
                this.nombreEvènementsBase = NbEvent;
                this.DéclencherOnEvènementsReceived();
            }
        }

        /// <summary>
        /// Decodes NbEvt 8-byte records from reponse, starting at offset 6, and raises one event
        /// per record. Layout: bytes 0-3 are seconds since 2000-01-01 (big-endian), byte 4 holds
        /// zone and nature, and bytes 5-7 hold a 24-bit code. An exception stops the batch and is
        /// traced; events already raised for earlier records stay raised.
        /// </summary>
        protected void TraiterEvènement(int NbEvt)
        {
            try
            {
                string stDatas = "";
                int i;
                // Each byte becomes two uppercase hex digits, so one record is 16 characters and
                // the loop below consumes 16 per pass.
                for (i = 0; i < NbEvt * 8; i++)
                    stDatas += ((byte)this.reponse[i + 6]).ToString("X02");




                while (stDatas != "")
                {
                    //Récupération de l'heure
                    string stDate = stDatas.Substring(0, 8);
                    Int64 intDate = Int32.Parse(stDate, System.Globalization.NumberStyles.HexNumber);

                    // Example: 0x00015180 = 86400 seconds gives 2000-01-02 00:00:00. This is the
                    // same epoch MettreAJourDateProg uses when it writes the programming date.
                    TimeSpan tspSpan = new TimeSpan(intDate * TimeSpan.TicksPerSecond);
                    DateTime dateDepart = new DateTime(2000, 1, 1);

                    DateTime dt = dateDepart.Add(tspSpan);
                    stDate = dt.ToString("yyyy-MM-dd");
                    // The long time pattern follows the current culture, and both strings are
                    // wrapped in # when the event is built.
                    stDate += ' ' + dt.ToString("T");

                    String HeurePourAffichage = dt.ToString("T");

                    //Récuperation de la Zone et de la nature
                    string ztstdat;
                    ztstdat = stDatas.Substring(8, 2);
                    // Example: byte 0x45 gives zone 2 (0x40 >> 5) and nature 5 (0x45 & 0x1F).
                    int Zone = (byte.Parse(ztstdat, System.Globalization.NumberStyles.HexNumber) & 0xE0) >> 5; //On masque la zone pour ne récupérer que les 3 bits de poids forts
                    int Nature = byte.Parse(ztstdat, System.Globalization.NumberStyles.HexNumber) & 0x1F;	    //On masque la nature pour ne récupérer que les 5 bits de poids faibles

                    //Récupération du code
                    string stCode = stDatas.Substring(10, 2) + stDatas.Substring(12, 2) + stDatas.Substring(14, 2);
                    long lgCode;
                    // Six hex digits cap the code at 0xFFFFFF, so it fits in an int for the
                    // int.Parse below.
                    lgCode = Int64.Parse(stCode, System.Globalization.NumberStyles.HexNumber);

                    //On converti la nature de l'evt c4 plus en nature c4fx
                    Nature = Nature == 26 ? 0 : Nature;
                    Nature = Nature == 27 ? 52 : Nature;


                    InfoEvènements evt = new InfoEvènements("#" + stDate + "#", Zone, Nature, int.Parse(lgCode.ToString()), "#" + HeurePourAffichage + "#");
                    this.DéclencherOnEvènementReceiving(evt);

                    // Dropping the 16 characters just decoded ends the loop once all NbEvt records
                    // are done.
                    stDatas = stDatas.Substring(16);
                }
            }
            catch (Exception err)
            {
                TraceErreur.TracerErreur(err);
            }
        }


        /// <summary>
        /// Maps a panel nature code to another numbering through a fixed table. Codes 38-41, 43-49
        /// and 58, anything above 69 and negatives give -1. Some targets are shared: 19 and 42 both
        /// give 55, and 16 and 37 both give 33.
        /// </summary>
        protected int ConvertirNatureEvènement(int nature)
        {
            int retour = nature;
            switch (retour)
            {
                case 0: retour = 0; break;
                case 1: retour = 37; break;
                case 2: retour = 1; break;
                case 3: retour = 2; break;
                case 4: retour = 3; break;
                case 5: retour = 4; break;
                case 6: retour = 5; break;
                case 7: retour = 6; break;
                case 8: retour = 7; break;
                case 9: retour = 8; break;
                case 10: retour = 18; break;
                case 11: retour = 20; break;
                case 12: retour = 26; break;
                case 13: retour = 27; break;
                case 14: retour = 30; break;
                case 15: retour = 31; break;
                case 16: retour = 33; break;
                case 17: retour = 34; break;
                case 18: retour = 35; break;
                case 19: retour = 55; break;
                case 20: retour = 9; break;
                case 21: retour = 10; break;
                case 22: retour = 11; break;
                case 23: retour = 12; break;
                case 24: retour = 13; break;
                case 25: retour = 14; break;
                case 26: retour = 15; break;
                case 27: retour = 16; break;
                case 28: retour = 17; break;
                case 29: retour = 19; break;
                case 30: retour = 21; break;
                case 31: retour = 22; break;
                case 32: retour = 23; break;
                case 33: retour = 57; break;
                case 34: retour = 29; break;
                case 35: retour = 32; break;
                case 36: retour = 36; break;
                case 37: retour = 33; break;
                case 42: retour = 55; break;
                case 50: retour = 24; break;
                case 51: retour = 25; break;
                case 52: retour = 38; break;
                case 53: retour = 39; break;
                case 54: retour = 40; break;
                case 55: retour = 41; break;
                case 56: retour = 42; break;
                case 57: retour = 43; break;
                case 59: retour = 58; break;
                case 60: retour = 60; break;
                case 61: retour = 61; break;
                case 62: retour = 62; break;
                case 63: retour = 63; break;
                case 64: retour = 64; break;
                case 65: retour = 65; break;
                case 66: retour = 66; break;
                case 67: retour = 67; break;
                case 68: retour = 68; break;
                case 69: retour = 69; break;
                default: retour = -1; break;
            }
            return retour;
        }

       

        /// <summary>
        /// Reads the 16-byte header at address 0. reponse[6..21] holds it in the same order
        /// MajEntêteCentrale stores in imageEntête, so header byte k is reponse[6 + k]. Checks run
        /// in order: type, minimum version, password, then last-programming date, and the first
        /// failure sets the status and returns. Version and serial are published before the type
        /// check, so listeners see them even for a wrong type.
        /// </summary>
        protected override void Connecter()
        {
            if (this.Communiquer(0, 0, "", 16, 3))
            {
                // An empty header array is replaced by 16 zero bytes, so the comparisons with
                // imageEntête[8..15] below stay in range.
                if (this.imageEntête.Length == 0) this.imageEntête = new byte[16];

                this.versioncentrale = (byte)this.reponse[7];
                this.DéclencherOnVersionCentraleChange();

                this.numéroSérie = (byte)this.reponse[8] * 256 + (byte)this.reponse[9];
                this.DéclencherOnNuméroSérieChange();

                // reponse holds boxed bytes; ToString then Int32.Parse yields the decimal value of
                // reponse[6], which is compared with the TypeCentrale enum value.
                if ((int)this.typeCentrale != Int32.Parse(this.reponse[6].ToString()))
                {
                    statutCentrale = StatutCentrale.TypeIncompatible;
                    this.DéclencherOnStatutChange();
                    return;
                }

                if (this.versioncentrale < VersionMinimale)
                {
                    statutCentrale = StatutCentrale.VersionIncompatible;
                    this.DéclencherOnStatutChange();
                    return;
                }


                // The password check runs only when at least one of reponse[18..21] is nonzero;
                // otherwise control goes straight to the date check.
                if ((byte)this.reponse[18] != 0 || (byte)this.reponse[19] != 0 || (byte)this.reponse[20] != 0 || (byte)this.reponse[21] != 0)
                {
                    // With no local password set, the one stored in imageEntête[12..15] is adopted
                    // first and then compared. It stays in MotDePasseCentrale even when the
                    // comparison fails.
                    if (this.MotDePasseCentrale[0] == 0 && this.MotDePasseCentrale[1] == 0 && this.MotDePasseCentrale[2] == 0 && this.MotDePasseCentrale[3] == 0)
                    {
                        this.MotDePasseCentrale[0] = imageEntête[12];
                        this.MotDePasseCentrale[1] = imageEntête[13];
                        this.MotDePasseCentrale[2] = imageEntête[14];
                        this.MotDePasseCentrale[3] = imageEntête[15];

                        if (imageEntête[12] != (byte)this.reponse[18] || imageEntête[13] != (byte)this.reponse[19] || imageEntête[14] != (byte)this.reponse[20] || imageEntête[15] != (byte)this.reponse[21])
                        {
                            statutCentrale = StatutCentrale.MotPasseIncorrect;
                            DéclencherOnStatutChange();
                            return;
                        }
                    }
                    else
                    {
                        if (this.MotDePasseCentrale[0] != (byte)this.reponse[18] || this.MotDePasseCentrale[1] != (byte)this.reponse[19] || this.MotDePasseCentrale[2] != (byte)this.reponse[20] || this.MotDePasseCentrale[3] != (byte)this.reponse[21])
                        {
                            this.statutCentrale = StatutCentrale.MotPasseIncorrect;
                            this.DéclencherOnStatutChange();
                            return;
                        }

                        // A matching local password sets Nominal here, but the date check below
                        // can still turn it into Reset.
                        this.statutCentrale = StatutCentrale.Nominal;
                        this.DéclencherOnStatutChange();
                    }
                }

                // reponse[14..17] is the panel's last-programming date and imageEntête[8..11] is
                // the copy written by MettreAJourDateProg. Any difference logs both values and
                // reinitialises through Initialiser, which clears the event cursor and deletes the
                // image file.
                if ((byte)this.reponse[14] != imageEntête[8] || (byte)this.reponse[15] != imageEntête[9] || (byte)this.reponse[16] != imageEntête[10] || (byte)this.reponse[17] != imageEntête[11])
                {
                    string chaineErreur = "INITIALISATION CENTRALE " + this.numéroCentrale + " pour cause de différence de date de dernière programmation -> " ;
                    chaineErreur += "date de dernière programmation sur centrale : " + this.reponse[14] + " - " + this.reponse[15] + " - " + this.reponse[16] + " - " + this.reponse[17] + " -> ";
                    chaineErreur += "date de dernière programmation dans la bdd : " + imageEntête[8] + " - " + imageEntête[9] + " - " + imageEntête[10] + " - " + imageEntête[11];

                    this.statutCentrale = StatutCentrale.Reset;
                    this.DéclencherOnStatutChange();

                    TraceErreur.TracerErreur(chaineErreur);

                    Initialiser();
                    return;
                }

                statutCentrale = StatutCentrale.Nominal;
                this.DéclencherOnStatutChange();
                return;
            }
            else
            {
                // A failed read changes no status here; only a C4PlusFX gets a second probe in the
                // C1P2FX frame format.
                if (this.typeCentrale == TypeCentrale.C4PlusFX)
                {
                    //si on n'arrive pas à communiquer avec la C4PlusFX via la trame standard, on vérifie qu'il ne s agit pas d'une c4plusfx 4.0.
                    //si on a bien à faire à une c4plusfx 4.0 alors on demande le changement du type de la centrale
                    if (this.estUneC4PlusFX4_0())
                    {
                        DemanderChangementTypeCentrale();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Probes with a temporary C1P2FX panel object built for the same network, address and
        /// number, reading 16 bytes at address 0. That object's status is set to TypeIncompatible
        /// before the test. The result only says whether the probe answered.
        /// </summary>
        public bool estUneC4PlusFX4_0()
        {
            //si on n'arrive pas à communiquer avec la C4PlusFX via la trame standard, on vérifie qu'il ne s agit pas d'une c4plusfx 4.0
            Centrale centraletest = CentraleProvider.GetCentrale(TypeCentrale.C1P2FX, réseau, adresseCentrale, numéroCentrale);

            centraletest.StatutCentrale = StatutCentrale.TypeIncompatible;

            if (centraletest.TesterCommunicationC1P2FX(0, 0, "", 16, 3))
            {
                centraletest = null;
                return true;
            }
                centraletest = null;
            return false;
        }

        protected override bool estCrcValide()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Builds the frame in commande. Byte 0 is (adresseCentrale &lt;&lt; 2) + 2, byte 1 the
        /// length, bytes 2-3 the address high then low, byte 4 the operation and byte 5 the
        /// checksum. The data follows, and the frame is padded with zeros to at least 22 bytes.
        /// Example: panel address 3 and address 0x5008 start 0E, length, 50, 08. The data string is
        /// consumed two hex digits at a time and is empty on return.
        /// </summary>
        protected override void FormaterTrame(byte codeOp, int adresse, ref string data, byte taille)
        {
            byte checksum = 0x00;
            this.commande.Clear();

            byte adrCentraleOctet = (byte)(this.adresseCentrale << 2);
            byte FinTramePrévue = (byte)(adrCentraleOctet + 2);
            commande.Add(FinTramePrévue);
            commande.Add(taille);
            commande.Add((byte)(adresse / 256));
            commande.Add((byte)(adresse % 256));
            commande.Add(codeOp);
            commande.Add(checksum);

            while (data != "")
            {
                commande.Add(byte.Parse(data.Substring(0, 2), System.Globalization.NumberStyles.HexNumber));
                data = data.Substring(2);
            }

            while (this.commande.Count < 22)
                this.commande.Add((byte)0x00);

            // The checksum is the XOR of byte 1 through the end, skipping byte 5 itself. Example:
            // bytes 1-4 = 10 50 08 00 with zero padding give 0x10 ^ 0x50 ^ 0x08 = 0x48.
            for (int i = 1; i < this.commande.Count; i++)
            {
                if (i != 5)
                {
                    checksum = (byte)(checksum ^ byte.Parse(this.commande[i].ToString()));
                }
            }
            this.commande[5] = checksum;

            // The plain frame is recorded before CoderTrame transforms commande in place, and the
            // frame actually sent is rebuilt from the transformed bytes.
            this.SetTrameEmise();
            this.CoderTrame(ref this.commande);

            this.trameEmise.Clear();
            // Byte 0 goes out in its plain form and bytes 1 onward as CoderTrame left them; 0x03
            // then closes the frame.
            this.trameEmise.Add(FinTramePrévue);

            for (int i = 1; i < this.commande.Count; i++)
                this.trameEmise.Add((byte)this.commande[i]);

            this.trameEmise.Add((byte)0x03);
        }

        /// <summary>
        /// Resets the event cursor and counter, announces the reset and deletes the local image
        /// file, plus the residual one for a C4PlusFX. It then sends a one-byte write of 0x08 whose
        /// form depends on the type. File.Delete on a missing file does nothing. Types other than
        /// C4PlusFX, C4Plus and C4PlusIO throw.
        /// </summary>
        protected override bool Initialiser()
        {
            this.NombreEvènementsBase = 0;
            this.CompteurEvènementsBase = 0;
            statutCentrale = StatutCentrale.Reset;

            DéclencherOnStatutChange();
            DéclencherOnInit();

            File.Delete(fichierImage);
            
            if (typeCentrale == TypeCentrale.C4PlusFX)
            {
                File.Delete(fichierImageRésiduelle);
            }

            if (typeCentrale == TypeCentrale.C4PlusFX)
            {
                // A C4PlusFX gets operation 0x80 at address 0. C4Plus and C4PlusIO get operation
                // 0x01 at 0x0020, the address MettreAJourCentrale writes its change flags to.
                if (!this.Communiquer(0x80, 0x0000, "08", 0x01, 3))
                    return false;
            }
            else if (typeCentrale == TypeCentrale.C4Plus || typeCentrale == TypeCentrale.C4PlusIO)
            {                
                if (!this.Communiquer(0x01, 0x0020, "08", 0x01, 3))
                    return false;
            }
            else
                throw new Exception("Cas non traité!");

            return true;
        }

        protected override void InitialiserLecteurs()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Copies reponse[6..21] into imageEntête[0..15], so it must follow a 16-byte read of
        /// address 0 such as the one in MettreAJourCentrale.
        /// </summary>
        protected override void MajEntêteCentrale()
        {
            for (int i = 6; i < 22; i++)
            {
                this.imageEntête[i - 6] = (byte)this.reponse[i];
            }

            DéclencherOnEntêteChange();
        }

        /// <summary>
        /// Writes every 16-byte block that differs between the current and future images from
        /// offset 48. Each changed region sets a bit in flagModif, which is then written to
        /// 0x0020.
        /// </summary>
        protected override bool MettreAJourCentrale()
        {
            // With an image of TAILLE_IMAGE bytes, 44272 - 48 = 44224 is a multiple of 16. The
            // last block, at 44256, has exactly 16 bytes left, which is not more than tailleTrame,
            // so the else branch handles it as a full block.
            statutCentrale = StatutCentrale.MAJ;
            this.DéclencherOnStatutChange();

            // Flag bits per region: 0x10 and 0x20 for the two halves of block 64, 0x40 and 0x80
            // for the two halves of block 80, and 0x04 for block 48 and blocks 96 to 1215. Blocks
            // from 1216 on are written but set no flag.
            byte flagSICETelco = 0x10;        //Etat ETTA SICE :MISE à JOUR OBLIGATOIRE DE l'IMAGE EN CENTRALE
            byte flagSiteTelco = 0x20;
            byte flagNatureMail = 0x40;
            byte flagZoneMail = 0x80;
            byte flagETTA = 0x04;
            int tailleTrame = 16;
            byte[] trameActuelle = new byte[tailleTrame];
            byte[] trameFuture = new byte[tailleTrame];
            int adresseImage = 0x0000;
            int memAdresseImage = 48;  //On commence à 48 pour éviter l'entête (16 premiers Byte pas consultable de toutes manière),les infos de la zone SICE (16 Bytes),Le code de réinitialisation de la centrale (4 Bytes), les infos liaison Téléphonique (16 Bytes)
            // Both blocks are copied from the same offset, so imageActuelle must be at least as
            // long as imageFuture.
            while (memAdresseImage < imageFuture.Length)
            {
                if ((imageFuture.Length - memAdresseImage) > tailleTrame)              //Taille de la trame définit
                {
                    System.Array.Copy(imageActuelle, memAdresseImage, trameActuelle, 0, tailleTrame);
                    System.Array.Copy(imageFuture, memAdresseImage, trameFuture, 0, tailleTrame);

                }
                else                                                                   //Length-offset < Taille de la trame Donc on décrémente taille trame
                {
                    trameFuture = new byte[imageFuture.Length - memAdresseImage];
                    trameActuelle = new byte[imageActuelle.Length - memAdresseImage];
                    System.Array.Copy(imageFuture, memAdresseImage, trameFuture, 0, imageFuture.Length - memAdresseImage);
                    System.Array.Copy(imageActuelle, memAdresseImage, trameActuelle, 0, imageActuelle.Length - memAdresseImage);
                }
                if (this.sontTramesDifférentes(trameActuelle, trameFuture))                       //comparaison
                {
                    string stTrameFuture = "";
                    for (int i = 0; i < trameFuture.Length; i++)
                        stTrameFuture += trameFuture[i].ToString("X02");

                     // A failed block write returns at once. Flags already set stay in the
                     // flagModif field, since it is cleared only after the flag write succeeds.
                     if (!Communiquer(0x01, adresseImage + memAdresseImage, stTrameFuture, (byte)tailleTrame, 3)) //Ecriture des trames en mémoire EEPROM
                         return false;

                    byte[] trameActCurTel = new byte[8];
                    byte[] trameActCurNat = new byte[8];
                    byte[] trameFuturCurTel = new byte[8];
                    byte[] trameFuturCurNat = new byte[8];

                    // Half-block copies are made only in this range, which covers blocks 64 and
                    // 80. Example: if only byte 70 changes, the first half of block 64 differs and
                    // flag 0x10 is set.
                    if (memAdresseImage >= 48 && memAdresseImage < 1216)
                    {
                        Array.Copy(trameActuelle, 0, trameActCurTel, 0, 8);
                        Array.Copy(trameActuelle, 8, trameActCurNat, 0, 8);
                        Array.Copy(trameFuture, 0x0000, trameFuturCurTel, 0, 8);
                        Array.Copy(trameFuture, 8, trameFuturCurNat, 0, 8);
                    }
                    if (memAdresseImage == 64)
                    {
                        if (sontTramesDifférentes(trameActCurTel, trameFuturCurTel)) flagModif |= flagSICETelco;
                        if (sontTramesDifférentes(trameActCurNat, trameFuturCurNat)) flagModif |= flagSiteTelco;

                    }
                    else if (memAdresseImage == 80)
                    {
                        if (sontTramesDifférentes(trameFuturCurTel, trameActCurTel)) flagModif |= flagNatureMail;
                        if (sontTramesDifférentes(trameFuturCurNat, trameActCurNat)) flagModif |= flagZoneMail;
                    }
                    else if (memAdresseImage == 48 || (memAdresseImage >= 96 && memAdresseImage < 1216))
                    {
                        flagModif |= flagETTA;
                    }
                }
                memAdresseImage += tailleTrame;
            }
            // All changed blocks are written before the flag byte, which goes to 0x0020 as two
            // lowercase hex digits. Example: a change in the first half of block 64 plus an
            // ordinary block gives "14".
            if (flagModif != 0)
            {
                if (!Communiquer(0x01, 0x0020, flagModif.ToString("x02"), 0x01, 3))
                {
                    statutCentrale = StatutCentrale.Déconnectée;
                    this.DéclencherOnStatutChange();
                    return false;
                }
                flagModif = 0;
            }
            //FIN DES COMPARAISONS

            if (!MettreAJourDateProg())
                return false;

            // The header is read back after the new date is written, so imageEntête matches the
            // panel for the date check in the next Connecter.
            if (this.Communiquer(0x00, 0x0000, "", 0x10, 3))
            {
                MajEntêteCentrale();
            }
            else
                return false;

            this.MettreALheure();
            statutCentrale = StatutCentrale.MAJ;
            this.DéclencherOnStatutChange();
            
            return true;
        }

        /// <summary>
        /// Writes the current local time as seconds since 2000-01-01, in 8 uppercase hex digits, to
        /// address 0x0008. The same four bytes go into imageEntête[8..11], the bytes Connecter
        /// compares with the panel. Example: 86400 seconds gives "00015180", bytes 00 01 51 80. The
        /// header changes only after the write succeeds.
        /// </summary>
        protected override bool MettreAJourDateProg()
        {
            DateTime depart = new System.DateTime(2000, 1, 1);
            DateTime maintenant = System.DateTime.Now;
            TimeSpan difference = new System.TimeSpan(maintenant.Ticks - depart.Ticks);
            String chaineDiff = ((long)difference.TotalSeconds).ToString("X08");

            if (!this.Communiquer(0x01, 0x0008, chaineDiff, 0x04, 3))
                return false;

            imageEntête[8] = byte.Parse(chaineDiff.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            imageEntête[9] = byte.Parse(chaineDiff.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            imageEntête[10] = byte.Parse(chaineDiff.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            imageEntête[11] = byte.Parse(chaineDiff.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);

            DéclencherOnEntêteChange();

            return true;
        }

        /// <summary>
        /// The header takes the new password only once the panel has accepted it.
        /// </summary>
        protected override void MettreAJourMotDepasse()
        {
            // The four bytes of MotDePasseCentrale go out as lowercase hex to address 0x000C.
            // imageEntête[12..15] are the offsets Connecter reads the stored password from.
            String motDePasse = "";

            foreach (byte b in this.MotDePasseCentrale)
            {
                motDePasse += b.ToString("x02");
            }

            if (!Communiquer(0x01, 0x000C, motDePasse, 0x04, 3))
                return;

            imageEntête[12] = this.MotDePasseCentrale[0];
            imageEntête[13] = this.MotDePasseCentrale[1];
            imageEntête[14] = this.MotDePasseCentrale[2];
            imageEntête[15] = this.MotDePasseCentrale[3];

            DéclencherOnEntêteChange();
        }

        /// <summary>
        /// Sends seven bytes with operation 0x20: second, minute, hour, weekday, day, month and
        /// year minus 2000. Each value is written as two decimal digits that FormaterTrame parses
        /// as hex, so 45 seconds goes out as byte 0x45. The weekday maps Monday to 01 through
        /// Sunday to 07.
        /// </summary>
        protected override void MettreALheure()
        {
            String chaineJour = "";

            switch ((int)System.DateTime.Now.DayOfWeek)
            {
                case 0: chaineJour = "07"; break;
                case 1: chaineJour = "01"; break;
                case 2: chaineJour = "02"; break;
                case 3: chaineJour = "03"; break;
                case 4: chaineJour = "04"; break;
                case 5: chaineJour = "05"; break;
                case 6: chaineJour = "06"; break;
                default: chaineJour = "00"; break;

            }
            String chaine = System.DateTime.Now.Second.ToString("D02") + System.DateTime.Now.Minute.ToString("D02") + System.DateTime.Now.Hour.ToString("D02") + chaineJour +
                System.DateTime.Now.Day.ToString("D02") + System.DateTime.Now.Month.ToString("D02") + (System.DateTime.Now.Year - 2000).ToString("D02");


            this.Communiquer(0x20, 0x0000, chaine, 0x07, 3);
        }

        /// <summary>
        /// Replaces both current images with zero-filled arrays of the standard sizes and requests
        /// image creation, with no exchange with the panel.
        /// </summary>
        protected override void ReparamétrerCentrale()
        {
            imageActuelle = new byte[TAILLE_IMAGE];
            imageActuelleRésiduelle = new byte[TAILLE_IMAGE_RESIDUELLE];
            this.demandeCréationImage = true;
        }

        /// <summary>
        /// Loads each image from its file, taking the file's own length as the array size. A
        /// missing main image becomes TAILLE_IMAGE zero bytes and a missing residual image 528
        /// bytes of 0xFF. Either case sets demandeCréationImage.
        /// </summary>
        public override void SetImagesActuelles()
        {
            if (File.Exists(fichierImage))
            {
                FileStream fs = new FileStream(fichierImage, FileMode.Open, FileAccess.Read);
                long p = fs.Length;
                imageActuelle = new byte[p];
                fs.Read(imageActuelle, 0, (int)p);
                fs.Close();
            }
            else
            {
                imageActuelle = new byte[TAILLE_IMAGE];
                demandeCréationImage = true;
            }

            if (File.Exists(fichierImageRésiduelle))
            {
                FileStream fs = new FileStream(fichierImageRésiduelle, FileMode.Open, FileAccess.Read);
                long p = fs.Length;
                imageActuelleRésiduelle = new byte[p];
                fs.Read(imageActuelleRésiduelle, 0, (int)p);
                fs.Close();
            }
            else
            {
                imageActuelleRésiduelle = new byte[TAILLE_IMAGE_RESIDUELLE];
                for (int i = 0; i < imageActuelleRésiduelle.Length; i++)
                    imageActuelleRésiduelle[i] = 0xFF;

                demandeCréationImage = true;
            }
        }
    }
}
