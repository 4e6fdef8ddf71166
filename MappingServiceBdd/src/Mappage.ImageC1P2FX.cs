/*
 * Builds the memory image of one C1P2FX central unit in the byte array ImageFutureSPI from
 * database tables. The image is filled section by section at fixed offsets: header settings,
 * reader-type blocks, per-reader parameters, automation strings, automation time ranges,
 * timetables, holidays, groups, input/output groups, site codes, distributor code, two-line
 * messages and transit delays. The whole array is first set to 0xff, and each section is reset by
 * an InitImage call before its rows are written. Values flow forward: the version read at the
 * start gates a bit in the reader section, and the reader types found in the TypeLecteurCentrale
 * pass choose the keypad mode in the Lecteur pass. A few bytes go to the separate array
 * ImageFuture, and two passes also write back to the database.
 */
namespace MappingServiceBdd
{
    using System;
    using System.Data;
    using System.Text;
    using TracageErreurs;
    using Exportation;

    public partial class Mappage
    {
        /// <summary>
        /// Each section runs its query, then parses rows inside its own try/catch that logs through
        /// TraceErreur.TracerErreur and moves on. A bad value therefore stops only the rest of that
        /// section: bytes already written stay, and later bytes of the section keep their reset
        /// values. The sections do not depend on each other's success, except that the reader pass
        /// reads version, typeLecteur1 and typeLecteur2 from earlier passes. Outside the image,
        /// readers with Télécommande at 4 or more are opened and their value lowered, and
        /// Automatisme.IndexCentrale is rewritten with each automation's slot number.
        /// </summary>
        public void SetImageCentraleC1P2FX(int Centrale)
        {
            int version = 0;
            string motDePasse;
            int indexOctet;
            // Every byte starts at 0xff, so any range that no InitImage call or row later touches
            // is sent as 0xff.
            for (indexOctet = 0; indexOctet < ImageFutureSPI.Length; indexOctet++)
            {
                ImageFutureSPI[indexOctet] = Convert.ToByte(0xff);
            }
            // The InitImage calls pass a fill value, a length and a start, and their ranges chain:
            // 0x70 + 0x1000 = 0x1070, 0x1070 + 0x3300 = 0x4370, and so on up to 0x168b0. With (0,
            // 0x70, 0) this call zeroes the header, so header bytes this method never writes, such
            // as byte 7, read as 0.
            InitImage(ref ImageFutureSPI, 0, 0x70, 0);
            // One data-access object is reused for every query and update below.
            DataAccess.DataAccess dta = DataAccess.DataProvider.GetDataAccess(this.connectionString, this.providerName);
            // Centrale is an int, so it is concatenated straight into each query of this method.
            DataSet dSet = dta.GetDataSet("SELECT * FROM Centrale WHERE Centrale = " + Centrale);
            try
            {
                // The "version" column gates later fields (the APB
                // cycle-test bit needs at least 0x22). A missing row or a value that does not
                // parse gives 0, which turns those fields off.
                version = int.Parse(dSet.Tables[0].Rows[0]["version"].ToString());
            }
            catch
            {
                version = 0;
            }
            try
            {
                // With no row for this central, the whole header block is skipped and keeps the
                // zeros set above; the password bytes in ImageFuture are then not touched.
                if (dSet.Tables[0].Rows.Count > 0)
                {
                    int indexCar;
                    int apb;
                    int atb;
                    int delaiTransit;
                    int adresseCartes;
                    int niveauAlerte;
                    // ToString on a DataRow value never returns null, so this test always passes.
                    // A password shorter than four bytes leaves the rest of its four bytes at 0.
                    motDePasse = dSet.Tables[0].Rows[0]["motpasse"].ToString();
                    if (motDePasse != null)
                    {
                        // The limit is on encoded bytes, not characters, since Encoding.Default
                        // can give more than one byte per character. At most four bytes land in
                        // ImageFuture[12..15], the other array, not ImageFutureSPI.
                        for (indexCar = 0; indexCar < 4 && indexCar < Encoding.Default.GetBytes(motDePasse).Length; indexCar++)
                        {
                            ImageFuture[12 + indexCar] = Encoding.Default.GetBytes(motDePasse)[indexCar];
                        }
                    }
                    // byte.Parse throws for a value above 255, for a negative value, or for the
                    // empty string a null column prints as. The catch then leaves this field and
                    // every later header field at 0.
                    ImageFutureSPI[0] = byte.Parse(dSet.Tables[0].Rows[0]["EffractionBoitier"].ToString());
                    ImageFutureSPI[1] = byte.Parse(dSet.Tables[0].Rows[0]["TestAlimentation"].ToString());
                    apb = int.Parse(dSet.Tables[0].Rows[0]["APB"].ToString());
                    // The cast needs TypeRacoord to hold a boxed Int32; another type or a null
                    // throws InvalidCastException. With TypeRacoord 1, the value 2 is added, so
                    // APB 1 becomes 3.
                    if (((int) dSet.Tables[0].Rows[0]["TypeRacoord"]) == 1)
                    {
                        apb += 2; // délestage si ouvert
                    }
                    // Only the low byte is kept, so an APB above 255 wraps instead of throwing.
                    ImageFutureSPI[2] = Convert.ToByte(apb & 0xff);
                    // ATB is multiplied by 60 and stored big-endian in bytes 3 and 4. For example,
                    // ATB 5 gives 300 = 0x012C, so byte 3 is 0x01 and byte 4 is 0x2C. Only 16 bits
                    // are kept, so values above 1092 wrap.
                    atb = ((int) dSet.Tables[0].Rows[0]["ATB"]) * 60;
                    ImageFutureSPI[3] = Convert.ToByte((atb >> 8) & 0xff);
                    ImageFutureSPI[4] = Convert.ToByte(atb & 0xff);
                    // Same factor of 60 and same big-endian layout, in bytes 5 and 6. Here the
                    // value goes through int.Parse, so a numeric text column also works, unlike
                    // the direct cast used for ATB.
                    delaiTransit = int.Parse(dSet.Tables[0].Rows[0]["DélaiTransit"].ToString()) * 60;
                    ImageFutureSPI[5] = Convert.ToByte((delaiTransit >> 8) & 0xff);
                    ImageFutureSPI[6] = Convert.ToByte(delaiTransit & 0xff);
                    ImageFutureSPI[8] = this.NombreCartesIO();
                    // The input-board address is stored on 16 bits, big-endian, in bytes 9 and 10.
                    adresseCartes = this.AdresseCartesEntrees(Centrale);
                    ImageFutureSPI[9] = Convert.ToByte((adresseCartes >> 8) & 0xff);
                    ImageFutureSPI[10] = Convert.ToByte(adresseCartes & 0xff);
                    // A bool column prints as True or False, which bool.Parse accepts; a null
                    // prints as an empty string and throws.
                    ImageFutureSPI[11] = Convert.ToByte((bool.Parse(dSet.Tables[0].Rows[0]["ModeHeureEteHiver"].ToString()) ? 1 : 0));
                    niveauAlerte = int.Parse(dSet.Tables[0].Rows[0]["NiveauAlerte"].ToString());
                    // Convert.ToByte throws OverflowException outside 0 to 255, which ends the
                    // header block at this field.
                    ImageFutureSPI[12] = Convert.ToByte(niveauAlerte);
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }
            int adresse = 0;
            int typeLecteur1 = 0;
            int typeLecteur2 = 0;
            int typeLecteur = 0;
            // ORDER BY position makes position 1 come first. When several rows share a position,
            // the last one decides typeLecteur1 or typeLecteur2.
            DataSet dataSet = dta.GetDataSet("SELECT * FROM TypeLecteurCentrale WHERE Centrale = " + Centrale + " ORDER BY [position]");
            try
            {
                int ligne;
                int position;
                int numeroSerie;
                int dureeValidation;
                int codeInstallation;
                int tempoSecur;
                for (ligne = 0; ligne < dataSet.Tables[0].Rows.Count; ligne++)
                {
                    position = int.Parse(dataSet.Tables[0].Rows[ligne]["Position"].ToString());
                    // Each reader-type block is 0x11 bytes, with its type byte at adresse + 13.
                    // Position 1 covers 0x0D to 0x1D, and any other position covers 0x1E to 0x2E,
                    // right after it.
                    if (position == 1)
                    {
                        adresse = 0;
                    }
                    else
                    {
                        adresse = 0x11;
                    }
                    typeLecteur = int.Parse(dataSet.Tables[0].Rows[ligne]["TypeLecteur"].ToString());
                    // 0x89 is first replaced by 0xD0. Since 0xD0 masked with 0x7F is 0x50, which
                    // matches none of the branches below, it reaches the switch as 0xD0 and takes
                    // the default layout.
                    if (typeLecteur == 0x89)
                        typeLecteur = 0xD0;
                    // The checks below look only at the low seven bits, then store a fixed code.
                    // Types 4 to 7 collapse to 0x04, keeping the high bit when it was set: 0x06
                    // gives 0x04 and 0x86 gives 0x84.
                    if ((typeLecteur & 0x7F) >= 0x04 && (typeLecteur & 0x7f) < 0x08)
                    {
                        typeLecteur = 0x04 + (typeLecteur > 0x80 ? 0x80 : 0);
                    }else if ((typeLecteur & 0x7F) == 0x08 || (typeLecteur & 0x7F) == 0x09 ) // BiovFxRFID  type 8 avec lecteur RFID intégré ou BiovFx type 9 connecté à un lecteur RFID
                    {
                        // Both 8 and 9, with or without the high bit, become 0x88, which has no
                        // case of its own and takes the default layout.
                        typeLecteur = 0x88;
                    }
                    else if ((typeLecteur & 0x7F) == 20) // BiovFxII
                    {
                        typeLecteur = 20;
                    }
                    else if ((typeLecteur & 0x7F) == 48) // BiovMot2
                    {
                        typeLecteur = 48;
                    }
                    else if ((typeLecteur & 0x7F) == 64) // C1P2FXBio2Vas connectés à la centrale
                    {
                        typeLecteur = 64;
                    }
                    else if ((typeLecteur & 0x7F) == 66) // C1P2FXBio3Vas connecté à la centrale
                    {
                        // 66, with or without the high bit, becomes 98 (0x62), which has its own
                        // case in the switch.
                        typeLecteur = 66 + 32;
                    }
                    else if ((typeLecteur & 0x7F) == 96) // C1P2FXBio3Vas R&W
                    {
                        typeLecteur = 96;
                    }
                    else if (typeLecteur == 10) // BiovUSB-RFID
                    {
                        // Only the exact value 10 is mapped here; 0x8A keeps its high bit and
                        // passes through. Values matched nowhere, such as 99, 100, 101, 102 or
                        // 103, reach the switch unchanged.
                        typeLecteur = 0x04;
                    }

                    // The normalized codes are kept for the Lecteur pass below. Any position other
                    // than 1 counts as the second reader.
                    if (position == 1)
                    {
                        typeLecteur1 = typeLecteur;
                    }
                    else
                    {
                        typeLecteur2 = typeLecteur;
                    }
                    // Convert.ToByte throws for an unmapped raw type above 255, which ends the
                    // whole pass.
                    ImageFutureSPI[adresse + 13] = Convert.ToByte(typeLecteur);
                    switch (typeLecteur)
                    {
                        // Type 101 gets only its type byte.
                        case 101:
                            break;
                        case 0x40:
                            // Parametre is a shared member, overwritten by each ParamInstall call.
                            // The three 32-bit values are split big-endian, so the default end
                            // 0x40000000 writes 0x40, 0x00, 0x00, 0x00 at adresse + 22 to 25.
                            Parametre = ParamInstall("CodeInstallationC1P2FX", 0);
                            ImageFutureSPI[(adresse + 14)] = Convert.ToByte(((Parametre >> 0x18) & 0xff));
                            ImageFutureSPI[(adresse + 15)] = Convert.ToByte(((Parametre >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 16)] = Convert.ToByte(((Parametre >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 17)] = Convert.ToByte((Parametre & 0xff));
                            Parametre = ParamInstall("PlageBadgeC1P2FXDebut", 0);
                            ImageFutureSPI[(adresse + 18)] = Convert.ToByte(((Parametre >> 0x18) & 0xff));
                            ImageFutureSPI[(adresse + 19)] = Convert.ToByte(((Parametre >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 20)] = Convert.ToByte(((Parametre >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 21)] = Convert.ToByte((Parametre & 0xff));
                            Parametre = ParamInstall("PlageBadgeC1P2FXFin", 0x40000000);
                            ImageFutureSPI[(adresse + 22)] = Convert.ToByte(((Parametre >> 0x18) & 0xff));
                            ImageFutureSPI[(adresse + 23)] = Convert.ToByte(((Parametre >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 24)] = Convert.ToByte(((Parametre >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 25)] = Convert.ToByte((Parametre & 0xff));
                            Parametre = ParamInstall("ModeApprentissageC1P2FX", 0);
                            // Single-byte settings go through Convert.ToByte, which throws above
                            // 255.
                            ImageFutureSPI[(adresse + 26)] = Convert.ToByte(Parametre);
                            Parametre = ParamInstall("ModeApprentissageC1P2FXTempo", 1);
                            ImageFutureSPI[(adresse + 27)] = Convert.ToByte(Parametre);
                            Parametre = ParamInstall("IndicePerteMinC1P2FX", 0);
                            ImageFutureSPI[(adresse + 28)] = Convert.ToByte(Parametre);
                            ImageFutureSPI[(adresse + 29)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["AdresseLecteur"].ToString());
                            break;
                        case 0x60:
                            // Only the low 24 bits of the serial number are kept, big-endian:
                            // 0x012345 gives 0x01, 0x23, 0x45.
                            numeroSerie = int.Parse(dataSet.Tables[0].Rows[ligne]["NuméroSérieBioFx"].ToString());
                            ImageFutureSPI[(adresse + 14)] = Convert.ToByte(((numeroSerie >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 15)] = Convert.ToByte(((numeroSerie >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 16)] = Convert.ToByte((numeroSerie & 0xff));
                            // Same 32-bit installation code as in case 0x40, placed after the
                            // serial at adresse + 17 to 20.
                            Parametre = ParamInstall("CodeInstallationC1P2FX", 0);
                            ImageFutureSPI[(adresse + 17)] = Convert.ToByte(((Parametre >> 0x18) & 0xff));
                            ImageFutureSPI[(adresse + 18)] = Convert.ToByte(((Parametre >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 19)] = Convert.ToByte(((Parametre >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 20)] = Convert.ToByte((Parametre & 0xff));
                            // A null column prints as an empty string and takes the else branch,
                            // which writes only the flag 0 and leaves adresse + 22 to 25
                            // untouched.
                            if (dataSet.Tables[0].Rows[ligne]["DureValidationBadge"].ToString() != "")
                            {
                                // The value is multiplied by 60 and stored on four bytes, with
                                // adresse + 21 as a flag set only when the result is positive. For
                                // example, 2 gives 120, so the flag is 1 and the bytes are 0x00,
                                // 0x00, 0x00, 0x78.
                                dureeValidation = int.Parse(dataSet.Tables[0].Rows[ligne]["DureValidationBadge"].ToString()) * 60;
                                if (dureeValidation > 0)
                                    ImageFutureSPI[(adresse + 21)] = (byte)1;
                                else
                                    ImageFutureSPI[(adresse + 21)] = (byte)0;
                                ImageFutureSPI[(adresse + 22)] = Convert.ToByte(((dureeValidation >> 0x18) & 0xff));
                                ImageFutureSPI[(adresse + 23)] = Convert.ToByte(((dureeValidation >> 0x10) & 0xff));
                                ImageFutureSPI[(adresse + 24)] = Convert.ToByte(((dureeValidation >> 8) & 0xff));
                                ImageFutureSPI[(adresse + 25)] = Convert.ToByte((dureeValidation & 0xff));
                            }
                            else
                            {
                                ImageFutureSPI[(adresse + 21)] = (byte)0;
                            }
                            // The reader address closes this layout at adresse + 26.
                            ImageFutureSPI[(adresse + 26)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["AdresseLecteur"].ToString());
                            break;
                        case 100:
                            // This case casts the column directly, so it needs a boxed Int32,
                            // while the other cases parse its text.
                            numeroSerie = (int) dataSet.Tables[0].Rows[ligne]["NuméroSérieBioFx"];
                            ImageFutureSPI[(adresse + 14)] = Convert.ToByte(((numeroSerie >> 0x10) & 0xff));
                            ImageFutureSPI[((adresse + 14) + 1)] = Convert.ToByte(((numeroSerie >> 8) & 0xff));
                            ImageFutureSPI[((adresse + 14) + 2)] = Convert.ToByte((numeroSerie & 0xff));
                            try
                            {
                                string adresseImmat = dataSet.Tables[0].Rows[ligne]["AdresseImmat"].ToString();
                                if (adresseImmat != "")
                                {
                                    // The address must split into at least four dot-separated
                                    // numbers of 0 to 255, written in order at adresse + 0x11 to
                                    // 0x14. A shorter or bad string throws into the local catch
                                    // below, which logs the error and lets the loop go on with the
                                    // next row.
                                    string[] octetsImmat = adresseImmat.Split(new char[] { '.' });
                                    ImageFutureSPI[(adresse + 0x11)] = byte.Parse(octetsImmat[0]);
                                    ImageFutureSPI[(adresse + 0x12)] = byte.Parse(octetsImmat[1]);
                                    ImageFutureSPI[(adresse + 0x13)] = byte.Parse(octetsImmat[2]);
                                    ImageFutureSPI[(adresse + 20)] = byte.Parse(octetsImmat[3]);
                                }
                                string adresseInterface = dataSet.Tables[0].Rows[ligne]["AdresseInterface"].ToString();
                                if (adresseInterface != "")
                                {
                                    // Same rule for the interface address, written at adresse +
                                    // 0x15 to 0x18.
                                    string[] octetsInterface = adresseInterface.Split(new char[] { '.' });
                                    ImageFutureSPI[(adresse + 21)] = byte.Parse(octetsInterface[0]);
                                    ImageFutureSPI[(adresse + 0x16)] = byte.Parse(octetsInterface[1]);
                                    ImageFutureSPI[(adresse + 0x17)] = byte.Parse(octetsInterface[2]);
                                    ImageFutureSPI[(adresse + 0x18)] = byte.Parse(octetsInterface[3]);
                                }
                            }
                            catch (Exception exceptionAdresse)
                            {
                                TraceErreur.TracerErreur(exceptionAdresse);
                            }
                            break;
                        case 0x30:
                            // DataRow column lookup falls back to a case-insensitive match, so
                            // NuméroSérieBioFX here reads the same column as NuméroSérieBioFx
                            // elsewhere.
                            numeroSerie = (int) dataSet.Tables[0].Rows[ligne]["NuméroSérieBioFX"];
                            ImageFutureSPI[(adresse + 14)] = Convert.ToByte(((numeroSerie >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 15)] = Convert.ToByte(((numeroSerie >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 0x10)] = Convert.ToByte((numeroSerie & 0xff));
                            // The two tempos are single bytes taken from the row; byte.Parse
                            // throws above 255.
                            ImageFutureSPI[(adresse + 0x11)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString());
                            ImageFutureSPI[(adresse + 0x12)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["TempoSENS"].ToString());
                            break;
                        case 0x62:
                            numeroSerie = int.Parse(dataSet.Tables[0].Rows[ligne]["NuméroSérieBioFx"].ToString());
                            // Here the installation code is ParamInstall("CodeInstallation") plus
                            // one, stored on 24 bits at adresse + 0x13 to 0x15. This differs from
                            // the 32-bit CodeInstallationC1P2FX used by cases 0x40 and 0x60.
                            codeInstallation = ParamInstall("CodeInstallation", 0) + 1;
                            ImageFutureSPI[(adresse + 14)] = Convert.ToByte(((numeroSerie >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 15)] = Convert.ToByte(((numeroSerie >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 0x10)] = Convert.ToByte((numeroSerie & 0xff));
                            // Values of 3 or more are stored minus 3, and smaller ones as they
                            // are: 5 gives 2, and 2 also gives 2. A negative value fails in
                            // byte.Parse.
                            if (int.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString()) >= 3)
                            {
                                ImageFutureSPI[(adresse + 0x11)] = Convert.ToByte(int.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString()) - 3);
                            }
                            else
                            {
                                ImageFutureSPI[(adresse + 0x11)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString());
                            }
                            ImageFutureSPI[(adresse + 0x12)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["TempoSENS"].ToString());
                            ImageFutureSPI[(adresse + 0x13)] = Convert.ToByte(((codeInstallation >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 20)] = Convert.ToByte(((codeInstallation >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 0x15)] = Convert.ToByte((codeInstallation & 0xff));
                            ImageFutureSPI[(adresse + 0x16)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDebutCodeSite"].ToString());
                            // Convert.ToByte throws if ModeEnrole is above 255.
                            ImageFutureSPI[(adresse + 0x17)] = Convert.ToByte(ParamInstall("ModeEnrole", 0));
                            break;
                        case 0x63:
                            numeroSerie = int.Parse(dataSet.Tables[0].Rows[ligne]["NuméroSérieBioFX"].ToString());
                            ImageFutureSPI[(adresse + 14)] = Convert.ToByte(((numeroSerie >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 15)] = Convert.ToByte(((numeroSerie >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 0x10)] = Convert.ToByte((numeroSerie & 0xff));
                            // Direct cast: for this type, TempoSECUR must be a boxed Int32.
                            tempoSecur = (int) dataSet.Tables[0].Rows[ligne]["TempoSECUR"];
                            ImageFutureSPI[(adresse + 0x11)] = Convert.ToByte(tempoSecur);
                            long tempoSens = long.Parse(dataSet.Tables[0].Rows[ligne]["TempoSENS"].ToString());
                            long tempoSens2 = long.Parse(dataSet.Tables[0].Rows[ligne]["TempoSENS2"].ToString());
                            // Both sensitivity values are parsed as long, and only their low 16
                            // bits are stored, big-endian: 300 gives 0x01, 0x2C.
                            ImageFutureSPI[(adresse + 0x12)] = Convert.ToByte(((tempoSens >> 8) & 0xffL));
                            ImageFutureSPI[(adresse + 0x13)] = Convert.ToByte((tempoSens & 0xffL));
                            ImageFutureSPI[(adresse + 20)] = Convert.ToByte(((tempoSens2 >> 8) & 0xffL));
                            ImageFutureSPI[(adresse + 0x15)] = Convert.ToByte((tempoSens2 & 0xffL));
                            ImageFutureSPI[(adresse + 0x16)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["NbreEnrolement"].ToString());
                            // Three flags follow, 1 for True and 0 for False.
                            ImageFutureSPI[(adresse + 0x17)] = Convert.ToByte((bool.Parse(dataSet.Tables[0].Rows[ligne]["BuzzerBioVein"].ToString()) ? 1 : 0));
                            ImageFutureSPI[(adresse + 0x18)] = Convert.ToByte((bool.Parse(dataSet.Tables[0].Rows[ligne]["EffractionBioVein"].ToString()) ? 1 : 0));
                            ImageFutureSPI[(adresse + 0x19)] = Convert.ToByte((bool.Parse(dataSet.Tables[0].Rows[ligne]["ArrachementBioVein"].ToString()) ? 1 : 0));
                            break;
                        case 0x14:
                            // Same bit layout as the default case, minus the special-bit indexes
                            // at adresse + 0x1a and 0x1b, which keep their reset value.
                            ImageFutureSPI[(adresse + 14)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["NombreBit"].ToString());
                            ImageFutureSPI[(adresse + 15)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDebutCodeSite"].ToString());
                            ImageFutureSPI[(adresse + 0x10)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinCodeSite"].ToString());
                            ImageFutureSPI[(adresse + 0x11)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexDebutCodeDistributeur"].ToString());
                            ImageFutureSPI[(adresse + 0x12)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexFinCodeDistributeur"].ToString());
                            ImageFutureSPI[(adresse + 0x13)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDebutNumeroBadge"].ToString());
                            ImageFutureSPI[(adresse + 20)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinNumeroBadge"].ToString());
                            ImageFutureSPI[(adresse + 0x15)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["Parite"].ToString());
                            ImageFutureSPI[(adresse + 0x16)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDébutParité1"].ToString());
                            ImageFutureSPI[(adresse + 0x17)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinParité1"].ToString());
                            ImageFutureSPI[(adresse + 0x18)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDébutParité2"].ToString());
                            ImageFutureSPI[(adresse + 0x19)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinParité2"].ToString());
                            ImageFutureSPI[(adresse + 0x1c)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["NumLecteur1"].ToString());
                            ImageFutureSPI[(adresse + 0x1d)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["NumLecteur2"].ToString());
                            break;
                        case 0x67:
                            ImageFutureSPI[(adresse + 14)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["NombreBit"].ToString());
                            ImageFutureSPI[(adresse + 15)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["Parite"].ToString());
                            ImageFutureSPI[(adresse + 0x10)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDebutNumeroBadge"].ToString());
                            // Negative values become 0. Others are cast to byte without a check,
                            // so in the default unchecked context 300 is stored as 44.
                            if (int.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString()) >= 0)
                            {
                                ImageFutureSPI[(adresse + 0x11)] = (byte) int.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString());
                            }
                            else
                            {
                                ImageFutureSPI[(adresse + 0x11)] = 0;
                            }
                            break;
                        // Same layout as case 0x62, including the TempoSECUR offset of 3 and the
                        // incremented installation code.
                        case 0x66:
                            numeroSerie = int.Parse(dataSet.Tables[0].Rows[ligne]["NuméroSérieBioFx"].ToString());
                            codeInstallation = ParamInstall("CodeInstallation", 0) + 1;
                            ImageFutureSPI[(adresse + 14)] = Convert.ToByte(((numeroSerie >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 15)] = Convert.ToByte(((numeroSerie >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 0x10)] = Convert.ToByte((numeroSerie & 0xff));
                            if (int.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString()) >= 3)
                            {
                                ImageFutureSPI[(adresse + 0x11)] = Convert.ToByte(int.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString()) - 3);
                            }
                            else
                            {
                                ImageFutureSPI[(adresse + 0x11)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["TempoSECUR"].ToString());
                            }
                            ImageFutureSPI[(adresse + 0x12)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["TempoSENS"].ToString());
                            ImageFutureSPI[(adresse + 0x13)] = Convert.ToByte(((codeInstallation >> 0x10) & 0xff));
                            ImageFutureSPI[(adresse + 20)] = Convert.ToByte(((codeInstallation >> 8) & 0xff));
                            ImageFutureSPI[(adresse + 0x15)] = Convert.ToByte((codeInstallation & 0xff));
                            ImageFutureSPI[(adresse + 0x16)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDebutCodeSite"].ToString());
                            ImageFutureSPI[(adresse + 0x17)] = Convert.ToByte(ParamInstall("ModeEnrole", 0));
                            break;
                        default:
                            // The default layout is used by every code not listed above, including
                            // 0x04, 0x84, 0x88 and 0xD0. It holds bit counts and start and end
                            // indexes for the site code, distributor code, badge number, two
                            // parity ranges and special bits, then the two reader numbers at
                            // adresse + 0x1c and 0x1d.
                            ImageFutureSPI[(adresse + 14)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["NombreBit"].ToString());
                            ImageFutureSPI[(adresse + 15)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDebutCodeSite"].ToString());
                            ImageFutureSPI[(adresse + 0x10)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinCodeSite"].ToString());
                            ImageFutureSPI[(adresse + 0x11)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexDebutCodeDistributeur"].ToString());
                            ImageFutureSPI[(adresse + 0x12)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexFinCodeDistributeur"].ToString());
                            ImageFutureSPI[(adresse + 0x13)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDebutNumeroBadge"].ToString());
                            ImageFutureSPI[(adresse + 20)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinNumeroBadge"].ToString());
                            ImageFutureSPI[(adresse + 0x15)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["Parite"].ToString());
                            ImageFutureSPI[(adresse + 0x16)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDébutParité1"].ToString());
                            ImageFutureSPI[(adresse + 0x17)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinParité1"].ToString());
                            ImageFutureSPI[(adresse + 0x18)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDébutParité2"].ToString());
                            ImageFutureSPI[(adresse + 0x19)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinParité2"].ToString());
                            ImageFutureSPI[(adresse + 0x1a)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitDebutBitSpeciaux"].ToString());
                            ImageFutureSPI[(adresse + 0x1b)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["IndexBitFinBitSpeciaux"].ToString());
                            ImageFutureSPI[(adresse + 0x1c)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["NumLecteur1"].ToString());
                            ImageFutureSPI[(adresse + 0x1d)] = byte.Parse(dataSet.Tables[0].Rows[ligne]["NumLecteur2"].ToString());
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure stops the remaining rows of this pass; typeLecteur1 and typeLecteur2
                // keep whatever was set before it.
                TraceErreur.TracerErreur(exception);
            }

            // Zeroes 0x30 to 0x6F, which holds two reader blocks of 0x20 bytes: 0x30 for position
            // 1 and 0x50 (80) for the other position.
            InitImage(ref ImageFutureSPI, 0, 0x40, 0x30);
            DataSet dsLecteur = dta.GetDataSet("SELECT * FROM Lecteur WHERE Centrale = " + Centrale);
            try
            {
                int ligne;
                bool estBiovFxII;
                bool estType100;
                bool estType103;
                bool entryProx;
                string SQLQuery;
                for (ligne = 0; ligne < dsLecteur.Tables[0].Rows.Count; ligne++)
                {
                    estBiovFxII = false;
                    estType100 = false;
                    estType103 = false;
                    // The reader's position picks its block and its type from the earlier pass.
                    // The codes tested, 20, 100 and 0x67, are the normalized ones and drive the
                    // keypad mode below.
                    if (((int) dsLecteur.Tables[0].Rows[ligne]["Position"]) == 1)
                    {
                        adresse = 0x30;
                        if (typeLecteur1 == 20)
                        {
                            estBiovFxII = true;
                        }
                        if (typeLecteur1 == 100)
                        {
                            estType100 = true;
                        }
                        if (typeLecteur1 == 0x67)
                        {
                            estType103 = true;
                        }
                    }
                    else
                    {
                        adresse = 80;
                        if (typeLecteur2 == 20)
                        {
                            estBiovFxII = true;
                        }
                        if (typeLecteur2 == 100)
                        {
                            estType100 = true;
                        }
                        if (typeLecteur2 == 0x67)
                        {
                            estType103 = true;
                        }
                    }
                    // Rows that are not keypads get the full block; keypad rows take the else
                    // branch with mode 2.
                    if (!bool.Parse(dsLecteur.Tables[0].Rows[ligne]["EstUnClavier"].ToString()))
                    {
                        ImageFutureSPI[adresse] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["ModeAPB"].ToString());
                        if (version >= 0x22)
                        {
                            // At version 0x22 or above, bit 6 is added for the cycle test: ModeAPB
                            // 2 with the test on gives 0x42.
                            ImageFutureSPI[adresse] = (byte) (ImageFutureSPI[adresse] + (bool.Parse(dsLecteur.Tables[0].Rows[ligne]["modetestecycleAPB"].ToString()) ? 0x40 : 0));
                        }
                        ImageFutureSPI[(adresse + 1)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["TempoCarteIO"].ToString());
                        entryProx = bool.Parse(dsLecteur.Tables[0].Rows[ligne]["EntryProx"].ToString());
                        // Byte 2 holds a range. For EntryProx readers it is the keypad-integrated
                        // range. Otherwise it is the fingerprint range when a fingerprint is
                        // required, else the code range when below 0xff, else 0, so PlageCode 0xff
                        // means no range.
                        if (!entryProx)
                        {
                            if ((bool) dsLecteur.Tables[0].Rows[ligne]["ExigeEmpreinte"])
                            {
                                ImageFutureSPI[(adresse + 2)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["PlageEmpreinte"].ToString());
                            }
                            else if ((int) dsLecteur.Tables[0].Rows[ligne]["PlageCode"] < 0xff)
                            {
                                ImageFutureSPI[(adresse + 2)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["PlageCode"].ToString());
                            }
                            else
                            {
                                ImageFutureSPI[(adresse + 2)] = 0;
                            }
                        }
                        else
                        {
                            ImageFutureSPI[(adresse + 2)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["PlageClavierIntegrer"].ToString());
                        }
                        if ((bool) dsLecteur.Tables[0].Rows[ligne]["ControleCG"])
                        {
                            // Bit 7 carries the ControleCG flag: RessCG 5 with the check on gives
                            // 0x85. The cast keeps only the low byte.
                            ImageFutureSPI[(adresse + 3)] = (byte) (int.Parse(dsLecteur.Tables[0].Rows[ligne]["RessCG"].ToString()) + 0x80);
                        }
                        else
                        {
                            ImageFutureSPI[(adresse + 3)] = (byte) int.Parse(dsLecteur.Tables[0].Rows[ligne]["RessCG"].ToString());
                        }
                        // The resource and tempo bytes follow at adresse + 4 to 14, one byte each.
                        // byte.Parse throws above 255 and ends the pass.
                        ImageFutureSPI[(adresse + 4)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["TempoCG"].ToString());
                        ImageFutureSPI[(adresse + 5)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["RessBP"].ToString());
                        ImageFutureSPI[(adresse + 6)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["RessCP"].ToString());
                        ImageFutureSPI[(adresse + 7)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["TempoCP"].ToString());
                        ImageFutureSPI[(adresse + 8)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["RessDV"].ToString());
                        ImageFutureSPI[(adresse + 9)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["RessPB"].ToString());
                        ImageFutureSPI[(adresse + 10)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["TempoPB"].ToString());
                        ImageFutureSPI[(adresse + 11)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["RessAA"].ToString());
                        ImageFutureSPI[(adresse + 12)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["TempoAA"].ToString());
                        ImageFutureSPI[(adresse + 13)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["PlageAccompagnateur"].ToString());
                        ImageFutureSPI[(adresse + 14)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["TempoAccompagnateur"].ToString());
                        // The keypad mode is tested in this order. A digicode resource wins: 6
                        // when GetTypeLecteurCentrale returns 100 for it, else 1. Next, EntryProx
                        // or type 0x67 gives 3, BiovFxII gives 4, and type 100 with an associated
                        // reader gives 5; anything else gives 0. A type-20 reader with a digicode
                        // resource therefore gets 1 or 6, not 4. Mode 2 is set only for keypad
                        // rows below.
                        int modeClavier = 0;
                        if (int.Parse(dsLecteur.Tables[0].Rows[ligne]["RessourceDigicode"].ToString()) > 0)
                        {
                            if (this.GetTypeLecteurCentrale(Centrale, 0x16, int.Parse(dsLecteur.Tables[0].Rows[ligne]["RessourceDigicode"].ToString()), version) == 100)
                            {
                                modeClavier = 6;
                            }
                            else
                            {
                                modeClavier = 1;
                            }
                        }
                        else if (entryProx || estType103)
                        {
                            modeClavier = 3;
                        }
                        else if (estBiovFxII)
                        {
                            modeClavier = 4;
                        }
                        else if (estType100 && this.GetLecteurAssocie(int.Parse(dsLecteur.Tables[0].Rows[ligne]["Position"].ToString()), Centrale) > 0)
                        {
                            modeClavier = 5;
                        }
                        else
                        {
                            modeClavier = 0;
                        }
                        ImageFutureSPI[(adresse + 15)] = (byte) modeClavier;
                        if (modeClavier == 6)
                        {
                            // In mode 6 the entry-delay byte comes from DelaiCodeNPP, and is 0
                            // when that column is empty; other modes use DélaiSaisie.
                            if ((dsLecteur.Tables[0].Rows[ligne]["DelaiCodeNPP"].ToString() != "") && (dsLecteur.Tables[0].Rows[ligne]["DelaiCodeNPP"] != null))
                            {
                                ImageFutureSPI[(adresse + 0x10)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["DelaiCodeNPP"].ToString());
                            }
                            else
                            {
                                ImageFutureSPI[(adresse + 0x10)] = 0;
                            }
                        }
                        else
                        {
                            ImageFutureSPI[(adresse + 0x10)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["DélaiSaisie"].ToString());
                        }
                        // Tries, lock delay and integrated range complete the fixed bytes at
                        // adresse + 0x11 to 0x13.
                        ImageFutureSPI[(adresse + 0x11)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["NombreEssais"].ToString());
                        ImageFutureSPI[(adresse + 0x12)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["DélaiBlocage"].ToString());
                        ImageFutureSPI[(adresse + 0x13)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["PlageClavierIntegrer"].ToString());
                        // Receives the block start (0x30 or 0x50) and the version read at the
                        // start of the method.
                        this.ChargementProfilsLecteur(int.Parse(dsLecteur.Tables[0].Rows[ligne]["Lecteur"].ToString()), adresse, version, true);
                        // A remote-command value of 4 or more opens the reader now and lowers the
                        // stored value by 4; for example, 5 becomes 1. The next build therefore
                        // does not open it again unless the value was 8 or more. The update runs
                        // at once, so it stays even if a later step of this build fails.
                        if (int.Parse(dsLecteur.Tables[0].Rows[ligne]["Télécommande"].ToString()) >= 4)
                        {
                            this.OuvertureLecteur(Centrale, int.Parse(dsLecteur.Tables[0].Rows[ligne]["Position"].ToString()));
                            int telecommande = int.Parse(dsLecteur.Tables[0].Rows[ligne]["Télécommande"].ToString()) - 4;
                            SQLQuery = "UPDATE lecteur SET Télécommande=" + telecommande.ToString() + " WHERE lecteur=" + ((int) dsLecteur.Tables[0].Rows[ligne]["Lecteur"]);
                            dta.ExecuteNonQuery(SQLQuery);
                        }
                    }
                    else
                    {
                        // Keypad rows skip the reader parameters. They get mode 2 at adresse + 15,
                        // then entry delay, tries, lock delay, integrated range and code range;
                        // PlageCode 0xff is written as is.
                        ImageFutureSPI[(adresse + 15)] = 2;
                        ImageFutureSPI[(adresse + 0x10)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["DélaiSaisie"].ToString());
                        ImageFutureSPI[(adresse + 0x11)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["NombreEssais"].ToString());
                        ImageFutureSPI[(adresse + 0x12)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["DélaiBlocage"].ToString());
                        ImageFutureSPI[(adresse + 0x13)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["PlageClavierIntegrer"].ToString());
                        ImageFutureSPI[(adresse + 20)] = byte.Parse(dsLecteur.Tables[0].Rows[ligne]["PlageCode"].ToString());
                        this.ChargementProfilsLecteur(int.Parse(dsLecteur.Tables[0].Rows[ligne]["Lecteur"].ToString()), adresse, version, true);
                    }
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }

            // Automations are numbered from 1 in query order, with one 0x40-byte slot each
            // starting at 0x80. The area from 0x70 up to 0x1070 is first filled with 0xff.
            int indexAutomatisme = 1;
            adresse = 0x80;
            InitImage(ref ImageFutureSPI, 0xff, 0x1000, 0x70);
            // Filtered by Centrale, unlike the range, holiday and group queries below.
            DataSet dsAutomatisme = dta.GetDataSet("SELECT * FROM Automatisme where Centrale = " + Centrale);
            try
            {
                int ligne;
                int indexCar;
                for (ligne = 0; ligne < dsAutomatisme.Tables[0].Rows.Count; ligne++)
                {
                    // Each slot is zeroed first, so the bytes after the string are zeros up to the
                    // end of the slot.
                    InitImage(ref ImageFutureSPI, 0, 0x40, adresse);
                    // Byte 0 is the index, plus 0x80 when DésactiveAuto is 1: the third
                    // automation, disabled, gives 0x83. Convert.ToByte throws once the sum passes
                    // 255.
                    ImageFutureSPI[adresse] = Convert.ToByte(indexAutomatisme + ((int.Parse(dsAutomatisme.Tables[0].Rows[ligne]["DésactiveAuto"].ToString()) == 1) ? 0x80 : 0));
                    string chaine = dsAutomatisme.Tables[0].Rows[ligne]["Chaine"].ToString();
                    for (indexCar = 0; indexCar < Encoding.Default.GetBytes(chaine).Length; indexCar++)
                    {
                        ImageFutureSPI[(adresse + indexCar) + 1] = Encoding.Default.GetBytes(chaine)[indexCar];
                    }
                    // Stores the slot number just used in the database, so the row's IndexCentrale
                    // matches its position in the image.
                    dta.ExecuteNonQuery("Update Automatisme set IndexCentrale = " + indexAutomatisme + " where centrale = " + Centrale + " AND Automatisme=" + int.Parse(dsAutomatisme.Tables[0].Rows[ligne]["Automatisme"].ToString()));
                    indexAutomatisme++;
                    adresse += 0x40;
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }

            adresse = 0x1070;
            int indexPlage = 0;
            InitImage(ref ImageFutureSPI, 0xff, 0x3300, adresse);
            // Not filtered by Centrale, so every automation range is written. Each range has a
            // fixed slot of 0x198 (408) bytes, and 0x3300 / 0x198 = 32 slots fit in the area.
            DataSet dsPlageAutom = dta.GetDataSet("SELECT * FROM PlageAutom ORDER BY PlageAutom");
            try
            {
                int ligne;
                int jour;
                for (ligne = 0; ligne < dsPlageAutom.Tables[0].Rows.Count; ligne++)
                {
                    string[] jours = new string[8];
                    jours[0] = dsPlageAutom.Tables[0].Rows[ligne]["Lundi"].ToString();
                    jours[1] = dsPlageAutom.Tables[0].Rows[ligne]["Mardi"].ToString();
                    jours[2] = dsPlageAutom.Tables[0].Rows[ligne]["Mercredi"].ToString();
                    jours[3] = dsPlageAutom.Tables[0].Rows[ligne]["Jeudi"].ToString();
                    jours[4] = dsPlageAutom.Tables[0].Rows[ligne]["Vendredi"].ToString();
                    jours[5] = dsPlageAutom.Tables[0].Rows[ligne]["Samedi"].ToString();
                    jours[6] = dsPlageAutom.Tables[0].Rows[ligne]["Dimanche"].ToString();
                    jours[7] = dsPlageAutom.Tables[0].Rows[ligne]["Feriés"].ToString();
                    indexPlage = int.Parse(dsPlageAutom.Tables[0].Rows[ligne]["plageAutom"].ToString()) - 1;
                    // PlageAutom is 1-based: range 3 starts at 0x1070 + 2 × 0x198 = 0x13A0.
                    adresse = 0x1070 + (indexPlage * 0x198);
                    jour = 0;
                    // The first eight bytes of the slot are zeroed and skipped, so the day strings
                    // start at slot + 8.
                    while (jour < 8)
                    {
                        ImageFutureSPI[adresse] = 0;
                        jour++;
                        adresse++;
                    }
                    for (jour = 0; jour < 8; jour++)
                    {
                        // ChargementCreneau writes one day's string and returns the next free
                        // address. The calls chain Monday through Sunday, then holidays, in the
                        // order of the jours array.
                        adresse = this.ChargementCreneau(adresse, jours[jour]);
                    }
                    // Zeroes the 80 bytes that follow the last day's data.
                    for (jour = 0; jour < 80; jour++)
                    {
                        ImageFutureSPI[adresse + jour] = 0;
                    }
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }

            adresse = 0x4370;
            // Timetables fill 0x4370 to 0xA96F; their content comes from
            // CalculPlagesHorairesC1P2FX.
            InitImage(ref ImageFutureSPI, 0xff, 0x6600, adresse);
            this.CalculPlagesHorairesC1P2FX(adresse, Centrale);

            adresse = 0xa970;
            InitImage(ref ImageFutureSPI, 0xff, 0x900, adresse);
            // Holidays are not filtered by Centrale and are written in date order.
            DataSet dsFérié = dta.GetDataSet("SELECT * FROM Férié ORDER BY Date");
            try
            {
                int ligne;
                for (ligne = 0; ligne < dsFérié.Tables[0].Rows.Count; ligne++)
                {
                    // Builds a 12-character period: the start date, then the end date, each as
                    // two-digit day, month and year. The direct DateTime casts mean a null date
                    // throws and stops the holiday pass.
                    string sPeriode = ((DateTime) dsFérié.Tables[0].Rows[ligne]["Date"]).ToString("ddMMyy") + ((DateTime) dsFérié.Tables[0].Rows[ligne]["Au"]).ToString("ddMMyy");
                    // ChargementPeriode returns the next address, so periods are packed one after
                    // another, with 1 passed for renewable periods.
                    adresse = this.ChargementPeriode(adresse, sPeriode, ((bool) dsFérié.Tables[0].Rows[ligne]["Renouvelable"]) ? 1 : 0);
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }

            int maxCompteur = 0;
            int indexGroupe = 0;
            int groupe = 0;
            // Each group has a 10-byte slot from 0xb270 and a 0x10-byte label slot from 0xda70.
            // Both areas hold 1024 slots (0x2800 / 10 and 0x4000 / 0x10).
            adresse = 0xb270;
            InitImage(ref ImageFutureSPI, 0xff, 0x2800, adresse);
            InitImage(ref ImageFutureSPI, 0xff, 0x4000, 0xda70);
            DataSet dsGroupe = dta.GetDataSet("SELECT * FROM Groupe ORDER BY Groupe");
            try
            {
                int ligne;
                for (ligne = 0; ligne < dsGroupe.Tables[0].Rows.Count; ligne++)
                {
                    groupe = int.Parse(dsGroupe.Tables[0].Rows[ligne]["Groupe"].ToString());
                    // Groups are 1-based. Group 3 uses 0xb284, with its counter at 0xb286 and
                    // 0xb287, its elevator data from 0xb288 and its label slot at 0xda90. Group 0
                    // gives a negative index, which ends the pass.
                    adresse = 0xb270 + ((groupe - 1) * 10);
                    this.CalculPlageGroupe(adresse, Centrale, groupe);
                    // With this increment and the pre-increments below, the 16-bit MaxCompteur
                    // lands at slot + 2 and slot + 3, big-endian; slot + 1 is not written here.
                    adresse++;
                    maxCompteur = int.Parse(dsGroupe.Tables[0].Rows[ligne]["MaxCompteur"].ToString());
                    ImageFutureSPI[++adresse] = Convert.ToByte(((maxCompteur >> 8) & 0xff));
                    ImageFutureSPI[++adresse] = Convert.ToByte((maxCompteur & 0xff));
                    indexGroupe = (groupe - 1) * 4;
                    // These flags go to ImageFuture, 4 bytes per group starting at 0xb0: Interdit
                    // in the first byte, Interdittrasite in the fourth.
                    ImageFuture[0xb0 + indexGroupe] = Convert.ToByte((bool.Parse(dsGroupe.Tables[0].Rows[ligne]["Interdit"].ToString()) ? 1 : 0));
                    ImageFuture[(0xb0 + indexGroupe) + 3] = Convert.ToByte((bool.Parse(dsGroupe.Tables[0].Rows[ligne]["Interdittrasite"].ToString()) ? 1 : 0));
                    // The elevator data starts at slot + 4.
                    this.CalculCarteascenseurC1P2FX(++adresse, Centrale, groupe);
                    adresse = 0xda70 + ((groupe - 1) * 0x10);
                    string s = dsGroupe.Tables[0].Rows[ligne]["Libellé"].ToString();
                    int count = Encoding.Default.GetBytes(s).Length;
                    // Label bytes start one byte into the label slot and are cut to 16 bytes.
                    if (count > 0x10)
                    {
                        Array.Copy(Encoding.Default.GetBytes(s), 0, ImageFutureSPI, adresse + 1, 0x10);
                    }
                    else
                    {
                        Array.Copy(Encoding.Default.GetBytes(s), 0, ImageFutureSPI, adresse + 1, count);
                    }
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }

            adresse = 0x11a70;
            // This call handles its own area from 0x11a70, and no InitImage is made for it here.
            // The next section starts at 0x13870, 0x1E00 bytes later.
            this.CalculGroupeEntreesSorties(Centrale, adresse);

            adresse = 0x13870;
            // Site codes are 16-bit big-endian pairs, and the 0x20-byte area holds 16 of them
            // before the distributor code at 0x13890.
            InitImage(ref ImageFutureSPI, 0xff, 0x20, adresse);
            DataSet dsCodeSite = dta.GetDataSet("SELECT * FROM CentraleCodeSite Where Centrale = " + Centrale);
            int nbCodesSite = 0;
            try
            {
                int ligne;
                for (ligne = 0; ligne < dsCodeSite.Tables[0].Rows.Count; ligne++)
                {
                    // Direct cast: codeSite must be a boxed Int32. For example, code 0x1234 gives
                    // 0x12, 0x34.
                    ImageFutureSPI[adresse] = Convert.ToByte(((((int) dsCodeSite.Tables[0].Rows[ligne]["codeSite"]) >> 8) & 0xff));
                    ImageFutureSPI[adresse + 1] = Convert.ToByte((((int) dsCodeSite.Tables[0].Rows[ligne]["codeSite"]) & 0xff));
                    adresse += 2;
                    nbCodesSite++;
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }

            adresse = 0x13890;
            // No InitImage covers 0x13892 to 0x138AF, so those bytes keep the 0xff set at the
            // start.
            int codeDistributeur = ParamInstall("CodeDistributeur", 0);
            ImageFutureSPI[adresse] = Convert.ToByte(((codeDistributeur >> 8) & 0xff));
            ImageFutureSPI[adresse + 1] = Convert.ToByte((codeDistributeur & 0xff));
            adresse = 0x138b0;
            // Messages use 0x20-byte slots numbered from 0; 0x3000 bytes hold 384 of them.
            InitImage(ref ImageFutureSPI, 0xff, 0x3000, adresse);
            DataSet dsMessage = dta.GetDataSet("SELECT * FROM MessageC1P2FX Where Centrale = " + Centrale);
            int adresseMessage = 0;
            string ligne1 = "";
            string ligne2 = "";
            try
            {
                int ligne;
                int indexCar;
                for (ligne = 0; ligne < dsMessage.Tables[0].Rows.Count; ligne++)
                {
                    // An empty line is left blank.
                    ligne1 = "";
                    ligne2 = "";
                    if (dsMessage.Tables[0].Rows[ligne]["Ligne1"].ToString() != "")
                    {
                        // ToUpper follows the current culture.
                        ligne1 = dsMessage.Tables[0].Rows[ligne]["Ligne1"].ToString().ToUpper();
                    }
                    if (dsMessage.Tables[0].Rows[ligne]["Ligne2"].ToString() != "")
                    {
                        ligne2 = dsMessage.Tables[0].Rows[ligne]["Ligne2"].ToString().ToUpper();
                    }
                    // The target address is the slot of the row's message.
                    if (dsMessage.Tables[0].Rows[ligne]["Message"].ToString().Length > 0)
                    {
                        // Message 3 lands at 0x138b0 + 0x60 = 0x13910, with its second line at
                        // 0x13920.
                        adresseMessage = adresse + (0x20 * int.Parse(dsMessage.Tables[0].Rows[ligne]["Message"].ToString()));
                    }
                    for (indexCar = 0; indexCar < Encoding.Default.GetBytes(ligne1).Length; indexCar++)
                    {
                        // Each line is cut to its first 16 bytes, so it stays within its half of
                        // the slot.
                        if (indexCar < 0x10)
                        {
                            ImageFutureSPI[adresseMessage + indexCar] = Encoding.Default.GetBytes(ligne1)[indexCar];
                        }
                    }
                    // The second line always starts 16 bytes into the slot, whatever the length of
                    // the first.
                    adresseMessage += 0x10;
                    for (indexCar = 0; indexCar < Encoding.Default.GetBytes(ligne2).Length; indexCar++)
                    {
                        if (indexCar < 0x10)
                        {
                            ImageFutureSPI[adresseMessage + indexCar] = Encoding.Default.GetBytes(ligne2)[indexCar];
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }

            adresse = 0x168b0;
            // Transit delays use two tables of two-byte entries: 0x168b0 for the position-1 reader
            // type and 0x16ab0 for position 2.
            InitImage(ref ImageFutureSPI, 0xff, 0x200, adresse);
            int typeLecteurCentrale1 = 0;
            int typeLecteurCentrale2 = 0;
            DataSet dsTypeLecteurCentrale = dta.GetDataSet("Select * From TypeLecteurCentrale where Centrale = " + Centrale);
            try
            {
                int ligne;
                for (ligne = 0; ligne < dsTypeLecteurCentrale.Tables[0].Rows.Count; ligne++)
                {
                    // Positions other than 1 and 2 are ignored, and a missing position leaves its
                    // type at 0.
                    switch (int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[ligne]["Position"].ToString()))
                    {
                        case 1:
                            typeLecteurCentrale1 = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[ligne]["TypeLecteurCentrale"].ToString());
                            break;
                        case 2:
                            typeLecteurCentrale2 = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[ligne]["TypeLecteurCentrale"].ToString());
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }

            int delai = 0;
            int adresseDelai = 0;
            // When a type is 0, the query also matches rows whose Lecteur2 is 0.
            DataSet dsDelaiTransit = dta.GetDataSet("Select * From DelaiTransit Where Lecteur2 =" + typeLecteurCentrale1 + " Or Lecteur2 = " + typeLecteurCentrale2 + " order by Lecteur2");
            try
            {
                int ligne;
                for (ligne = 0; ligne < dsDelaiTransit.Tables[0].Rows.Count; ligne++)
                {
                    // The delay is multiplied by 60 and stored on two bytes: 2 gives 120, i.e.
                    // 0x00, 0x78.
                    delai = int.Parse(dsDelaiTransit.Tables[0].Rows[ligne]["Delai"].ToString()) * 60;
                    adresseDelai = this.GetAdresseLecteur(int.Parse(dsDelaiTransit.Tables[0].Rows[ligne]["Lecteur1"].ToString())) - 1;
                    // The position-1 test comes first, so when both positions share a type, every
                    // row goes to the first table.
                    if (int.Parse(dsDelaiTransit.Tables[0].Rows[ligne]["Lecteur2"].ToString()) == typeLecteurCentrale1)
                    {
                        // GetAdresseLecteur is 1-based here: address 5 lands at 0x168b0 + 8 =
                        // 0x168b8.
                        adresseDelai = (adresseDelai * 2) + 0x168b0;
                    }
                    else
                    {
                        adresseDelai = (adresseDelai * 2) + 0x16ab0;
                    }
                    ImageFutureSPI[adresseDelai] = Convert.ToByte(((delai >> 8) & 0xff));
                    ImageFutureSPI[adresseDelai + 1] = Convert.ToByte((delai & 0xff));
                }
            }
            catch (Exception exception)
            {
                TraceErreur.TracerErreur(exception);
            }
        }
    }
}
