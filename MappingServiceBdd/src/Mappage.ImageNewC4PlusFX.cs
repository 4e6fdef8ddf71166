/*
 * Fills the 102940-byte ImageFutureSPI buffer for one Centrale from database tables, one section
 * at a time, each at a fixed start offset: header parameters, reader blocks, automatismes, time
 * ranges, holidays, groups, site codes, the distributor code, messages and transit delays. The
 * sections follow each other without overlap; for example 640 + 4096 = 4736 and 4736 + 204*4*16 =
 * 17792. Each section has its own try block, so a bad row is traced, ends only that section's
 * loop, and the later sections are still written. Two helpers return a reader's stored Position
 * from the Lecteur table.
 */
using System;
using System.Data;
using System.Text;
using DataProvider = DataAccess.DataProvider;
using TraceErreur = TracageErreurs.TraceErreur;

namespace MappingServiceBdd
{
    /// <summary>
    /// Charge les infos de la base de données dans le ImageDump.
    /// </summary>
    public partial class Mappage
    {
        /// <summary>
        /// The password bytes and the group flags are written into ImageFuture rather than
        /// ImageFutureSPI. This method does not create ImageFuture, so it must already hold at
        /// least 176 + 4 * (highest group - 1) + 4 bytes before the call.
        /// </summary>
        public void SetImageCentraleNewC4PLUSFX(int Centrale)
        {           
            // Presetting every byte to 0xFF means any area that no section writes reads 0xFF. This
            // covers the 64 bytes from 98752 to 98815 and everything after 99840.
            ImageFutureSPI = new byte[102940];
            for (int i = 0; i < ImageFutureSPI.Length; i++)
                ImageFutureSPI[i] = 0xFF;

            // Les 640 premiers octets sont de type C1+ FX
            InitImage(ref ImageFutureSPI, 0, 640, 0);

            // This one connection object serves every query in the method, and also the
            // IndexCentrale update in the automatisme loop.
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);

            DataSet DsCentrale = dataAccess.GetDataSet("SELECT * FROM Centrale WHERE Centrale = " + Centrale);
            try
            {
                // If the Centrale has no row, the header bytes keep the content set by the
                // InitImage call above, and the method carries on with the reader section.
                if (DsCentrale.Tables[0].Rows.Count > 0)
                {
                    // ligne 0
                    int i = 0;
                    string motPasse = DsCentrale.Tables[0].Rows[0]["motpasse"].ToString();
                    for (int j = 0; j < 3 && j < Encoding.Default.GetBytes(motPasse).Length; j++)
                    {
                        // These three bytes go into ImageFuture, not ImageFutureSPI, at indexes 12
                        // to 14. A shorter password leaves the rest at 0.
                        ImageFuture[12 + j] = (byte)(Encoding.Default.GetBytes(motPasse)[j]);
                    }
                    // byte.Parse throws for values above 255 or for non-numeric text. The catch
                    // below then leaves the remaining header bytes unwritten.
                    ImageFutureSPI[0] = byte.Parse(DsCentrale.Tables[0].Rows[0]["EffractionBoitier"].ToString());
                    ImageFutureSPI[1] = byte.Parse(DsCentrale.Tables[0].Rows[0]["TestAlimentation"].ToString());
                    // Byte 2 packs two values: APB in the low bits, plus 2 when TypeRacoord is 1.
                    // For example, APB 1 with TypeRacoord 1 gives 3, and with any other
                    // TypeRacoord it gives 1.
                    i = int.Parse(DsCentrale.Tables[0].Rows[0]["APB"].ToString());
                    i += (int)DsCentrale.Tables[0].Rows[0]["TypeRacoord"] == 1 ? 2 : 0;
                    ImageFutureSPI[2] = (byte)(i);

                    // ATB is stored in minutes and written as seconds, big-endian, high byte
                    // first. For example, 5 minutes gives 300, written as 0x01 then 0x2C. Only the
                    // low 16 bits are kept, so values above 65535 seconds wrap around.
                    int temps = ((int)DsCentrale.Tables[0].Rows[0]["ATB"]) * 60;
                    ImageFutureSPI[3] = (byte)(temps / 256 & 0xFF);
                    ImageFutureSPI[4] = (byte)(temps & 0xFF);

                    // DélaiTransit uses the same minutes-to-seconds, high-byte-first encoding as
                    // ATB, in bytes 5 and 6.
                    temps = int.Parse(DsCentrale.Tables[0].Rows[0]["DélaiTransit"].ToString()) * 60;
                    ImageFutureSPI[5] = (byte)(temps / 256 & 0xFF);
                    ImageFutureSPI[6] = (byte)(temps & 0xFF);

                    // The value from AdresseCartesEntrees is truncated to int. Its low 16 bits go
                    // into bytes 7 and 8, high byte first.
                    temps = (int)AdresseCartesEntrees(Centrale);
                    ImageFutureSPI[7] = (byte)(temps / 256 & 0xFF);
                    ImageFutureSPI[8] = (byte)(temps & 0xFF);


                    // bool.Parse accepts only "True" or "False" text, in any letter case, so the
                    // column's ToString form must be one of these.
                    ImageFutureSPI[9] = (byte)(bool.Parse(DsCentrale.Tables[0].Rows[0]["ModeHeureEteHiver"].ToString()) ? 1 : 0);
                    i = int.Parse(DsCentrale.Tables[0].Rows[0]["NiveauAlerte"].ToString());
                    // The cast keeps only the low 8 bits of NiveauAlerte.
                    ImageFutureSPI[10] = (byte)i;
                }
            }//Try
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
            // 
            //	Offsets qui seront utilisés dans ConfigLecteur, qui calcule les 4/5/6 octets de paramétrage des cartes
            //	(selon le type de carte) 
            int Offset = 12, OffsetPos = 128;
            // This variable is reused. It first holds the reader's slot number, then, after the
            // type mapping, the reader type code. The type code is what gets written and what
            // ConfigLecteur receives.
            int Position = 0;

