/*
 * Builds ImageFutureSPI, a byte image of one Centrale's configuration, from database rows.
 * SetImageCentraleGenius creates the array, sets every byte to 0xFF and clears the first 112 bytes
 * to 0. It then stores the Centrale number in _centrale, runs four worker methods on separate
 * threads and waits for all of them. ThreadCentraleLecteurGenius, one of those workers, fills that
 * 112-byte header in three passes; the reader types found in its second pass steer its third.
 * ThreadPlageBioVein writes automation slots, hourly slots and holiday periods into fixed regions
 * through helpers that return the next free offset. Each database pass has its own try block, so a
 * bad row ends only that pass and goes to the error tracer.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;


namespace MappingServiceBdd
{
	/// <summary>
	/// Construction de la page BDD
	/// </summary>
	public partial class Mappage
	{
		/// <summary>
		/// Programmation des plages automatisme
		/// </summary>
		public void ThreadPlageBioVein()
		{
            // Automation slots are stored as 408-byte blocks starting at 4144. The region prepared
            // below is 13056 bytes, which is exactly 32 blocks, so plage numbers 1 to 32 fit and
            // the region ends at 17200, where the hourly slots begin.
            int position = 4144;
            int j = 0;
            // InitImage is called with a fill value, a byte count and a start offset; the offsets
            // used across this method chain as 4144 + 13056 = 17200 and 17200 + 26112 = 43312.
            InitImage(ref ImageFutureSPI, 255, 13056, position);

            DataAccess.DataAccess da = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            // One data-access object serves both queries in this method; rows come back ordered by
            // plage number.
            DataSet dsPlageAutom = da.GetDataSet("SELECT * FROM PlageAutom ORDER BY PlageAutom");
            try
            {
                // Any exception in a row, such as a non-numeric plage number, ends this loop for
                // all remaining rows and goes to the tracer; the hourly and holiday sections below
                // still run.
                for (int i = 0; i < dsPlageAutom.Tables[0].Rows.Count; i++)
                {
                    // Eight day strings, Monday through Sunday followed by the holiday column;
                    // this order fixes where each day lands in the block, because
                    // ChargementCreneau consumes them in sequence.
                    string[] Jours = { dsPlageAutom.Tables[0].Rows[i]["Lundi"].ToString(), dsPlageAutom.Tables[0].Rows[i]["Mardi"].ToString(), dsPlageAutom.Tables[0].Rows[i]["Mercredi"].ToString(), dsPlageAutom.Tables[0].Rows[i]["Jeudi"].ToString(), dsPlageAutom.Tables[0].Rows[i]["Vendredi"].ToString(), dsPlageAutom.Tables[0].Rows[i]["Samedi"].ToString(), dsPlageAutom.Tables[0].Rows[i]["Dimanche"].ToString(), dsPlageAutom.Tables[0].Rows[i]["Feriés"].ToString() };
                    // The block index comes from the row's plage number, not from the row order,
                    // so gaps in numbering leave those blocks at the fill value. Example: plage 3
                    // gives j = 2 and a block start of 4144 + 2 × 408 = 4960.
                    j = int.Parse(dsPlageAutom.Tables[0].Rows[i]["plageAutom"].ToString()) - 1;
                    position = 4144 + (j * 408);

                    // The first 8 bytes of each block are set to 0 ahead of the day data.
                    for (int l = 0; l < 8; l++)
                    {
                        ImageFutureSPI[position + l] = 0;
                    }

                    position += 8;

                    // ChargementCreneau writes one day and returns the offset just past it, so
                    // each call starts where the previous one ended. For the 408-byte stride to
                    // hold, 8 + the eight days + 80 must equal 408, so the eight calls together
                    // must advance position by 320 bytes.
                    for (int l = 0; l < 8; l++)
                    {
                        position = ChargementCreneau(position, Jours[l]);
                    }

                    // The trailing 80 bytes after the last day are zeroed, closing the block.
                    for (int l = 0; l < 80; l++)
                    {
                        ImageFutureSPI[position + l] = 0;
                    }
                }
            }
            catch (Exception e)
            {
                TracageErreurs.TraceErreur.TracerErreur(e);
            }

            // The hourly region starts right after the 32 automation blocks and spans 26112 bytes,
            // ending at 43312.
            position = 17200;
            InitImage(ref ImageFutureSPI, 255, 26112, position);

            // CalculPlagesHorairesC1P2FX gets the region start and the Centrale number from
            // _centrale; the holiday offset below is a fixed constant, not taken from anything
            // this call produces.
            CalculPlagesHorairesC1P2FX(position, _centrale);

			//Chargement  périodes fériées
            position = 43312;
            // The holiday region is 2304 bytes from 43312.
            InitImage(ref ImageFutureSPI, 255, 2304, position);
            // Holiday rows are ordered by start date, so periods are written in date order.
            DataSet dsPériodeFériée = da.GetDataSet("SELECT * FROM Férié ORDER BY Date");
            try
            {
                for (int i = 0; i < dsPériodeFériée.Tables[0].Rows.Count; i++)
                {
                    // Each period becomes twelve characters: the start date then the end date,
                    // each as two-digit day, month and year (ddMMyy). Both columns are cast
                    // straight to DateTime, so a null in either throws and ends the loop.
                    string strPlageFerie = ((DateTime)dsPériodeFériée.Tables[0].Rows[i]["Date"]).ToString("ddMMyy") + ((DateTime)dsPériodeFériée.Tables[0].Rows[i]["Au"]).ToString("ddMMyy");
                    // The renewable flag is passed as 1 or 0; ChargementPeriode returns the next
                    // free offset, packing periods one after another.
                    position = ChargementPeriode(position, strPlageFerie, (bool)dsPériodeFériée.Tables[0].Rows[i]["Renouvelable"] ? 1 : 0);
                }
            }
            catch (Exception e)
            {
                TracageErreurs.TraceErreur.TracerErreur(e);
            }
		}

        /// <summary>
        /// Builds the full image for one Centrale. The steps must stay in this order: the new
        /// array, the 0xFF fill, the cleared header and _centrale must all be in place before any
        /// worker starts, because the workers read _centrale and write into this array.
        /// </summary>
        public void SetImageCentraleGenius(int Centrale)
        {
            // A new array replaces any earlier image, so nothing from a previous build survives.
            ImageFutureSPI = new byte[TAILLE_IMAGE_SPI];

            // Every byte starts at 0xFF; regions no worker writes keep that value.
            for (int i = 0; i < ImageFutureSPI.Length; i++)
            {
                ImageFutureSPI[i] = 0xFF;
            }

            // The first 112 bytes are cleared to 0. They hold the Centrale settings (0 to 12), two
            // reader-type slots (13 to 46) and two reader blocks (48 to 111), so fields a reader
            // type does not use read as 0 rather than 0xFF.
            InitImage(ref ImageFutureSPI, 0, 112, 0);
            // _centrale must be set here, before the threads start, because every worker builds
            // its queries from it.
            _centrale = Centrale;

            try
            {
                // The four workers share ImageFutureSPI with no lock in this method, so each must
                // keep to byte ranges the others do not write.
                ThreadStart tcentraleLecteur = new ThreadStart(this.ThreadCentraleLecteurGenius);
                ThreadStart tgroupe = new ThreadStart(this.ThreadGroupeGenius);
                ThreadStart tautomatisme = new ThreadStart(this.ThreadAutomatismeGenius);
                ThreadStart tplage = new ThreadStart(this.ThreadPlageGenius);

                // All four threads run at once; their start order does not fix the order in which
                // they write.
                Thread c1 = new Thread(tcentraleLecteur);
                c1.Start();
                Thread c2 = new Thread(tgroupe);
                c2.Start();
                Thread c3 = new Thread(tautomatisme);
                c3.Start();
                Thread c4 = new Thread(tplage);
                c4.Start();

                // Joining all four threads makes the method return only once the image is
                // complete; the join order does not matter because every thread is waited for.
                c1.Join();
                c3.Join();
                c4.Join();
                c2.Join();
            }
            catch (Exception m)
            {
                // This catch sees only failures in creating, starting or joining threads; an
                // exception inside a worker stays on that worker's thread, which is why each
                // worker has its own try blocks.
                TracageErreurs.TraceErreur.TracerErreur(m);
            }
        }

        /// <summary>
        /// Worker that writes the Centrale settings, the two reader-type slots and the two reader
        /// blocks, plus the password bytes in ImageFuture. Its three database passes must run in
        /// this order: the second records each slot's normalised type in typeLecteur1 and
        /// typeLecteur2, and the third reads them to pick each reader's exigence byte.
        /// </summary>
        public void ThreadCentraleLecteurGenius()
        {
            DataAccess.DataAccess da = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DataSet dsCentrale = da.GetDataSet("SELECT * FROM Centrale WHERE Centrale = " + _centrale);
            // version is 0 when no Centrale row exists; it is later passed to
            // GetTypeLecteurCentrale and ChargementProfilsLecteur. This line and the query above
            // sit outside any try, so a non-numeric version ends the thread here.
            int version = dsCentrale.Tables[0].Rows.Count > 0 ? int.Parse(dsCentrale.Tables[0].Rows[0]["version"].ToString()) : 0;
            string strMotpasse;
            
            try
            {
                // Without a Centrale row, bytes 0 to 12 keep the 0 from the header clear and only
                // the reader passes run.
                if (dsCentrale.Tables[0].Rows.Count > 0)
                {

                    //Mot de passe
                    int valeurAPB = 0;
                    strMotpasse = dsCentrale.Tables[0].Rows[0]["motpasse"].ToString();
                    if (strMotpasse != null)
                    {
                        for (int j = 0; j < 4 && j < System.Text.Encoding.Default.GetBytes(strMotpasse).Length; j++)
                        {
                            // Writes the first four bytes of the password, in the default
                            // encoding, to offsets 12..15 of ImageFuture, not the SPI image. A
                            // password shorter than four bytes leaves the rest at 0.
                            ImageFuture[12 + j] = System.Text.Encoding.Default.GetBytes(strMotpasse)[j];
                        }
                    }

                    // Bytes 0 and 1 take the column values directly; byte.Parse throws above 255,
                    // which skips every later setting in this block.
                    ImageFutureSPI[0] = byte.Parse(dsCentrale.Tables[0].Rows[0]["EffractionBoitier"].ToString());
                    ImageFutureSPI[1] = byte.Parse(dsCentrale.Tables[0].Rows[0]["TestAlimentation"].ToString());
                    // Byte 2 is the APB value with 2 added when TypeRacoord is 1. Example: APB 1
                    // and TypeRacoord 1 give 3; with any other TypeRacoord it stays 1.
                    valeurAPB = int.Parse(dsCentrale.Tables[0].Rows[0]["APB"].ToString());
                    valeurAPB += ((int)dsCentrale.Tables[0].Rows[0]["TypeRacoord"]) == 1 ? 2 : 0;
                    ImageFutureSPI[2] = (byte)valeurAPB;
                    // ATB is read in minutes and stored as seconds in two bytes, high byte first.
                    // Example: ATB 5 gives 300 = 0x012C, so byte 3 is 1 and byte 4 is 44. Only the
                    // low 16 bits survive, so more than 65535 seconds wraps.
                    int atbSecond = (int)dsCentrale.Tables[0].Rows[0]["ATB"] * 60;
                    ImageFutureSPI[3] = (byte)(((atbSecond) / 256) & 0xFF);
                    ImageFutureSPI[4] = (byte)((atbSecond) & 0xFF);
                    // DélaiTransit uses the same minutes-to-seconds, high-byte-first encoding in
                    // bytes 5 and 6; byte 7 is not written and stays 0.
                    int tempTransitSecond = int.Parse(dsCentrale.Tables[0].Rows[0]["DélaiTransit"].ToString()) * 60;
                    ImageFutureSPI[5] = (byte)(((tempTransitSecond) / 256) & 0xFF);
                    ImageFutureSPI[6] = (byte)((tempTransitSecond) & 0xFF);
                    // Byte 8 holds the count from NombreCartesIO, and bytes 9 and 10 the value of
                    // AdresseCartesEntrees, high byte first.
                    ImageFutureSPI[8] = NombreCartesIO();
                    int adresseCarteES = AdresseCartesEntrees(_centrale);
                    ImageFutureSPI[9] = (byte)(((adresseCarteES) / 256) & 0xFF);
                    ImageFutureSPI[10] = (byte)((adresseCarteES) & 0xFF);

                    // bool.Parse accepts only the text True or False, in any case, so a numeric
                    // column value throws here.
                    ImageFutureSPI[11] = (byte)(bool.Parse(dsCentrale.Tables[0].Rows[0]["ModeHeureEteHiver"].ToString()) ? 1 : 0);

                    // The (byte) cast has no range check, so in the default unchecked context a
                    // level above 255 keeps only its low byte.
                    int niveauZone = int.Parse(dsCentrale.Tables[0].Rows[0]["NiveauAlerte"].ToString());
                    ImageFutureSPI[12] = (byte)niveauZone;
                }
            }
            catch (Exception e)
            {
                TracageErreurs.TraceErreur.TracerErreur(e);
            }

            //Paramètres lecteurs
            int position = 0;
            int typeLecteur1 = 0, typeLecteur2 = 0, type = 0;
            // Each row fills a 17-byte slot: fields run from position + 13 to position + 29, so
            // Position 1 uses bytes 13 to 29 and the other slot bytes 30 to 46.
            DataSet dsTypeLecteurCentrale = da.GetDataSet("SELECT * FROM TypeLecteurCentrale WHERE Centrale = " + _centrale + " ORDER BY [position]");

            try
            {
                for (int i2 = 0; i2 < dsTypeLecteurCentrale.Tables[0].Rows.Count; i2++)
                {
                    int index = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["Position"].ToString());

                    // Only Position 1 selects the first slot; every other Position value maps to
                    // the second.
                    if (index == 1)
                        position = 0;
                    else
                        position = 17;
                    type = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TypeLecteur"].ToString());

                    // Raw types are normalised first. 137 becomes 208; since 208 & 0x7F is 80, no
                    // later branch matches and it uses the default layout. Then the low seven bits
                    // decide: 4 to 7 become 4, plus 128 when the raw type exceeds 128 (134 becomes
                    // 132); 8 or 9 become 136; 20, 48, 64 and 96 drop bit 7 (148 becomes 20); 66
                    // becomes 98; exactly 10 becomes 4. Other types, such as 99 to 103, pass
                    // through unchanged.
                    if (type == (137))
                        type = (208);
                        // Suite à la mise en service de la carte C1P2 type V42

                    if ((type & 0x7f) >= (4) && (type & 0x7f) < (8))
                        type = (4) + (type > 128 ? 128 : 0);

                    else if ((type & 0x7f) == (8) || (type & 0x7f) == (9))
                        type = (136);
                    else if ((type & 0x7f) == (20))
                        type = (20);
                    else if ((type & 0x7f) == (48))
                        type = (48);
                    else if ((type & 0x7f) == (64))
                        type = (64);
                    else if ((type & 0x7f) == (66))
                        type = (98);
                    else if ((type & 0x7f) == (96))
                        type = (96);
                    else if (type == (10))
                        type = (4);
                    // The normalised type is kept per slot for the Lecteur pass, which looks for
                    // 20, 100 and 103.
                    if (index == 1)
                        typeLecteur1 = type;
                    else
                        typeLecteur2 = type;

                    // The type byte opens the slot; the switch fills offsets 14 to 29 according to
                    // it, and fields a type does not write stay 0.
                    ImageFutureSPI[position + 13] = (byte)type;

                    switch (type)
                    {
                        // Type 101 writes only the type byte.
                        case (101):
                            // C1P2FX code différent site + parité + code site
                            break;
                        // Type 64 writes three 32-bit values, each high byte first: the
                        // installation code at 14 to 17, the badge range start at 18 to 21 and the
                        // range end at 22 to 25.
                        case (64):
                            // C1P2FX
                            //Code Installation
                            Parametre = ParamInstall("CodeInstallationC1P2FX", 0);
                            // Dividing by 0x01000000, 0x10000 and 0x100 and masking with 0xFF pick
                            // out bytes 3, 2 and 1 of the value. Example: 0x12345678 gives 0x12,
                            // 0x34, 0x56, 0x78.
                            ImageFutureSPI[position + 14] = (byte)(((Parametre) / (0x01000000)) & 0xFF);
                            ImageFutureSPI[position + 15] = (byte)(((Parametre) / (0x00010000)) & 0xFF);
                            ImageFutureSPI[position + 16] = (byte)(((Parametre) / (0x0100)) & 0xFF);
                            ImageFutureSPI[position + 17] = (byte)(((Parametre)) & 0xFF);
                            Parametre = ParamInstall("PlageBadgeC1P2FXDebut", 0);
                            ImageFutureSPI[position + 18] = (byte)(((Parametre) / (0x01000000)) & 0xFF);
                            ImageFutureSPI[position + 19] = (byte)(((Parametre) / (0x00010000)) & 0xFF);
                            ImageFutureSPI[position + 20] = (byte)(((Parametre) / (0x0100)) & 0xFF);
                            ImageFutureSPI[position + 21] = (byte)(((Parametre)) & 0xFF);
                            // The range end defaults to 1 << 30 = 0x40000000, written as 0x40, 0,
                            // 0, 0.
                            Parametre = ParamInstall("PlageBadgeC1P2FXFin", (0x1 << 30));
                            ImageFutureSPI[position + 22] = (byte)(((Parametre) / (0x01000000)) & 0xFF);
                            ImageFutureSPI[position + 23] = (byte)(((Parametre) / (0x00010000)) & 0xFF);
                            ImageFutureSPI[position + 24] = (byte)(((Parametre) / (0x0100)) & 0xFF);
                            ImageFutureSPI[position + 25] = (byte)(((Parametre)) & 0xFF);
                            // Single-byte parameters follow at 26 to 28, the learning-mode delay
                            // defaulting to 1, then the reader address at 29, the last byte of the
                            // slot.
                            Parametre = ParamInstall("ModeApprentissageC1P2FX", 0);
                            ImageFutureSPI[position + 26] = (byte)(Parametre);
                            Parametre = ParamInstall("ModeApprentissageC1P2FXTempo", 1);
                            ImageFutureSPI[position + 27] = (byte)(Parametre);
                            Parametre = ParamInstall("IndicePerteMinC1P2FX", 0);
                            ImageFutureSPI[position + 28] = (byte)(Parametre);
                            ImageFutureSPI[position + 29] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["AdresseLecteur"].ToString());
                            break;
                        case (96):
                            //<summary>
                            //BIPFX1
                            //Code Installation - Numero de serie du BIO FX
                            //Position 14 :     Premier  octet numero de serie du BIO FX : utiliser pour le code Site
                            //Position 15 :     Deuxieme octet du numero de serie du BIO FX 
                            //Position 16 :     Troisieme octet du numero de serie du BIO FX
                            //Position 17 :     Code installation sur 4 octets.
                            //Position 21 :     valeur de la tempo de validation BADGE
                            //Position 25 :     Temporisation d'arrêt du flash suite à la validation du badge.
                            //Position 26 :     Adresse communication du lecteur.
                            //</summary>
                            int numeroSerieBioFX = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NuméroSérieBioFx"].ToString());
                            // Only the low 24 bits of the serial number are kept, high byte first
                            // at 14 to 16. Example: 0x0A0B0C gives 10, 11, 12; higher bits are
                            // dropped.
                            ImageFutureSPI[position + 14] = (byte)(((numeroSerieBioFX) / (0x00010000)) & 0xFF);
                            ImageFutureSPI[position + 15] = (byte)(((numeroSerieBioFX) / (0x0100)) & 0xFF);
                            ImageFutureSPI[position + 16] = (byte)(((numeroSerieBioFX)) & 0xFF);

                            // The same installation parameter as type 64 follows as four bytes,
                            // here at 17 to 20.
                            Parametre = ParamInstall("CodeInstallationC1P2FX", 0);
                            ImageFutureSPI[position + 17] = (byte)(((Parametre) / (0x01000000)) & 0xFF);
                            ImageFutureSPI[position + 18] = (byte)(((Parametre) / (0x00010000)) & 0xFF);
                            ImageFutureSPI[position + 19] = (byte)(((Parametre) / (0x0100)) & 0xFF);
                            ImageFutureSPI[position + 20] = (byte)(((Parametre)) & 0xFF);

                            //Initialisation du champs délai validation Badge :
                            if (dsTypeLecteurCentrale.Tables[0].Rows[i2]["DureValidationBadge"].ToString() != "")
                            {
                                // An empty DureValidationBadge leaves only a 0 flag at 21.
                                // Otherwise the minutes become seconds, byte 21 is 1 when the
                                // result is positive, and the seconds go high byte first into 22
                                // to 25. Example: 2 minutes give 120, so 21 is 1, 22 to 24 are 0
                                // and 25 is 120.
                                int dureCycle = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["DureValidationBadge"].ToString()) * 60;
                                if (dureCycle > 0)
                                {
                                    ImageFutureSPI[position + 21] = (byte)1;
                                }
                                else
                                {
                                    ImageFutureSPI[position + 21] = (byte)0;
                                }
                                ImageFutureSPI[position + 22] = (byte)(((dureCycle) / (0x01000000)) & 0xFF);
                                ImageFutureSPI[position + 23] = (byte)(((dureCycle) / (0x00010000)) & 0xFF);
                                ImageFutureSPI[position + 24] = (byte)(((dureCycle) / (0x0100)) & 0xFF);
                                ImageFutureSPI[position + 25] = (byte)(((dureCycle)) & 0xFF);

                            }
                            else
                            {
                                ImageFutureSPI[position + 21] = (byte)(0);
                            }

                            // Type 96 puts the reader address at 26, where type 64 uses 29.
                            ImageFutureSPI[position + 26] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["AdresseLecteur"].ToString());
                            break;
                        case (100):
                            //BADGEY

                            int NoBioVein = (int)dsTypeLecteurCentrale.Tables[0].Rows[i2]["NuméroSérieBioFx"];
                            // Type 100 casts the serial column straight to int, so the column must
                            // hold an int; a null or another type throws and, through the outer
                            // catch, ends the pass for the remaining rows.
                            ImageFutureSPI[position + 14] = (byte)(((NoBioVein) / (0x00010000)) & 0xFF);
                            ImageFutureSPI[position + 15] = (byte)(((NoBioVein) / (0x0100)) & 0xFF);
                            ImageFutureSPI[position + 16] = (byte)(((NoBioVein)) & 0xFF);

                            // The two addresses have their own try, so a malformed address is
                            // traced and the loop still moves on to the next reader row.
                            try
                            {
                                string strAdrLecteur = dsTypeLecteurCentrale.Tables[0].Rows[i2]["AdresseImmat"].ToString();
                                if (strAdrLecteur != "")
                                {
                                    // The first four dot-separated parts go to 17 to 20. Fewer
                                    // than four parts throw an index error and a part above 255
                                    // throws in byte.Parse, leaving the remaining bytes unwritten;
                                    // extra parts are ignored.
                                    string[] strParseAdresse = strAdrLecteur.Split('.');
                                    ImageFutureSPI[position + 17] = byte.Parse(strParseAdresse[0]);
                                    ImageFutureSPI[position + 18] = byte.Parse(strParseAdresse[1]);
                                    ImageFutureSPI[position + 19] = byte.Parse(strParseAdresse[2]);
                                    ImageFutureSPI[position + 20] = byte.Parse(strParseAdresse[3]);
                                }

                                // The interface address is handled the same way at 21 to 24; an
                                // empty string leaves those bytes at 0.
                                string strAdrInterface = dsTypeLecteurCentrale.Tables[0].Rows[i2]["AdresseInterface"].ToString();
                                if (strAdrInterface != "")
                                {
                                    string[] strParseAdresseIntf = strAdrInterface.Split('.');
                                    ImageFutureSPI[position + 21] = byte.Parse(strParseAdresseIntf[0]);
                                    ImageFutureSPI[position + 22] = byte.Parse(strParseAdresseIntf[1]);
                                    ImageFutureSPI[position + 23] = byte.Parse(strParseAdresseIntf[2]);
                                    ImageFutureSPI[position + 24] = byte.Parse(strParseAdresseIntf[3]);
                                }

                            }
                            catch (Exception e)
                            {
                                TracageErreurs.TraceErreur.TracerErreur(e);
                            }
                            break;
                        case (48):
                            {
                                //BioVein
                                //<summary>
                                //Position 14 :     Premier  octet numero de serie du BioVein : utiliser pour le code Site
                                //Position 15 :     Deuxieme octet du numero de serie du BIO FX 
                                //Position 16 :     Troisieme octet du numero de serie du BIO FX
                                //Position 17 :     Nombre d'essai du code securitaire.
                                //Position 18 :     Tempo du Buzzer
                                //</summary>

                                int numeroSerieBioVein = (int)dsTypeLecteurCentrale.Tables[0].Rows[i2]["NuméroSérieBioFX"];
                                // Type 48 writes the 24-bit serial as type 96 does, then
                                // TempoSECUR at 17 and TempoSENS at 18, one byte each.
                                ImageFutureSPI[position + 14] = (byte)(((numeroSerieBioVein) / (0x00010000)) & 0xFF);
                                ImageFutureSPI[position + 15] = (byte)(((numeroSerieBioVein) / (0x0100)) & 0xFF);
                                ImageFutureSPI[position + 16] = (byte)(((numeroSerieBioVein)) & 0xFF);
                                ImageFutureSPI[position + 17] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString());
                                ImageFutureSPI[position + 18] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSENS"].ToString());
                            }
                            break;
                        case (98):
                            {
                                //<summary>
                                //BIOWIEGAND
                                //Position 14 :     Premier  octet numero de serie du BIO FX : utiliser pour le code Site
                                //Position 15 :     Deuxieme octet du numero de serie du BIO FX 
                                //Position 16 :     Troisieme octet du numero de serie du BIO FX
                                //Position 17 :     Nombre d'essai du code securitaire.
                                //Position 18 :     Tempo du Buzzer
                                //Position 19 :     Code Installation sur 3 octets.
                                //Position 22 :     Index du bit début code site
                                //Position 23 :     Mode Enrole
                                //</summary>

                                int numeroSerieBioWiegand = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NuméroSérieBioFx"].ToString());

                                // Type 98, which also receives raw type 66 through the mapping
                                // above, stores the installation parameter plus one. Example: the
                                // default 0 is written as 1.
                                int CodeInstallation = ParamInstall("CodeInstallation", 0) + 1;

                                ImageFutureSPI[position + 14] = (byte)(((numeroSerieBioWiegand) / (0x00010000)) & 0xFF);
                                ImageFutureSPI[position + 15] = (byte)(((numeroSerieBioWiegand) / (0x0100)) & 0xFF);
                                ImageFutureSPI[position + 16] = (byte)(((numeroSerieBioWiegand)) & 0xFF);
                                // TempoSECUR is lowered by 3 when it is at least 3 and kept as is
                                // below that. Example: 5 becomes 2, 3 becomes 0, and 2 stays 2.
                                if (int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString()) >= 3)
                                {
                                    ImageFutureSPI[position + 17] = (byte)(int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString()) - 3);
                                }
                                else
                                {
                                    ImageFutureSPI[position + 17] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString());
                                }

                                ImageFutureSPI[position + 18] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSENS"].ToString());
                                // Only the low 24 bits of the incremented code go into 19 to 21,
                                // high byte first.
                                ImageFutureSPI[position + 19] = (byte)(((CodeInstallation) / (0x00010000)) & 0xFF);
                                ImageFutureSPI[position + 20] = (byte)(((CodeInstallation) / (0x0100)) & 0xFF);
                                ImageFutureSPI[position + 21] = (byte)(((CodeInstallation)) & 0xFF);
                                ImageFutureSPI[position + 22] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDebutCodeSite"].ToString());

                                // Mise à jour Emrole
                                ImageFutureSPI[position + 23] = (byte)(ParamInstall("ModeEnrole", 0));
                                break;
                            }
                        case (99):
                            {
                                //<summary>
                                //BADGEY
                                //Position 14 :     Premier  octet numero de serie du BIOVEIN : utiliser pour le code Site
                                //Position 15 :     Deuxieme octet du numero de serie du BIOVEIN 
                                //Position 16 :     Troisieme octet du numero de serie du BIOVEIN
                                //Position 17 :     Nombre d'essai du code securitaire.
                                //Position 18 :     Tempo du Buzzer jour
                                //Position 20 :     Tempo du Buzzer nuit
                                //Position 22 :     Nbr enrolement automatique
                                //Position 23 :     Buzzer actif
                                //Position 24 :     Effraction Bio actif
                                //Position 25 :     Arrachement Bio actif
                                //</summary>

                                int numeroSerieBioVein = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NuméroSérieBioFX"].ToString());
                                // Type 99 reads the serial through its text form, then TempoSECUR
                                // through a direct int cast, so that column must hold an int.
                                ImageFutureSPI[position + 14] = (byte)(((numeroSerieBioVein) / (0x00010000)) & 0xFF);
                                ImageFutureSPI[position + 15] = (byte)(((numeroSerieBioVein) / (0x0100)) & 0xFF);
                                ImageFutureSPI[position + 16] = (byte)(((numeroSerieBioVein)) & 0xFF);
                                int tempoSecure = (int)dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"];
                                ImageFutureSPI[position + 17] = (byte)tempoSecure;
                                // Both buzzer delays are stored as 16-bit values, high byte first:
                                // TempoSENS at 18 and 19, TempoSENS2 at 20 and 21. Example: 300
                                // gives 1 and 44.
                                long tempoSensAny = long.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSENS"].ToString());
                                long tempoSensDay = long.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSENS2"].ToString());
                                ImageFutureSPI[position + 18] = (byte)(((tempoSensAny) / (0x0100L)) & 0xFF);
                                ImageFutureSPI[position + 19] = (byte)(((tempoSensAny)) & 0xFF);
                                ImageFutureSPI[position + 20] = (byte)(((tempoSensDay) / (0x0100L)) & 0xFF);
                                ImageFutureSPI[position + 21] = (byte)(((tempoSensDay)) & 0xFF);
                                // Byte 22 is the enrolment count, then 23 to 25 hold three
                                // booleans as 1 or 0.
                                ImageFutureSPI[position + 22] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NbreEnrolement"].ToString());
                                ImageFutureSPI[position + 23] = (byte)(bool.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["BuzzerBioVein"].ToString()) ? 1 : 0);
                                ImageFutureSPI[position + 24] = (byte)(bool.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["EffractionBioVein"].ToString()) ? 1 : 0);
                                ImageFutureSPI[position + 25] = (byte)(bool.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["ArrachementBioVein"].ToString()) ? 1 : 0);

                            }
                            break;
                        // Type 20 uses the default bit-layout fields at 14 to 25 and the two
                        // reader numbers at 28 and 29, but writes nothing to 26 and 27, which stay
                        // 0.
                        case (20):// MIFARE SANS LECTURE
                            ImageFutureSPI[position + 14] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NombreBit"].ToString());
                            ImageFutureSPI[position + 15] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDebutCodeSite"].ToString());
                            ImageFutureSPI[position + 16] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinCodeSite"].ToString());
                            ImageFutureSPI[position + 17] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexDebutCodeDistributeur"].ToString());
                            ImageFutureSPI[position + 18] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexFinCodeDistributeur"].ToString());
                            ImageFutureSPI[position + 19] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDebutNumeroBadge"].ToString());
                            ImageFutureSPI[position + 20] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinNumeroBadge"].ToString());
                            ImageFutureSPI[position + 21] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["Parite"].ToString());
                            ImageFutureSPI[position + 22] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDébutParité1"].ToString());
                            ImageFutureSPI[position + 23] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinParité1"].ToString());
                            ImageFutureSPI[position + 24] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDébutParité2"].ToString());
                            ImageFutureSPI[position + 25] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinParité2"].ToString());
                            ImageFutureSPI[position + 28] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NumLecteur1"].ToString());
                            ImageFutureSPI[position + 29] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NumLecteur2"].ToString());
                            break;
                        case (103):

                            ImageFutureSPI[position + 14] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NombreBit"].ToString());
                            ImageFutureSPI[position + 15] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["Parite"].ToString());
                            ImageFutureSPI[position + 16] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDebutNumeroBadge"].ToString());
                            // Type 103 writes only bit count, parity and badge start index, then
                            // TempoSECUR with negative values replaced by 0.
                            if (int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString()) >= 0)
                            {
                                ImageFutureSPI[position + 17] = (byte)int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString());
                            }
                            else
                            {
                                ImageFutureSPI[position + 17] = 0;
                            }

                            break;
                        case (102): //BADGEY

                            int NoBioVeinBY = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NuméroSérieBioFx"].ToString());
                            // Type 102 builds the same bytes 14 to 23 as type 98, including the
                            // installation code plus one and the TempoSECUR reduction by 3.
                            int CodeInstallationBY = ParamInstall("CodeInstallation", 0) + 1;

                            ImageFutureSPI[position + 14] = (byte)(((NoBioVeinBY) / (0x00010000)) & 0xFF);
                            ImageFutureSPI[position + 15] = (byte)(((NoBioVeinBY) / (0x0100)) & 0xFF);
                            ImageFutureSPI[position + 16] = (byte)(((NoBioVeinBY)) & 0xFF);
                            if (int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString()) >= 3)
                            {
                                ImageFutureSPI[position + 17] = (byte)(int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString()) - 3);
                            }
                            else
                            {
                                ImageFutureSPI[position + 17] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSECUR"].ToString());
                            }

                            ImageFutureSPI[position + 18] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["TempoSENS"].ToString());
                            ImageFutureSPI[position + 19] = (byte)(((CodeInstallationBY) / (0x00010000)) & 0xFF);
                            ImageFutureSPI[position + 20] = (byte)(((CodeInstallationBY) / (0x0100)) & 0xFF);
                            ImageFutureSPI[position + 21] = (byte)(((CodeInstallationBY)) & 0xFF);
                            ImageFutureSPI[position + 22] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDebutCodeSite"].ToString());

                            // Mise à jour Emrole
                            ImageFutureSPI[position + 23] = (byte)(ParamInstall("ModeEnrole", 0));

                            break;
                        // Every type not named above, including the normalised 4, 136 and 208,
                        // uses the full bit layout: site code, distributor code, badge number,
                        // parity and special-bit indexes at 14 to 27 and reader numbers at 28 and
                        // 29.
                        default:
                            ImageFutureSPI[position + 14] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NombreBit"].ToString());
                            ImageFutureSPI[position + 15] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDebutCodeSite"].ToString());
                            ImageFutureSPI[position + 16] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinCodeSite"].ToString());
                            ImageFutureSPI[position + 17] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexDebutCodeDistributeur"].ToString());
                            ImageFutureSPI[position + 18] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexFinCodeDistributeur"].ToString());
                            ImageFutureSPI[position + 19] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDebutNumeroBadge"].ToString());
                            ImageFutureSPI[position + 20] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinNumeroBadge"].ToString());
                            ImageFutureSPI[position + 21] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["Parite"].ToString());
                            ImageFutureSPI[position + 22] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDébutParité1"].ToString());
                            ImageFutureSPI[position + 23] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinParité1"].ToString());
                            ImageFutureSPI[position + 24] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDébutParité2"].ToString());
                            ImageFutureSPI[position + 25] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinParité2"].ToString());
                            ImageFutureSPI[position + 26] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitDebutBitSpeciaux"].ToString());
                            ImageFutureSPI[position + 27] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["IndexBitFinBitSpeciaux"].ToString());
                            ImageFutureSPI[position + 28] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NumLecteur1"].ToString());
                            ImageFutureSPI[position + 29] = byte.Parse(dsTypeLecteurCentrale.Tables[0].Rows[i2]["NumLecteur2"].ToString());
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // A parse or cast failure ends this pass for the remaining rows; typeLecteur1 and
                // typeLecteur2 keep what was recorded before it.
                TracageErreurs.TraceErreur.TracerErreur(e);
            }

            // The two 32-byte reader blocks, 48 to 79 and 80 to 111, are cleared again before the
            // Lecteur pass fills them.
            InitImage(ref ImageFutureSPI, 0, 64, 48);

            // Lecteur rows come unordered; their Position column alone picks the block.
            DataSet dsLecteur = da.GetDataSet("SELECT * FROM Lecteur WHERE Centrale = " + _centrale);

            try
            {
                for (int i2 = 0; i2 < dsLecteur.Tables[0].Rows.Count; i2++)
                {
                    // The three flags are reset for each row and set from the type recorded for
                    // the same slot in the pass above.
                    bool bLecteurBadgeyExterne = false; // exigence code = 3
                    bool bLecteurBadgeyInterne = false;
                    bool bLecteurBioVeinFX = false;

                    // Position 1 uses block 48 and any other value block 80; Position is cast
                    // straight to int here, so the column must hold an int.
                    if ((int)dsLecteur.Tables[0].Rows[i2]["Position"] == 1)
                    {
                        position = 48;
                        if (typeLecteur1 == 20)
                            bLecteurBadgeyExterne = true;
                        if (typeLecteur1 == 100)
                            bLecteurBadgeyInterne = true;
                        if (typeLecteur1 == 103)
                            bLecteurBioVeinFX = true;
                    }
                    else
                    {
                        position = 80;
                        if (typeLecteur2 == 20)
                            bLecteurBadgeyExterne = true;
                        if (typeLecteur2 == 100)
                            bLecteurBadgeyInterne = true;
                        if (typeLecteur2 == 103)
                            bLecteurBioVeinFX = true;
                    }

                    // A reader that is not a keypad gets the full block; a keypad gets only bytes
                    // 15 to 20 in the else branch.
                    if (!bool.Parse(dsLecteur.Tables[0].Rows[i2]["EstUnClavier"].ToString()))
                    {
                        // Byte 0 is ModeAPB with 64 added when the APB cycle test is on. Example:
                        // ModeAPB 2 with the test on gives 66.
                        ImageFutureSPI[position] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["ModeAPB"].ToString());
                        ImageFutureSPI[position] += (byte)(bool.Parse(dsLecteur.Tables[0].Rows[i2]["modetestecycleAPB"].ToString()) ? 64 : 0);
                        ImageFutureSPI[position + 1] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["TempoCarteIO"].ToString());

                        bool bEntryProx = bool.Parse(dsLecteur.Tables[0].Rows[i2]["EntryProx"].ToString());

                        // Byte 2 follows a priority order: with EntryProx it is
                        // PlageClavierIntegrer; otherwise PlageEmpreinte when a fingerprint is
                        // required; otherwise PlageCode, with 255 or more written as 0.
                        if (!bEntryProx)
                        {
                            if ((bool)dsLecteur.Tables[0].Rows[i2]["ExigeEmpreinte"])
                            {
                                ImageFutureSPI[position + 2] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["PlageEmpreinte"].ToString());
                            }
                            else
                            {
                                if ((int)dsLecteur.Tables[0].Rows[i2]["PlageCode"] < 255)
                                {
                                    ImageFutureSPI[position + 2] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["PlageCode"].ToString());
                                }
                                else
                                {
                                    ImageFutureSPI[position + 2] = 0;
                                }
                            }
                        }
                        else
                        {
                            ImageFutureSPI[position + 2] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["PlageClavierIntegrer"].ToString());
                        }

                        // Bit 7 of byte 3 flags ControleCG on top of RessCG. Example: RessCG 5
                        // with ControleCG gives 133, without it 5.
                        if ((bool)dsLecteur.Tables[0].Rows[i2]["ControleCG"])
                        {
                            ImageFutureSPI[position + 3] = (byte)((int.Parse(dsLecteur.Tables[0].Rows[i2]["RessCG"].ToString())) + 128);
                        }
                        else
                        {
                            ImageFutureSPI[position + 3] = (byte)int.Parse(dsLecteur.Tables[0].Rows[i2]["RessCG"].ToString());
                        }

                        // Bytes 4 to 14 copy resource and delay columns, one byte each, each
                        // failing above 255.
                        ImageFutureSPI[position + 4] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["TempoCG"].ToString());
                        ImageFutureSPI[position + 5] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["RessBP"].ToString());
                        ImageFutureSPI[position + 6] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["RessCP"].ToString());
                        ImageFutureSPI[position + 7] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["TempoCP"].ToString());
                        ImageFutureSPI[position + 8] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["RessDV"].ToString());
                        ImageFutureSPI[position + 9] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["RessPB"].ToString());
                        ImageFutureSPI[position + 10] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["TempoPB"].ToString());
                        ImageFutureSPI[position + 11] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["RessAA"].ToString());
                        ImageFutureSPI[position + 12] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["TempoAA"].ToString());
                        ImageFutureSPI[position + 13] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["PlageAccompagnateur"].ToString());
                        ImageFutureSPI[position + 14] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["TempoAccompagnateur"].ToString());

                        // Calcul de nouvelle exigence
                        int nouvelleExigence = 0;
                        // The first matching rule sets the exigence byte: a digicode resource
                        // gives 6 when GetTypeLecteurCentrale reports type 100 for it, else 1;
                        // then EntryProx or a type 103 slot gives 3; a type 20 slot gives 4; a
                        // type 100 slot with an associated reader from GetLecteurAssocie gives 5;
                        // otherwise 0. Example: a type 20 slot with EntryProx set gets 3, not 4.
                        if (int.Parse(dsLecteur.Tables[0].Rows[i2]["RessourceDigicode"].ToString()) > 0)
                        {
                            if (GetTypeLecteurCentrale(_centrale, 22, int.Parse(dsLecteur.Tables[0].Rows[i2]["RessourceDigicode"].ToString()), version) == 100)
                            {
                                nouvelleExigence = 6; // BADGEY + NPP
                            }
                            else
                            {
                                nouvelleExigence = 1; // Clavier + NPP
                            }
                        }
                        else if ((bEntryProx) || (bLecteurBioVeinFX))
                        {
                            nouvelleExigence = 3; // Badge externe absent
                        }
                        else if (bLecteurBadgeyExterne)
                        {
                            nouvelleExigence = 4; // Badgey externe sans autoprotection capot
                        }
                        else if ((bLecteurBadgeyInterne) && (GetLecteurAssocie(int.Parse(dsLecteur.Tables[0].Rows[i2]["Position"].ToString()), _centrale) > 0))
                        {
                            nouvelleExigence = 5;
                        }
                        else
                        {
                            nouvelleExigence = 0;
                        }

                        ImageFutureSPI[position + 15] = (byte)nouvelleExigence;

                        // Byte 16 holds DelaiCodeNPP for exigence 6, written as 0 when the column
                        // is empty; every other exigence uses DélaiSaisie.
                        if (nouvelleExigence == 6)
                        {
                            if (dsLecteur.Tables[0].Rows[i2]["DelaiCodeNPP"].ToString() != "" && dsLecteur.Tables[0].Rows[i2]["DelaiCodeNPP"] != null)
                                ImageFutureSPI[position + 16] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["DelaiCodeNPP"].ToString());
                            else
                                ImageFutureSPI[position + 16] = (byte)0;
                        }
                        else
                        {
                            ImageFutureSPI[position + 16] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["DélaiSaisie"].ToString());
                        }
                        ImageFutureSPI[position + 17] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["NombreEssais"].ToString());
                        ImageFutureSPI[position + 18] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["DélaiBlocage"].ToString());
                        ImageFutureSPI[position + 19] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["PlageClavierIntegrer"].ToString());
                        // ChargementProfilsLecteur gets the reader number, this block's start
                        // offset and the version read at the top.
                        ChargementProfilsLecteur(int.Parse(dsLecteur.Tables[0].Rows[i2]["Lecteur"].ToString()), position, version, true);

                        // mise à jour Télécommande
                        string sqlCommande;
                        // A Télécommande value of 4 or more is a pending request: the reader is
                        // opened through OuvertureLecteur, then the column is written back reduced
                        // by 4. Example: 5 opens the reader and stores 1, so the next build does
                        // not open it again; if the UPDATE fails the value stays and the next
                        // build opens it again.
                        if ((int.Parse(dsLecteur.Tables[0].Rows[i2]["Télécommande"].ToString()) >= 4))
                        {
                            OuvertureLecteur(_centrale, int.Parse(dsLecteur.Tables[0].Rows[i2]["Position"].ToString()));
                            int telecommande = int.Parse(dsLecteur.Tables[0].Rows[i2]["Télécommande"].ToString()) - 4;
                            sqlCommande = "UPDATE lecteur SET Télécommande=" + telecommande.ToString() + " WHERE lecteur=" + (int)dsLecteur.Tables[0].Rows[i2]["Lecteur"];
                            da.ExecuteNonQuery(sqlCommande);

                        }

                    }
                    else
                    {
                        // A keypad always gets exigence 2 and its PlageCode at byte 20; bytes 0 to
                        // 14 keep the 0 from the clear above.
                        ImageFutureSPI[position + 15] = 2;
                        ImageFutureSPI[position + 16] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["DélaiSaisie"].ToString());
                        ImageFutureSPI[position + 17] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["NombreEssais"].ToString());
                        ImageFutureSPI[position + 18] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["DélaiBlocage"].ToString());
                        ImageFutureSPI[position + 19] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["PlageClavierIntegrer"].ToString());
                        ImageFutureSPI[position + 20] = byte.Parse(dsLecteur.Tables[0].Rows[i2]["PlageCode"].ToString());
                        ChargementProfilsLecteur(int.Parse(dsLecteur.Tables[0].Rows[i2]["Lecteur"].ToString()), position, version, true);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure in any row, the UPDATE included, ends the pass for the remaining
                // readers.
                TracageErreurs.TraceErreur.TracerErreur(e);
            }
        }

	}
}