            DataSet DsLecteurs = dataAccess.GetDataSet("SELECT * FROM TypeLecteurCentrale WHERE Centrale = " + Centrale);
            try
            {

                // Each row is one reader, and its Position column picks a 128-byte block. A
                // Position outside 1 to 4 changes neither offset. For the first row that means
                // Offset 12 and OffsetPos 128; for later rows it means where the previous row's
                // writes ended.
                for (int i = 0; i < DsLecteurs.Tables[0].Rows.Count; i++)
                {
                    //	Le Offset dépend juste de la position?
                    Position = int.Parse(DsLecteurs.Tables[0].Rows[i]["Position"].ToString());
                    switch (Position)
                    {
                        // OffsetPos is always the block start plus 20. ConfigLecteur writes the
                        // card parameter bytes there.
                        case 1:
                            Offset = 128;
                            OffsetPos = 148;
                            break;
                        case 2:
                            Offset = 256;
                            OffsetPos = 276;
                            break;
                        case 3:
                            Offset = 384;
                            OffsetPos = 404;
                            break;
                        case 4:
                            Offset = 512;
                            OffsetPos = 532;
                            break;
                    }
                    // This is the start of the type mapping. Most branches test the low 7 bits, so
                    // a high bit (128) set in the stored type does not change which branch is
                    // taken.
                    Position = int.Parse(DsLecteurs.Tables[0].Rows[i]["TypeLecteur"].ToString());
                    // 0x89 is remapped first. 0xD0 & 0x7F is 80, which no branch below matches, so
                    // 0xD0 (208) is written as is and handled by the default case.
                    if (Position == 0x89)
                    {
                        Position = 0xD0;
                    }

                    // Types 4 to 7 collapse to 4, and the high bit is kept when it was set. For
                    // example, 6 gives 4 and 0x85 (133) gives 0x84 (132). Exactly 128 has low bits
                    // 0, so it is not matched here.
                    if ((Position & 0x7F) == 4 || (Position & 0x7F) == 5 || (Position & 0x7F) == 6 || (Position & 0x7F) == 7)
                    {
                        Position = 4 + (Position > 128 ? 128 : 0);
                    }
                    else if ((Position & 0x7F) == 8 || (Position & 0x7F) == 9)
                    {
                        // Types 8 and 9 map to 0x88, whether or not the high bit was set.
                        Position = 0x88;
                    }
                    else if ((Position & 0x7F) == 20)
                    {
                        // The branches for 20, 48, 64 and 96 only clear the high bit. For example,
                        // 0x94 (148) becomes 20.
                        Position = 0x14;
                    }
                    else if ((Position & 0x7F) == 48)
                    {
                        Position = 0x30;
                    }
                    else if ((Position & 0x7F) == 64)
                    {
                        Position = 0x40;
                    }
                    else if ((Position & 0x7F) == 66)
                    {
                        // Type 66, or 194 with the high bit set, becomes 0x62 (98). The switch
                        // below then handles it in the BioC1P2 FX ANNEXE case. Types such as 97,
                        // 98, 99, 100, 101 and 102 match no branch and pass through unchanged.
                        Position = 0x62;
                    }
                    else if ((Position & 0x7F) == 96)
                    {
                        Position = 0x60;
                    }
                    else if (Position == 10) // Code en ascii ( Déporté ) 27/10/08
                    {
                        // Only the exact value 10 is tested here, not its low 7 bits, so 138 is
                        // not remapped.
                        Position = 0x04;
                    }

                    // The type takes two bytes, high byte first. For example, the position 1 block
                    // gets it at 128 and 129. Every payload write below then pre-increments
                    // Offset, so the payload starts at block + 2.
                    ImageFutureSPI[Offset] = (byte)(Position / 256 & 0xFF);
                    ImageFutureSPI[++Offset] = (byte)(Position & 0xFF);

                    /// Types BioC1P2FX
                    int temp;
                    // The switch runs on the mapped type, so each case's byte layout depends on
                    // the type left by the mapping above, not on the raw column.
                    switch (Position)
                    {
                        case 96:
                            // For position 1, MessageLecteur lands at 130 and AdresseLecteur at
                            // 131.
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["MessageLecteur"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["AdresseLecteur"].ToString());
                            break;

                        case 48:
                            // The serial is a 24-bit number written in three bytes, high byte
                            // first. For example, 0x012345 gives 0x01, 0x23, 0x45. The direct
                            // (int) cast throws unless the column holds an Int32. That exception
                            // ends the whole reader loop through the outer catch.
                            temp = (int)DsLecteurs.Tables[0].Rows[i]["NuméroSérieBioFX"];
                            ImageFutureSPI[++Offset] = (byte)(temp / 0x10000 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(temp / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(temp & 0xFF);
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSECUR"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSENS"].ToString());
                            break;

                        case 98:        // BioC1P2 FX ANNEXE
                            int biofx = int.Parse(DsLecteurs.Tables[0].Rows[i]["NuméroSérieBioFx"].ToString());
                            // The installation code is written as ParamInstall's value plus 1, in
                            // three bytes, high byte first.
                            int Installation = ParamInstall("CodeInstallation") + 1;
                            ImageFutureSPI[++Offset] = (byte)(biofx / 0x10000 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(biofx / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(biofx & 0xFF);
                            // A TempoSECUR of 3 or more is stored reduced by 3, and smaller values
                            // are stored as they are. For example, 5 gives 2, and 2 also gives 2.
                            if (int.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSECUR"].ToString()) >= 3)
                            {
                                ImageFutureSPI[++Offset] = (byte)(int.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSECUR"].ToString()) - 3);
                            }
                            else
                            {
                                ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSECUR"].ToString());
                            }

                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSENS"].ToString());
                            ImageFutureSPI[++Offset] = (byte)(Installation / 0x10000 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(Installation / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(Installation & 0xFF);
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDebutCodeSite"].ToString());
                            // The cast keeps the low 8 bits of the ModeEnrole setting.
                            ImageFutureSPI[++Offset] = (byte)ParamInstall("ModeEnrole");
                            break;

                        // This layout is byte for byte the same as case 98. It writes 11 payload
                        // bytes after the two type bytes.
                        case 102:       // BioC1P2 FX ANNEXE VENTILATION
                            biofx = int.Parse(DsLecteurs.Tables[0].Rows[i]["NuméroSérieBioFx"].ToString());
                            int codeinstallation = ParamInstall("CodeInstallation") + 1;
                            ImageFutureSPI[++Offset] = (byte)(biofx / 0x10000 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(biofx / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(biofx & 0xFF);
                            if (int.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSECUR"].ToString()) >= 3)
                            {
                                ImageFutureSPI[++Offset] = (byte)(int.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSECUR"].ToString()) - 3);
                            }
                            else
                            {
                                ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSECUR"].ToString());
                            }

                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSENS"].ToString());
                            ImageFutureSPI[++Offset] = (byte)(codeinstallation / 0x10000 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(codeinstallation / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(codeinstallation & 0xFF);
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDebutCodeSite"].ToString());
                            ImageFutureSPI[++Offset] = (byte)ParamInstall("ModeEnrole");
                            break;

                        case 99:        // BioVein
                            temp = int.Parse(DsLecteurs.Tables[0].Rows[i]["NuméroSérieBioFX"].ToString());
                            ImageFutureSPI[++Offset] = (byte)(temp / 0x10000 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(temp / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(temp & 0xFF);
                            temp = (int)DsLecteurs.Tables[0].Rows[i]["TempoSECUR"];
                            ImageFutureSPI[++Offset] = (byte)(temp);

                            // TempoSENS and TempoSENS2 are each written as a 16-bit value, high
                            // byte first. Higher bits are dropped.
                            long tempoSens = long.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSENS"].ToString());
                            long tempoSens2 = long.Parse(DsLecteurs.Tables[0].Rows[i]["TempoSENS2"].ToString());
                            ImageFutureSPI[++Offset] = (byte)(tempoSens / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(tempoSens & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(tempoSens2 / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(tempoSens2 & 0xFF);
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NbreEnrolement"].ToString());
                            // The three flags are written as one byte each, 1 for true and 0 for
                            // false.
                            ImageFutureSPI[++Offset] = (byte)(bool.Parse(DsLecteurs.Tables[0].Rows[i]["BuzzerBioVein"].ToString()) ? 1 : 0);
                            ImageFutureSPI[++Offset] = (byte)(bool.Parse(DsLecteurs.Tables[0].Rows[i]["EffractionBioVein"].ToString()) ? 1 : 0);
                            ImageFutureSPI[++Offset] = (byte)(bool.Parse(DsLecteurs.Tables[0].Rows[i]["ArrachementBioVein"].ToString()) ? 1 : 0);
                            break;

                        case 100:       // BIOVEIN ETH
                            // A direct cast again, so the column must hold an Int32 or the whole
                            // reader loop ends.
                            temp = (int)DsLecteurs.Tables[0].Rows[i]["NuméroSérieBioFx"];
                            ImageFutureSPI[++Offset] = (byte)(temp / 0x10000 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(temp / 0x100 & 0xFF);
                            ImageFutureSPI[++Offset] = (byte)(temp & 0xFF);
                            // This inner catch confines an address parse error to this reader. The
                            // bytes already written stay, the rest are skipped, and the loop still
                            // reaches ConfigLecteur.
                            try
                            {
                                string addressebio = DsLecteurs.Tables[0].Rows[i]["AdresseImmat"].ToString();
                                // An empty AdresseImmat writes nothing. In that case the
                                // AdresseInterface bytes follow the serial directly, with no gap.
                                if (addressebio != "" && addressebio.Length > 0)
                                {
                                    // Each of the four dot-separated parts becomes one byte. Fewer
                                    // than four parts, or a part above 255, throws and is caught
                                    // below.
                                    string[] parse = addressebio.Split('.');

                                    ImageFutureSPI[++Offset] = byte.Parse(parse[0]);
                                    ImageFutureSPI[++Offset] = byte.Parse(parse[1]);
                                    ImageFutureSPI[++Offset] = byte.Parse(parse[2]);
                                    ImageFutureSPI[++Offset] = byte.Parse(parse[3]);
                                }

                                string addressebioeth = DsLecteurs.Tables[0].Rows[i]["AdresseInterface"].ToString();
                                if (addressebioeth != "" && addressebioeth.Length > 0)
                                {
                                    string[] parse = addressebioeth.Split('.');

                                    ImageFutureSPI[++Offset] = byte.Parse(parse[0]);
                                    ImageFutureSPI[++Offset] = byte.Parse(parse[1]);
                                    ImageFutureSPI[++Offset] = byte.Parse(parse[2]);
                                    ImageFutureSPI[++Offset] = byte.Parse(parse[3]);
                                }
                            }
                            catch (Exception ex)
                            {
                                TraceErreur.TracerErreur(ex);
                            }
                          
                            break;

                        case 20:        // Périphérique Codage
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NombreBit"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDebutCodeSite"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinCodeSite"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexDebutCodeDistributeur"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexFinCodeDistributeur"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDebutNumeroBadge"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinNumeroBadge"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["Parite"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDébutParité1"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinParité1"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDébutParité2"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinParité2"].ToString());
                            // These two bytes are skipped so that NumLecteur1 lands at the same
                            // relative place as in the default layout, where the two special-bit
                            // indexes sit. The skipped bytes keep their earlier content.
                            Offset += 2;
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NumLecteur1"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NumLecteur2"].ToString());
                            // An empty NumLecteur3 writes no byte, so a non-empty NumLecteur4 then
                            // takes the third slot. The default case works the same way.
                            if (DsLecteurs.Tables[0].Rows[i]["NumLecteur3"].ToString() != "")
                            {
                                ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NumLecteur3"].ToString());
                            }
                            if (DsLecteurs.Tables[0].Rows[i]["NumLecteur4"].ToString() != "")
                            {
                                ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NumLecteur4"].ToString());
                            }
                            break;

                        // Type 101 has no payload. Only its two type bytes are written.
                        case 101:
                            break;

                        case 97:        // Périphérique Clavier
                        // Keyboard readers, the 0xD0 type and any type not listed above use this
                        // 16-byte layout, plus up to two optional reader numbers.
                        default:
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NombreBit"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDebutCodeSite"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinCodeSite"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexDebutCodeDistributeur"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexFinCodeDistributeur"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDebutNumeroBadge"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinNumeroBadge"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["Parite"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDébutParité1"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinParité1"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDébutParité2"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinParité2"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitDebutBitSpeciaux"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["IndexBitFinBitSpeciaux"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NumLecteur1"].ToString());
                            ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NumLecteur2"].ToString());
                            if (DsLecteurs.Tables[0].Rows[i]["NumLecteur3"].ToString() != "")
                            {
                                ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NumLecteur3"].ToString());
                            }
                            if (DsLecteurs.Tables[0].Rows[i]["NumLecteur4"].ToString() != "")
                            {
                                ImageFutureSPI[++Offset] = byte.Parse(DsLecteurs.Tables[0].Rows[i]["NumLecteur4"].ToString());
                            }
                            break;
                    }
                    // The first argument re-reads the row's slot number, because the variable
                    // Position now holds the mapped type. OffsetPos is the block start plus 20
                    // chosen above.
                    ConfigLecteur(int.Parse(DsLecteurs.Tables[0].Rows[i]["Position"].ToString()), int.Parse(DsLecteurs.Tables[0].Rows[i]["Centrale"].ToString()), Position, OffsetPos);
                } // for
            } // Try
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
            /// Autommatismes+F15

            // position dans ImageFutureSPI
            int PosDansImage = 1;

            // The automatisme area runs from 640 to 4735. That gives 4096 / 64 = 64 slots, and
            // slots with no row stay 0xFF.
            Offset = 640;

            InitImage(ref ImageFutureSPI, 0xFF, 4096, Offset);

            DataSet DsAutom = dataAccess.GetDataSet("SELECT * FROM Automatisme where Centrale = " + Centrale);
            try
            {
                for (int i = 0; i < DsAutom.Tables[0].Rows.Count; i++)
                {
                    // Each used slot is zeroed first, so a Chaine shorter than 63 bytes is
                    // followed by zero bytes.
                    InitImage(ref ImageFutureSPI, 0x00, 64, Offset);
                    // The first slot byte is the 1-based slot index, with 0x80 added when
                    // DésactiveAuto is 1. For example, a disabled third row gives 0x83 at 768.
                    ImageFutureSPI[Offset] = (byte)(PosDansImage + (int.Parse(DsAutom.Tables[0].Rows[i]["DésactiveAuto"].ToString()) == 1 ? 0x80 : 0x0));

                    string tempo = DsAutom.Tables[0].Rows[i]["Chaine"].ToString();
                    for (int j = 0; j < Encoding.Default.GetBytes(tempo).Length; j++)
                    {
                        // The text starts one byte into the slot. No length limit is applied here,
                        // so text longer than 63 bytes runs into the next slot.
                        ImageFutureSPI[Offset + j + 1] = (byte)(Encoding.Default.GetBytes(tempo)[j]);
                    }
                    // Mettre à jour la base de données avec la valeur de la position dans le ImageFutureSPI
                    dataAccess.ExecuteNonQuery("Update Automatisme set IndexCentrale = " + PosDansImage + " where centrale = " + Centrale + " AND Automatisme=" + DsAutom.Tables[0].Rows[i]["Automatisme"].ToString());
                    // Slot numbers follow the order the query returns the rows. The IndexCentrale
                    // value written back is the same number, which ties each database row to its
                    // slot.
                    PosDansImage++;
                    Offset += 64;
                }
            } // Try
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
            // The time-range area is 204*4*16 = 13056 bytes. That is 32 ranges of 408 bytes each.
            Offset = 4736;
            int indplage = 0;
            InitImage(ref ImageFutureSPI, 0xFF, 204 * 4 * 16, Offset);
            // This query is not filtered by Centrale, so every PlageAutom row goes into this
            // image.
            DataSet DsPlages = dataAccess.GetDataSet("SELECT * FROM PlageAutom ORDER BY PlageAutom");

            try
            {
                for (int i = 0; i < DsPlages.Tables[0].Rows.Count; i++)
                {
                    string[] jour = { DsPlages.Tables[0].Rows[i]["Lundi"].ToString(), DsPlages.Tables[0].Rows[i]["Mardi"].ToString(), DsPlages.Tables[0].Rows[i]["Mercredi"].ToString(), DsPlages.Tables[0].Rows[i]["Jeudi"].ToString(), DsPlages.Tables[0].Rows[i]["Vendredi"].ToString(), DsPlages.Tables[0].Rows[i]["Samedi"].ToString(), DsPlages.Tables[0].Rows[i]["Dimanche"].ToString(), DsPlages.Tables[0].Rows[i]["Feriés"].ToString() };
                    // The PlageAutom number is 1-based. Range 1 starts at 4736 and range 2 at
                    // 5144. A number outside 1 to 32 writes outside this area, or throws if it
                    // falls outside the buffer.
                    indplage = int.Parse(DsPlages.Tables[0].Rows[i]["plageAutom"].ToString()) - 1;
                    Offset = 4736 + (indplage * 408);
                    for (int j = 0; j < 8; j++)
                    {
                        ImageFutureSPI[Offset + j] = 0x00;
                    }
                    // The range starts with 8 zero bytes. ChargementCreneau then writes the eight
                    // days in the order Monday to Sunday, then holidays, and returns the offset
                    // after each day.
                    Offset += 8;


                    for (int j = 0; j < 8; j++)
                        Offset = ChargementCreneau(Offset, jour[j]);

                    // 5 créneaux par jour, 2 octets et un séparateur
                    for (int j = 0; j < 80; j++)
                    {
                        // These 80 zero bytes start where the last day's data ends.
                        ImageFutureSPI[Offset + j] = 0x00;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // This area is 768 * 34 bytes, from 17792 to 43903. It is filled by
            // CalculPlagesHorairesC1P2FX from the offset passed here.
            Offset = 17792;
            InitImage(ref ImageFutureSPI, 0xFF, 768 * 34, Offset);

            CalculPlagesHorairesC1P2FX(Offset, Centrale);

            // FERIES
            Offset = 43904;
            InitImage(ref ImageFutureSPI, 0xFF, 2304, Offset);
            // This query is not filtered by Centrale either. The rows are taken in date order.
            DataSet DsFeries = dataAccess.GetDataSet("SELECT * FROM Férié ORDER BY Date");
            try
            {
                for (int i = 0; i < DsFeries.Tables[0].Rows.Count; i++)
                {
                    // The period is built as twelve characters: the start date and the end date,
                    // each as day, month and two-digit year.
                    string DateValidite = ((System.DateTime)DsFeries.Tables[0].Rows[i]["Date"]).ToString("ddMMyy") + ((System.DateTime)DsFeries.Tables[0].Rows[i]["Au"]).ToString("ddMMyy");
                    // ChargementPeriode returns the next free offset, so holidays are packed one
                    // after another from 43904. The third argument is 1 for renewable holidays and
                    // 0 otherwise. A null Date, Au or Renouvelable makes its cast throw, which
                    // stops the remaining holidays.
                    Offset = ChargementPeriode(Offset, DateValidite, (bool)DsFeries.Tables[0].Rows[i]["Renouvelable"] ? 1 : 0);
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
            // Groups use two areas. The first has 1024 blocks of 18 bytes from 46208; the second,
            // from 64640, has 1024 blocks of 16 bytes for labels.
            Offset = 46208;
            InitImage(ref ImageFutureSPI, 0xFF, 1024 * 18, Offset);

            InitImage(ref ImageFutureSPI, 0xFF, 1024 * 16, 64640);

            DataSet DsGroupes = dataAccess.GetDataSet("SELECT * FROM Groupe ORDER BY Groupe");
            int maxGroupe = 0;
            int indiceGroupe = 0;
            try
            {
                for (int i = 0; i < DsGroupes.Tables[0].Rows.Count; i++)
                {
                    int groupe = (int)DsGroupes.Tables[0].Rows[i]["Groupe"];
                    // The group number is 1-based. For example, group 3 uses 46208 + 2*18 = 46244
                    // and label slot 64640 + 32 = 64672.
                    Offset = 46208 + (groupe - 1) * 18;
                    ImageFutureSPI[Offset + 0] = 0xFF;
                    ImageFutureSPI[Offset + 1] = 0xFF;
                    ImageFutureSPI[Offset + 2] = 0xFF;
                    ImageFutureSPI[Offset + 3] = 0xFF;
                    // The first four bytes of the block are set to 0xFF just before
                    // CalculPlageGroupe is called with the block start.
                    CalculPlageGroupe(Offset, Centrale, groupe);
                    Offset += 4;
                    // MaxCompteur goes into block bytes 4 and 5, high byte first.
                    maxGroupe = (int)DsGroupes.Tables[0].Rows[i]["MaxCompteur"];
                    ImageFutureSPI[Offset] = (byte)(maxGroupe / 256 & 0xFF); // Max Sortie
                    ImageFutureSPI[++Offset] = (byte)(maxGroupe & 0xFF);
                    indiceGroupe = (groupe - 1) * 4;

                    // Each group has four ImageFuture bytes from 176 + 4*(group-1). Only the first
                    // and the fourth are set here, to 1 or 0.
                    ImageFuture[176 + indiceGroupe] = (byte)(bool.Parse(DsGroupes.Tables[0].Rows[i]["Interdit"].ToString()) ? 1 : 0);
                    ImageFuture[176 + indiceGroupe + 3] = (byte)(bool.Parse(DsGroupes.Tables[0].Rows[i]["Interdittrasite"].ToString()) ? 1 : 0);

                    // This zeroes block bytes 6 to 17, so the 18-byte block ends exactly here.
                    for (int k = 1; k < 13; k++)
                        ImageFutureSPI[Offset + k] = 0x00;

                    // The pre-increment passes block start + 6 to CalculCarteascenseur, which is
                    // the first of the twelve bytes just zeroed.
                    CalculCarteascenseur(Offset += 1, Centrale, groupe);

                    Offset = 64640 + (groupe - 1) * 16;
                    string tempo = DsGroupes.Tables[0].Rows[i]["Libellé"].ToString();
                    for (int j = 0; j < Encoding.Default.GetBytes(tempo).Length; j++)
                    {
                        if (j < 16)
                        {
                            // The label bytes are written from the slot's second byte, up to 16 of
                            // them, so the slot's first byte keeps 0xFF.
                            ImageFutureSPI[Offset + j + 1] = (byte)(Encoding.Default.GetBytes(tempo)[j]);
                        }
                    }
                } // for
            } // Try
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
            Offset = 81024;
            // This area runs from 81024 up to 86400 and is written by
            // CalculGroupeEntreesSortiesC4Plus. Note that here the Centrale comes before the
            // offset in the call.
            CalculGroupeEntreesSortiesC4Plus(Centrale, Offset);
            // Codes Sites :  
            Offset = 86400;
            // The site-code area has 16 two-byte entries, each written high byte first, in the
            // order the query returns them.
            InitImage(ref ImageFutureSPI, 0xFF, 2 * 16, Offset);
            DataSet DsCodes = dataAccess.GetDataSet("SELECT * FROM CentraleCodeSite Where Centrale = " + Centrale);
            int nbCodesSites = 0;
            try
            {
                for (int i = 0; i < DsCodes.Tables[0].Rows.Count; i++)
                {
                    ImageFutureSPI[Offset] = (byte)((int)DsCodes.Tables[0].Rows[i]["codeSite"] / 0x100 & 0xFF);
                    ImageFutureSPI[Offset + 1] = (byte)((int)DsCodes.Tables[0].Rows[i]["codeSite"] & 0xFF);
                    Offset += 2;
                    nbCodesSites++;
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
            Offset = 86432;
            // The distributor code goes into two bytes, high byte first, at 86432, just after the
            // 32 site-code bytes.
            int codeDistributeur = ParamInstall("CodeDistributeur");
            ImageFutureSPI[Offset] = (byte)(codeDistributeur / 0x100 & 0xFF);
            ImageFutureSPI[Offset + 1] = (byte)(codeDistributeur & 0xFF);

            Offset = 86464;
            InitImage(ref ImageFutureSPI, 0xFF, 384 * 32, Offset);
            DataSet dsMessage = dataAccess.GetDataSet("SELECT * FROM MessageC1P2FX Where Centrale = " + Centrale);
            int offsetMessage = 0;
            string ligne1 = "";
            string ligne2 = "";

            try
            {
                for (int i = 0; i < dsMessage.Tables[0].Rows.Count; i++)
                {
                    // When a line column is empty, that line is left blank.
                    ligne1 = "";
                    ligne2 = "";
                    if (dsMessage.Tables[0].Rows[i]["Ligne1"].ToString() != "")
                    {
                        ligne1 = dsMessage.Tables[0].Rows[i]["Ligne1"].ToString().ToUpper();
                    }

                    if (dsMessage.Tables[0].Rows[i]["Ligne2"].ToString() != "")
                    {
                        ligne2 = dsMessage.Tables[0].Rows[i]["Ligne2"].ToString().ToUpper();
                    }

                    // The target slot is 32 × Message from the start of the area.
                    if (dsMessage.Tables[0].Rows[i]["Message"].ToString().Length != 0)
                    {
                        offsetMessage = Offset + (32 * int.Parse(dsMessage.Tables[0].Rows[i]["Message"].ToString()));
                    }

                    for (int j = 0; j < Encoding.Default.GetBytes(ligne1).Length; j++)
                    {
                        if (j < 16)
                        {
                            // The text is uppercased and cut to 16 bytes. A shorter line leaves
                            // the rest of its 16 bytes at 0xFF.
                            ImageFutureSPI[offsetMessage + j] = (byte)(Encoding.Default.GetBytes(ligne1)[j]);
                        }
                    }

                    offsetMessage += 16;
                    for (int j = 0; j < Encoding.Default.GetBytes(ligne2).Length; j++)
                    {
                        if (j < 16)
                        {
                            ImageFutureSPI[offsetMessage + j] = (byte)(Encoding.Default.GetBytes(ligne2)[j]);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
            Offset = 98816;
            // The transit-delay area holds four 256-byte tables, one for each reader position 1 to
            // 4. Each table holds 128 two-byte entries.
            InitImage(ref ImageFutureSPI, 0xFF, 1024, Offset);

            int typeLecteur1 = 0;
            int typeLecteur2 = 0;
            int typeLecteur3 = 0;
            int typeLecteur4 = 0;

            // This records, for each position 1 to 4, the TypeLecteurCentrale key of that
            // position's reader. A position with no row keeps 0, and positions outside 1 to 4 are
            // ignored.
            DataSet DsTypeLecteur = dataAccess.GetDataSet("Select * From TypeLecteurCentrale where Centrale = " + Centrale);

            try
            {
                for (int i = 0; i < DsTypeLecteur.Tables[0].Rows.Count; i++)
                {
                    switch (int.Parse(DsTypeLecteur.Tables[0].Rows[i]["Position"].ToString()))
                    {
                        case 1:
                            typeLecteur1 = int.Parse(DsTypeLecteur.Tables[0].Rows[i]["TypeLecteurCentrale"].ToString());
                            break;

                        case 2:
                            typeLecteur2 = int.Parse(DsTypeLecteur.Tables[0].Rows[i]["TypeLecteurCentrale"].ToString());
                            break;

                        case 3:
                            typeLecteur3 = int.Parse(DsTypeLecteur.Tables[0].Rows[i]["TypeLecteurCentrale"].ToString());
                            break;

                        case 4:
                            typeLecteur4 = int.Parse(DsTypeLecteur.Tables[0].Rows[i]["TypeLecteurCentrale"].ToString());
                            break;
                    }//SWITCH
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            int delaiTransit = 0;
            OffsetPos = 0;
            // This fetches every delay whose Lecteur2 is one of the four readers found above.
            DataSet DsDelaiTransit = dataAccess.GetDataSet("Select * From DelaiTransit Where Lecteur2 =" + typeLecteur1 + " Or Lecteur2 = " + typeLecteur2 + " Or Lecteur2 = " + typeLecteur3 + " Or Lecteur2 = " + typeLecteur4 + " order by Lecteur2");
            try
            {
                for (int i = 0; i < DsDelaiTransit.Tables[0].Rows.Count; i++)
                {
                    delaiTransit = int.Parse(DsDelaiTransit.Tables[0].Rows[i]["Delai"].ToString()) * 60;
                    // The entry index is the 1-based address of Lecteur1, minus 1.
                    OffsetPos = GetAdresseLecteur(int.Parse(DsDelaiTransit.Tables[0].Rows[i]["Lecteur1"].ToString())) - 1;

                    // Lecteur2 picks the table: positions 1 to 3 are tested in order, and any
                    // other match falls to the position 4 table. For example, a position 2 reader
                    // with Lecteur1 address 5 gives 98816 + 256 + 8 = 99080.
                    if (int.Parse(DsDelaiTransit.Tables[0].Rows[i]["Lecteur2"].ToString()) == typeLecteur1)
                    {
                        OffsetPos = (OffsetPos * 2) + Offset;
                    }
                    else if (int.Parse(DsDelaiTransit.Tables[0].Rows[i]["Lecteur2"].ToString()) == typeLecteur2)
                    {
                        OffsetPos = (OffsetPos * 2) + Offset + 256;
                    }
                    else if (int.Parse(DsDelaiTransit.Tables[0].Rows[i]["Lecteur2"].ToString()) == typeLecteur3)
                    {
                        OffsetPos = (OffsetPos * 2) + Offset + 512;
                    }
                    else
                    {
                        OffsetPos = (OffsetPos * 2) + Offset + 768;
                    }

                    // The delay is written as seconds, high byte first. For example, 3 minutes
                    // gives 180, written as 0x00 then 0xB4.
                    ImageFutureSPI[OffsetPos] = (byte)(delaiTransit / 0x100 & 0XFF);
                    ImageFutureSPI[OffsetPos + 1] = (byte)(delaiTransit & 0XFF);
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
        } // SetImageCentraleNewC4PLUSFX

        /// <summary>
        /// Cherche dans la table "Lecteur" le lecteur associé au digicode, ainsi que sa position (doit être 0, 1 ou 2)
        /// </summary>
        /// <param name="Position"></param>
        /// <param name="Centrale"></param>
        /// <returns></returns>
        private byte GetLecteurAssocie(int Position, int Centrale)
        {
            // Tenir compte de la position que revoit le lecteur
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            // The Position argument is compared with the RessourceDigicode column, not with a
            // reader position.
            DataSet dSet = dataAccess.GetDataSet("SELECT [Position] FROM Lecteur WHERE Centrale = " + Centrale + " and RessourceDigicode = " + Position);
            // This returns the stored Position of the first matching row unchanged, or 0 when
            // there is none. byte.Parse throws for a null value or one above 255.
            if (dSet.Tables[0].Rows.Count > 0)
                return byte.Parse(dSet.Tables[0].Rows[0]["Position"].ToString());
            else
                return 0;
        } // GetLecteurAssocie

        /// <summary>
        /// Cherche dans la table "Lecteur" le lecteur associé au Bech, ainsi que sa position (doit être 0, 1 ou 2)
        /// </summary>
        /// <param name="Position"></param>
        /// <param name="Centrale"></param>
        /// <returns></returns>
        private byte GetLecteurBech(int Position, int Centrale, int RessCG)
        {
            // Tenir compte de la position que revoit le lecteur
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            // Only Centrale and RessCG select the row.
            DataSet dSet = dataAccess.GetDataSet("SELECT [Position] FROM Lecteur WHERE Centrale = " + Centrale + " and RessCG = " + RessCG);
            if (dSet.Tables[0].Rows.Count > 0)
            {
                byte PosDansCentrale = byte.Parse(dSet.Tables[0].Rows[0]["Position"].ToString());
                // The stored Position is returned minus 1, and 0 stays 0. For example, 3 gives 2,
                // and both 1 and 0 give 0.
                return (byte)(PosDansCentrale == 0 ? 0 : PosDansCentrale - 1);
            }
            else
                return 0;
        } // GetLecteurBech

    } // class Mappage
} // namespace MappingServiceBdd
