/*
 * Builds, in the ImageFuture byte array, the memory image of one central's configuration from
 * database tables, in two layouts: a C4+IO one and a C4Plus one. Each method allocates a new
 * 20479-byte array and then fills fixed address blocks in order: central settings, readers,
 * automation (C4+IO only), automatic ranges, holidays, group rights, badge series and time ranges.
 * Earlier blocks feed later ones. The version read from the Centrale row decides how reader modes
 * and badge access bytes are written. Group rights and forbidden flags are gathered before the
 * badges that use them. Each block has its own try/catch that traces the error through TraceErreur
 * and goes on to the next block, keeping bytes already written. Besides building the image, the
 * methods write Télécommande and IndexCentrale back to the database and call OuvertureLecteur.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TracageErreurs;
using DataAccess;
using System.Globalization;

namespace MappingServiceBdd
{
    public partial class Mappage
    {
        #region Méthodes publiques

        /// <summary>
        /// Builds the C4+IO image with blocks at 48 (central settings), 64 (readers, 16 bytes
        /// each), 96 (automation entries), 288 (orders), 384 (automatic ranges), 1408 (holidays),
        /// 1504 (badge series) and 16384 (time ranges). Only the Centrale, Lecteur, Automatisme and
        /// group-rights queries filter on Centrale. Automatic ranges, holidays, badges and time
        /// ranges come from whole tables.
        /// </summary>
        public void SetImageCentraleC4PlusIO(Int32 Centrale)
        {
            // Times the whole build; the elapsed time is printed to the console at the end.
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            // A new array on every call, so any byte that no block writes is 0, and nothing from a
            // previous image carries over. Valid indexes are 0 to 20478.
            ImageFuture = new byte[20479];
            Int32 ReturnVal = 0;
            Int32 StartAdr = 48;
            int i;

            // This one data-access object serves every query in the method and the IndexCentrale
            // updates.
            DataAccess.DataAccess oReq = DataProvider.GetDataAccess(connectionString, providerName);
            // Only the first row is read. Without a row, ReturnVal stays 0, so every later version
            // test takes the below-48 path.
            DataSet Rs = oReq.GetDataSet("SELECT DélaiTransit, Version, TypeLecteur, APB, ATB FROM Centrale WHERE Centrale = " + Centrale);
            // --- Version ---
            try
            {
                if (Rs.Tables[0].Rows.Count > 0)
                {
                    // ReturnVal holds the central's version. The threshold 48 decides the transit
                    // delay here, the reader ModeAPB byte and the badge access-range byte further
                    // down.
                    ReturnVal = Int32.Parse(Rs.Tables[0].Rows[0]["version"].ToString());

                    // --- Type lecteur ---
                    ImageFuture[StartAdr] = byte.Parse(Rs.Tables[0].Rows[0]["TypeLecteur"].ToString());

                    // --- APB global ---
                    if (ParamInstall("APBGlobal", 0) > 0)
                    { // -- APB global --
                        // With global APB, byte 49 is 1 and the delay bytes 50-51 are 0; the APB
                        // and ATB columns are not read.
                        ImageFuture[StartAdr + 1] = 1;
                        ImageFuture[StartAdr + 2] = 0;
                        ImageFuture[StartAdr + 3] = 0;
                    }
                    else
                    { // -- APB classiques --
                        // ATB is multiplied by 60 and stored big-endian in bytes 50-51. Example:
                        // ATB 5 gives 300, written as 1 (300 / 256) and 44 (300 & 0xFF).
                        i = Int32.Parse(Rs.Tables[0].Rows[0]["ATB"].ToString()) * 60;
                        // The APB column must parse as 0-255, or byte.Parse throws and the catch
                        // ends this block.
                        ImageFuture[StartAdr + 1] = byte.Parse(Rs.Tables[0].Rows[0]["APB"].ToString());
                        ImageFuture[StartAdr + 2] = (Byte)((i / 256) & 0xFF);
                        ImageFuture[StartAdr + 3] = (Byte)(i & 0xFF);
                    }

                    StartAdr = 52;

                    if (ReturnVal >= 48)
                    {
                        // Same times-60, high-byte-first split into bytes 52-53. For versions
                        // below 48 these bytes keep the 0 of the new array.
                        i = Int32.Parse(Rs.Tables[0].Rows[0]["DélaiTransit"].ToString()) * 60;
                        ImageFuture[StartAdr] = (Byte)((i / 256) & 0xFF);
                        ImageFuture[StartAdr + 1] = (Byte)(i & 0xFF);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here ends only this block. Bytes already written remain and the method
                // goes on to the readers.
                TraceErreur.TracerErreur(ex);
            }

            // --- Lecteur C4+IO 
            Int32 Lecteur = 0;
            Int32 Param1 = 0;
            Int32 Param2 = 0;
            Int32 Param3 = 0;

            // --- Tous les lecteurs à 00
            StartAdr = 64;
            InitImage(ref ImageFuture, 0, 32, StartAdr);

            // Rows come in Lecteur order, but each reader's address comes from its Position
            // column, not from the row order.
            DataSet RsLecteur = oReq.GetDataSet("SELECT * FROM Lecteur WHERE Centrale = " + Centrale + " ORDER BY Lecteur");

            try
            {
                for (Int32 LigneLecteur = 0; LigneLecteur < RsLecteur.Tables[0].Rows.Count; LigneLecteur++)
                {
                    // Position is 1-based: reader 1 starts at 64, reader 2 at 80. Each 16-byte
                    // slot holds the mode, 12 column bytes, a reserve byte, the type byte and the
                    // remote-control byte.
                    Lecteur = Int32.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["Position"].ToString()) - 1;
                    StartAdr = 64 + 16 * Lecteur;

                    Param1 = Int32.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["ModeAPB"].ToString());

                    if (ReturnVal < 48)
                    { // -- Compatibilité MAJ précédentes --
                        // For versions below 48, a mode above 2 is written as 0. Example: mode 3
                        // gives 0 at version 47 and 3 at version 48.
                        ImageFuture[StartAdr] = (Byte)(Param1 > 2 ? 0 : Param1); 
                    }
                    else
                    {
                        ImageFuture[StartAdr] = (Byte)Param1;
                    }

                    // Each ++StartAdr moves first and then writes, so these twelve columns land at
                    // offsets 1 to 12 of the slot. Each must parse as 0-255.
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["PlageAccèsLibre"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["RessCG"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["TempoCG"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["RessBP"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["RessCP"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["TempoCP"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["RessDV"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["RessVP"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["RessPB"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["TempoPB"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["RessAA"].ToString());
                    ImageFuture[++StartAdr] = byte.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["TempoAA"].ToString());

                    // --- RESERVE ---
                    ImageFuture[++StartAdr] = 0;

                    // --- Type (Forçage 1 = C4+IO) ---
                    ImageFuture[++StartAdr] = 1;

                    // --- Télécommande ---
                    Param3 = Int32.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["Télécommande"].ToString());

                    // A value of 4 or more calls OuvertureLecteur with the 1-based reader number.
                    // It then subtracts 4 and stores the result in the Lecteur row, matched on its
                    // Lecteur key rather than on Position. Example: 6 opens the reader, stores 2
                    // and writes image byte 2, so the next build sees 2 and does not open it
                    // again.
                    if (Param3 >= 4)
                    {
                        OuvertureLecteur(Centrale, Lecteur + 1);
                        Param3 -= 4;
                        ExecuteAction("UPDATE Lecteur Set Télécommande = " + Param3 + " Where Lecteur = " + Int32.Parse(RsLecteur.Tables[0].Rows[LigneLecteur]["Lecteur"].ToString()));
                    }

                    // This is offset 15, the last byte of the 16-byte slot, and it holds the value
                    // after any subtraction.
                    ImageFuture[++StartAdr] = (Byte)Param3;
                }
            }
            catch (Exception ex)
            {
                // The try wraps the whole loop, so one bad row stops all the readers after it in
                // Lecteur order.
                TraceErreur.TracerErreur(ex);
            }

            // --- Automatisme ---
            Int32 evt1 = 0;
            Int32 evt2 = 0;
            Int32 evtAuto = 0;
            Int32 nbAutos = 0;
            // ressourceIntermediaire hands out intermediate resource numbers for chained events.
            // It starts at 64 and skips any value with bit 3 set, so the numbers run 64-71, then
            // 80-87. After 87 it reaches 96, which stops the loop, so there are at most 16
            // intermediate resources.
            Int32 ressourceIntermediaire = 64;
            Int32 nbOrdres = 0;
            // adresseOrdres is the base of the order table. Each order takes 4 bytes, at
            // adresseOrdres + nbOrdres * 4.
            Int32 adresseOrdres = 288; // -- Ordre Auto
            Int32 echange = 0;

            StartAdr = 96;
            // The lengths match the blocks' use: 192 bytes from 96 fit 32 six-byte entries, and 96
            // bytes from 288 fit 24 four-byte orders. The intermediate-resource limit allows at
            // most 16 orders.
            InitImage(ref ImageFuture, 0, 192, StartAdr);
            InitImage(ref ImageFuture, 0, 96, 288);

            Param1 = 0;
            Param2 = 0;
            Param3 = 0;
            evt1 = 0;
            evt2 = 0;
            evtAuto = 0;
            nbAutos = 0;
            ressourceIntermediaire = 64;
            nbOrdres = 0;
            adresseOrdres = 288;
            echange = 0;

            // Rows come in Automatisme order, so the 1-based entry index and the IndexCentrale
            // written back follow that order.
            DataSet RsAuto = oReq.GetDataSet("SELECT * FROM Automatisme WHERE Centrale = " + Centrale + " ORDER BY Automatisme");

            try
            {
                for (Int32 LigneAuto = 0; LigneAuto < RsAuto.Tables[0].Rows.Count; LigneAuto++)
                {
                    Param1 = Int32.Parse(RsAuto.Tables[0].Rows[LigneAuto]["Ressource1"].ToString());
                    Param2 = Int32.Parse(RsAuto.Tables[0].Rows[LigneAuto]["Ressource2"].ToString());
                    evt1 = Int32.Parse(RsAuto.Tables[0].Rows[LigneAuto]["Evt1"].ToString());
                    evt2 = Int32.Parse(RsAuto.Tables[0].Rows[LigneAuto]["Evt2"].ToString());

                    // Event 8 on the first resource is turned into an order that writes Ressource1
                    // through operation 4 into the next intermediate resource. The entry then
                    // watches that intermediate with event 4. Example: Ressource1 20 with
                    // intermediate 64 gives order bytes 20, 0, 4, 64, and Param1 becomes 64.
                    if (evt1 == 8)
                    { // -- Evt 1 --
                        // break leaves the whole loop, so this row and every later row get no
                        // entry and no IndexCentrale update.
                        if (ressourceIntermediaire == 96)
                        {
                            break;
                        }

                        // Each 4-byte order holds the first resource, the second resource, the
                        // operation code and the result resource.
                        ImageFuture[adresseOrdres + (nbOrdres * 4)] = (byte)Param1;
                        ImageFuture[adresseOrdres + 1 + (nbOrdres * 4)] = 0;
                        ImageFuture[adresseOrdres + 2 + (nbOrdres * 4)] = 4;
                        ImageFuture[adresseOrdres + 3 + (nbOrdres * 4)] = (byte)ressourceIntermediaire;
                        Param1 = ressourceIntermediaire;
                        nbOrdres++;
                        ressourceIntermediaire++;
                        if ((ressourceIntermediaire & 8) > 0) ressourceIntermediaire += 8;

                        // If this order used the last intermediate, the order stays written but
                        // the loop stops before this row's entry.
                        if (ressourceIntermediaire == 96)
                        {
                            break;
                        }

                        evt1 = 4;
                    }

                    // A nonzero Opération combines the two resources through an order, and the
                    // entry watches the order's result instead of a raw resource.
                    if (byte.Parse(RsAuto.Tables[0].Rows[LigneAuto]["Opération"].ToString()) > 0)
                    { // -- Opération --
                        // Event 8 on the second resource is handled like the first: its order's
                        // result replaces Param2.
                        if (evt2 == 8)
                        { // -- Evt 2 --
                            if (ressourceIntermediaire == 96)
                            {
                                break;
                            }

                            ImageFuture[adresseOrdres + (nbOrdres * 4)] = (byte)Param2;
                            ImageFuture[adresseOrdres + 1 + (nbOrdres * 4)] = 0;
                            ImageFuture[adresseOrdres + 2 + (nbOrdres * 4)] = 4;
                            ImageFuture[adresseOrdres + 3 + (nbOrdres * 4)] = (byte)ressourceIntermediaire;
                            Param2 = ressourceIntermediaire;
                            nbOrdres++;
                            ressourceIntermediaire++;
                            if ((ressourceIntermediaire & 8) > 0)
                                ressourceIntermediaire += 8;

                            if (ressourceIntermediaire == 96)
                            {
                                break;
                            }

                            evt2 = 4;
                        }

                        // A second resource of 128 or more is moved into the first byte of the
                        // order. Example: Param1 10 and Param2 130 give an order starting 130, 10.
                        if (Param2 >= 128)
                        {
                            echange = Param2;
                            Param2 = Param1;
                            Param1 = echange;
                            echange = evt2;
                            evt2 = evt1;
                            evt1 = echange;
                        }

                        // Needed because the Evt2 step above may have used the last intermediate
                        // resource.
                        if (ressourceIntermediaire == 96)
                        {
                            break;
                        }

                        ImageFuture[adresseOrdres + (nbOrdres * 4)] = (byte)Param1;
                        ImageFuture[adresseOrdres + 1 + (nbOrdres * 4)] = (byte)Param2;
                        ImageFuture[adresseOrdres + 2 + (nbOrdres * 4)] = byte.Parse(RsAuto.Tables[0].Rows[LigneAuto]["Opération"].ToString());
                        ImageFuture[adresseOrdres + 3 + (nbOrdres * 4)] = (byte)ressourceIntermediaire;

                        // The entry watches the combined result with event 4, whatever events the
                        // row had.
                        Param3 = ressourceIntermediaire;
                        nbOrdres++;

                        // No check follows this increment. If it reaches 96, the next row that
                        // needs an intermediate stops the loop, while rows needing none still get
                        // entries.
                        ressourceIntermediaire++;
                        if ((ressourceIntermediaire & 8) > 0) ressourceIntermediaire += 8;

                        evtAuto = 4; // Ordre toujours sur évt 1
                    }
                    else
                    {
                        // Without an operation, the entry watches Ressource1 (or the intermediate
                        // from the Evt1 step) with the row's first event.
                        Param3 = Param1;
                        evtAuto = evt1;
                    }

                    // Each automation entry is 6 bytes at 96 + nbAutos * 6: a 1-based index, the
                    // resource, the event, the action code, the action resource and the tempo.
                    ImageFuture[StartAdr + (nbAutos * 6)] = (byte)(nbAutos + 1);

                    // When RessourceAction is 0, event 4 is written as 1. Example: an operation
                    // row with RessourceAction 0 gets event byte 1 instead of 4.
                    if (Int32.Parse(RsAuto.Tables[0].Rows[LigneAuto]["RessourceAction"].ToString()) == 0)
                    {
                        if (evtAuto == 4)
                        {
                            evtAuto = 1;
                        }

                        if (evtAuto == 8)
                        {
                            evtAuto = 2;
                        }
                    }

                    ImageFuture[StartAdr + 1 + (nbAutos * 6)] = (byte)Param3;
                    ImageFuture[StartAdr + 2 + (nbAutos * 6)] = (byte)evtAuto;
                    // CodeAction, RessourceAction and TempoAction must each parse as 0-255.
                    ImageFuture[StartAdr + 3 + (nbAutos * 6)] = byte.Parse(RsAuto.Tables[0].Rows[LigneAuto]["CodeAction"].ToString());
                    ImageFuture[StartAdr + 4 + (nbAutos * 6)] = byte.Parse(RsAuto.Tables[0].Rows[LigneAuto]["RessourceAction"].ToString());
                    ImageFuture[StartAdr + 5 + (nbAutos * 6)] = byte.Parse(RsAuto.Tables[0].Rows[LigneAuto]["TempoAction"].ToString());

                    nbAutos++;

                    // Stores the entry's 1-based index in the row's IndexCentrale, matched on
                    // centrale and Automatisme, right after the entry is written. Rows skipped by
                    // a break are not updated.
                    oReq.ExecuteNonQuery("UPDATE Automatisme Set IndexCentrale = " + nbAutos + " Where centrale = " + Centrale + " AND Automatisme = " + Int32.Parse(RsAuto.Tables[0].Rows[LigneAuto]["Automatisme"].ToString()));
                }
            }
            catch (Exception ex)
            {
                // One bad row ends the loop; entries and orders written before it remain.
                TraceErreur.TracerErreur(ex);
            }

            // --- Plages Automatiques ---
            StartAdr = 384;
            Int32 j = 0;

            InitImage(ref ImageFuture, 0, 1024, StartAdr);

            // Only ranges 1 to 8 are read, each taking 128 bytes from 384. Example: range 3 starts
            // at 384 + 2 × 128 = 640.
            DataSet RsPlageAuto = oReq.GetDataSet("SELECT * FROM PlageAutom Where PlageAutom <= 8 ORDER BY PlageAutom");

            try
            {
                for (Int32 LignePlageAuto = 0; LignePlageAuto < RsPlageAuto.Tables[0].Rows.Count; LignePlageAuto++)
                {
                    // Eight day strings, Monday to Sunday, then holidays, each mapped to a 16-byte
                    // slot in that order.
                    String[] CreneauJour = new String[8];

                    CreneauJour[0] = RsPlageAuto.Tables[0].Rows[LignePlageAuto]["Lundi"].ToString();
                    CreneauJour[1] = RsPlageAuto.Tables[0].Rows[LignePlageAuto]["Mardi"].ToString();
                    CreneauJour[2] = RsPlageAuto.Tables[0].Rows[LignePlageAuto]["Mercredi"].ToString();
                    CreneauJour[3] = RsPlageAuto.Tables[0].Rows[LignePlageAuto]["Jeudi"].ToString();
                    CreneauJour[4] = RsPlageAuto.Tables[0].Rows[LignePlageAuto]["Vendredi"].ToString();
                    CreneauJour[5] = RsPlageAuto.Tables[0].Rows[LignePlageAuto]["Samedi"].ToString();
                    CreneauJour[6] = RsPlageAuto.Tables[0].Rows[LignePlageAuto]["Dimanche"].ToString();
                    CreneauJour[7] = RsPlageAuto.Tables[0].Rows[LignePlageAuto]["Feriés"].ToString();
                    j = Int32.Parse(RsPlageAuto.Tables[0].Rows[LignePlageAuto]["plageAutom"].ToString()) - 1;

                    StartAdr = 384 + (j * 128);

                    // --- Chargerment des créneaux ---
                    for (Int32 Jour = 0; Jour < 8; Jour++)
                    {
                        // DBNull.ToString gives an empty string, so a null day counts as empty. A
                        // non-empty day is written by ChargementCreneauC4Plus, whose return value
                        // becomes the next day's address.
                        if (CreneauJour[Jour] != "")
                        {
                            StartAdr = ChargementCreneauC4Plus(StartAdr, CreneauJour[Jour], 4);
                        }
                        else
                        {
                            // An empty day skips its slot, so eight 16-byte slots make up the
                            // 128-byte stride.
                            StartAdr += 16;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // --- Jours Fériés ---
            StartAdr = 1408;

            InitImage(ref ImageFuture, 0, 96, StartAdr);

            // The first 32 holidays by date fill 3 bytes each, 96 bytes from 1408 to 1503; badge
            // series start right after, at 1504.
            DataSet RsFerie = oReq.GetDataSet("SELECT TOP 32 * FROM Férié ORDER BY Date");

            try
            {
                for (Int32 LigneFerie = 0; LigneFerie < RsFerie.Tables[0].Rows.Count; LigneFerie++)
                {
                    // The cast needs a DateTime value; a null date throws and ends the holiday
                    // block.
                    String dateFerie = ((DateTime)RsFerie.Tables[0].Rows[LigneFerie]["Date"]).ToString("ddMMyy");

                    // Each two-digit part is parsed as hexadecimal, so the decimal digits land in
                    // the two nibbles: day 25 gives 0x25 and month 12 gives 0x12.
                    ImageFuture[StartAdr + (LigneFerie * 3)] = byte.Parse(dateFerie.Substring(0, 2), NumberStyles.HexNumber);
                    ImageFuture[StartAdr + 1 + (LigneFerie * 3)] = byte.Parse(dateFerie.Substring(2, 2), NumberStyles.HexNumber);
                    ImageFuture[StartAdr + 2 + (LigneFerie * 3)] = byte.Parse(dateFerie.Substring(4, 2), NumberStyles.HexNumber);
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // --- Données Badges ---
            Byte[] Droits = new Byte[256];
            // Both arrays are indexed by group number, so groups outside 0-255 throw and end the
            // block.
            Int32[] BadgeInterdit = new Int32[256];
            j = 0;

            // One row for each pairing of a reader of this central with a group linked to it,
            // together with the group's forbidden flag.
            DataSet RsGroupes = oReq.GetDataSet("SELECT a.[Position], b.Groupe, interdit  FROM Lecteur as a, GroupePlageLecteur as b, groupe as c WHERE a.lecteur=b.lecteur AND b.groupe=c.groupe AND a.Centrale = " + Centrale);

            try
            {
                for (Int32 LigneGroupe = 0; LigneGroupe < RsGroupes.Tables[0].Rows.Count; LigneGroupe++)
                {
                    j = Int32.Parse(RsGroupes.Tables[0].Rows[LigneGroupe]["groupe"].ToString());
                    // Each linked reader adds exp(2, 4 - Position) to its group's rights byte, so
                    // Position 1 passes 3 and Position 4 passes 0. The total fills the low part of
                    // every badge status byte in that group.
                    Droits[j] = (byte)(Droits[j] + (Byte)(exp(2, (4 - Int32.Parse(RsGroupes.Tables[0].Rows[LigneGroupe]["Position"].ToString())))));
                    // A group marked forbidden gets flag 1, and every badge in that group is given
                    // status 3 further down.
                    BadgeInterdit[j] = Boolean.Parse(RsGroupes.Tables[0].Rows[LigneGroupe]["Interdit"].ToString()) ? 1 : 0;
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // --- Séries Badges ---
            StartAdr = 1504;

            // Each series is an 8-byte header followed by 2 bytes per badge. The header holds the
            // first badge number (4 bytes, big-endian), the badge count (2 bytes) and the address
            // of the next header (2 bytes).
            Int32 statut = 0;
            Int32 statutAPB = 0;
            Int32 Activation = 0;
            Int32 serie = 0;
            Int32 nb = 0;
            // Ptr is the offset from the current header; badge data starts after the 8 header
            // bytes.
            Int32 Ptr = 8;
            // Read once here and used for every badge row.
            Int32 apbGlobal = ParamInstall("APBGlobal", 0);

            // Sorting by Série then IndexSérie keeps each series' badges together, with IndexSérie
            // 0 opening each series.
            DataSet RsBadges = oReq.GetDataSet("SELECT * FROM Badge ORDER BY Série, IndexSérie");

            try
            {
                for (Int32 LigneBadge = 0; LigneBadge < RsBadges.Tables[0].Rows.Count; LigneBadge++)
                {
                    if (Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["IndexSérie"].ToString()) == 0)
                    {
                        // Closes the previous series: its count, and a next pointer equal to the
                        // address right after its badges. Example: a series at 1504 with 3 badges
                        // points to 1518, written as 5 and 238.
                        if (serie > 0)
                        {
                            ImageFuture[StartAdr + 4] = (Byte)((nb / 256) & 0xFF);
                            ImageFuture[StartAdr + 5] = (Byte)(nb & 0xFF);
                            Ptr = StartAdr + 8 + (2 * nb);
                            ImageFuture[StartAdr + 6] = (Byte)((Ptr / 256) & 0xFF);
                            ImageFuture[StartAdr + 7] = (Byte)(Ptr & 0xFF);
                            StartAdr = Ptr;
                        }

                        nb = 0;
                        serie++;

                        // Only the series' first badge number is stored, big-endian. Example:
                        // 70000 becomes 0, 1, 17, 112.
                        Int64 Badge = Int64.Parse(RsBadges.Tables[0].Rows[LigneBadge]["Badge"].ToString());

                        ImageFuture[StartAdr] = (Byte)((Badge / (1 << 24)) & 0xFF);
                        ImageFuture[StartAdr + 1] = (Byte)((Badge / (1 << 16)) & 0xFF);
                        ImageFuture[StartAdr + 2] = (Byte)((Badge / 256) & 0xFF);
                        ImageFuture[StartAdr + 3] = (Byte)(Badge & 0xFF);
                        Ptr = 8;
                    }

                    // The status column is the starting value; the checks below can replace it
                    // with 3.
                    statut = Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["Statut"].ToString());

                    DateTime d;
                    // If the start date is now or later, the status becomes 3. An empty or
                    // unparsable date fails TryParse and leaves the status unchanged.
                    if (DateTime.TryParse(RsBadges.Tables[0].Rows[LigneBadge]["DébutValidité"].ToString(), out d))
                    {
                        if (DateTime.Now.CompareTo(d) <= 0)
                        {
                            statut = 3;
                        }
                    }

                    if (DateTime.TryParse(RsBadges.Tables[0].Rows[LigneBadge]["FinValidité"].ToString(), out d))
                    {
                        // Once the end date is reached, the status becomes 3.
                        if (DateTime.Now.CompareTo(d) >= 0)
                        {
                            statut = 3;
                        }
                    }

                    if (BadgeInterdit[Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["groupe"].ToString())] == 1)
                    {
                        statut = 3;
                    }

                    if (Boolean.Parse(RsBadges.Tables[0].Rows[LigneBadge]["supprimé"].ToString()))
                    {
                        statut = 3;
                    }

                    // The alarm flag adds 2 to the status byte.
                    Activation = Boolean.Parse(RsBadges.Tables[0].Rows[LigneBadge]["ActivationAlarme"].ToString()) ? 2 : 0;

                    // --- Version et type APB ---
                    if (apbGlobal > 0)
                    { // --- Global APB
                        // With global APB, the StatutAPB column is used as it is.
                        statutAPB = Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["StatutAPB"].ToString());
                    }
                    else
                    { // --- Individuel 
                        // Without global APB, only StatutAPB 3 is kept; any other value becomes 0.
                        statutAPB = (Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["StatutAPB"].ToString()) == 3 ? 3 : 0);
                    }

                    // The status byte is statut × 64 + statutAPB × 16 + the group's rights + the
                    // alarm term. Example: statut 1, statutAPB 3, rights 4 and alarm on give 64 +
                    // 48 + 4 + 2 = 118.
                    ImageFuture[StartAdr + Ptr] = (byte)((statut * 64) + (statutAPB * 16) + Droits[Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["groupe"].ToString())] + Activation);
                    Ptr += 1;

                    // PlageAccès 255 is written as 0.
                    if (Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["PlageAccès"].ToString()) == 255)
                    {
                        ImageFuture[StartAdr + Ptr] = 0;
                    }
                    else
                    {
                        // For version 48 or later with a raw StatutAPB column above 0, the range
                        // keeps its low five bits and gains bit 7. Example: 5 gives 0x85.
                        // Otherwise 5 gives 5, and 40 gives 8.
                        if (ReturnVal >= 48 & Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["StatutAPB"].ToString()) > 0)
                        {
                            ImageFuture[StartAdr + Ptr] = (Byte)((Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["PlageAccès"].ToString()) % 32) | 0x80);
                        }
                        else
                        {
                            ImageFuture[StartAdr + Ptr] = (Byte)(Int32.Parse(RsBadges.Tables[0].Rows[LigneBadge]["PlageAccès"].ToString()) % 32);
                        }
                    }

                    Ptr += 1;
                    nb += 1;
                }

                // After the last row, the final series gets its count and a 0 pointer that ends
                // the chain. With no badge rows, this writes a count of 0 into 1508-1509.
                ImageFuture[StartAdr + 4] = (Byte)((nb / 256) & 0xFF);
                ImageFuture[StartAdr + 5] = (Byte)(nb & 0xFF);
                ImageFuture[StartAdr + 6] = 0x00;
                ImageFuture[StartAdr + 7] = 0x00;
            }
            catch (Exception ex)
            {
                // Because the final header is written inside this try, a failure earlier in the
                // loop leaves the last series without its count.
                TraceErreur.TracerErreur(ex);
            }

            // --- Plages horaires ---
            StartAdr = 16384;

            Int32 plageHoraire = 0;

            // Time ranges come from the whole PlageHoraire table, each taking 128 bytes from
            // 16384.
            InitImage(ref ImageFuture, 0, 1024, StartAdr);

            DataSet RsPlageHoraire = oReq.GetDataSet("SELECT * FROM PlageHoraire ORDER BY PlageHoraire");

            try
            {
                for (Int32 LignePlage = 0; LignePlage < RsPlageHoraire.Tables[0].Rows.Count; LignePlage++)
                {
                    String[] CreneauJour = new String[8];

                    CreneauJour[0] = RsPlageHoraire.Tables[0].Rows[LignePlage]["Lundi"].ToString();
                    CreneauJour[1] = RsPlageHoraire.Tables[0].Rows[LignePlage]["Mardi"].ToString();
                    CreneauJour[2] = RsPlageHoraire.Tables[0].Rows[LignePlage]["Mercredi"].ToString();
                    CreneauJour[3] = RsPlageHoraire.Tables[0].Rows[LignePlage]["Jeudi"].ToString();
                    CreneauJour[4] = RsPlageHoraire.Tables[0].Rows[LignePlage]["Vendredi"].ToString();
                    CreneauJour[5] = RsPlageHoraire.Tables[0].Rows[LignePlage]["Samedi"].ToString();
                    CreneauJour[6] = RsPlageHoraire.Tables[0].Rows[LignePlage]["Dimanche"].ToString();
                    CreneauJour[7] = RsPlageHoraire.Tables[0].Rows[LignePlage]["Feriés"].ToString();
                    plageHoraire = Int32.Parse(RsPlageHoraire.Tables[0].Rows[LignePlage]["PlageHoraire"].ToString()) - 1;

                    // PlageHoraire 1 starts at 16384 and PlageHoraire 2 at 16512; within each,
                    // days use the same 16-byte slots as the automatic ranges.
                    StartAdr = 16384 + (plageHoraire * 128);

                    // --- Chargerment des créneaux ---
                    for (Int32 Jour = 0; Jour < 8; Jour++)
                    {
                        // Null or empty days are skipped the same way as in the automatic ranges.
                        if (CreneauJour[Jour] != "")
                        {
                            StartAdr = ChargementCreneauC4Plus(StartAdr, CreneauJour[Jour], 4);
                        }
                        else
                        {
                            StartAdr += 16;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            stopWatch.Stop();
            System.Console.WriteLine("L'exécution du code a pris : {0}", stopWatch.Elapsed.ToString());
        }

        /// <summary>
        /// Builds the C4Plus image with the same steps except automation. The layout differs:
        /// settings at 0x30, 8-byte reader slots from 0x40, automatic ranges from 0x60, holidays
        /// from 0x460, badge series from 0x4C0 and time ranges from 0x4000. The build is not timed.
        /// </summary>
        public void SetImageCentraleC4Plus(Int32 Centrale)
        {
            // 0x4FFF is 20479 bytes, the same size as the C4+IO image.
            this.ImageFuture = new byte[0x4fff];

            int ReturnVal = 0;
            int startadr = 0x30;
            int delai = 0;
            DataAccess.DataAccess oReq = DataProvider.GetDataAccess(this.connectionString, this.providerName);
            // The settings bytes follow the same rules as in the C4+IO build: 0x30 is 48 and 0x34
            // is 52.
            DataSet RsConfig = oReq.GetDataSet("SELECT DélaiTransit, Version, TypeLecteur, APB, ATB FROM Centrale WHERE Centrale = " + Centrale);
            try
            {
                if (RsConfig.Tables[0].Rows.Count > 0)
                {
                    ReturnVal = int.Parse(RsConfig.Tables[0].Rows[0]["version"].ToString());
                    this.ImageFuture[startadr] = byte.Parse(RsConfig.Tables[0].Rows[0]["TypeLecteur"].ToString());
                    if (this.ParamInstall("APBGlobal", 0) > 0)
                    {
                        this.ImageFuture[startadr + 1] = 1;
                        this.ImageFuture[startadr + 2] = 0;
                        this.ImageFuture[startadr + 3] = 0;
                    }
                    else
                    {
                        delai = int.Parse(RsConfig.Tables[0].Rows[0]["ATB"].ToString()) * 60;
                        this.ImageFuture[startadr + 1] = byte.Parse(RsConfig.Tables[0].Rows[0]["APB"].ToString());
                        this.ImageFuture[startadr + 2] = (byte)((delai / 0x100) & 0xff);
                        this.ImageFuture[startadr + 3] = (byte)(delai & 0xff);
                    }
                    startadr = 0x34;
                    // 0x30 is 48, the same version threshold used in the C4+IO build.
                    if (ReturnVal >= 0x30)
                    {
                        delai = int.Parse(RsConfig.Tables[0].Rows[0]["DélaiTransit"].ToString()) * 60;
                        this.ImageFuture[startadr] = (byte)((delai / 0x100) & 0xff);
                        this.ImageFuture[startadr + 1] = (byte)(delai & 0xff);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // --- Lecteur ---
            int lecteur = 0;
            int valeur = 0;
            int ressCP = 0;
            int telecommande = 0;
            startadr = 0x40;
            InitImage(ref this.ImageFuture, 0, 0x20, startadr);
            DataSet RsLecteur = oReq.GetDataSet("SELECT * FROM Lecteur WHERE Centrale = " + Centrale + " ORDER BY Lecteur");
            try
            {
                for (int ligne = 0; ligne < RsLecteur.Tables[0].Rows.Count; ligne++)
                {
                    lecteur = int.Parse(RsLecteur.Tables[0].Rows[ligne]["Position"].ToString()) - 1;
                    // Position 1 starts at 0x40 and Position 2 at 0x48. The slot holds TempoCG, a
                    // BP/CP flag, ModeAPB, PlageAccèsLibre, TempoCP, a CP flag, the remote-control
                    // byte and a constant 1.
                    startadr = 0x40 + (8 * lecteur);
                    this.ImageFuture[startadr] = byte.Parse(RsLecteur.Tables[0].Rows[ligne]["TempoCG"].ToString());
                    valeur = int.Parse(RsLecteur.Tables[0].Rows[ligne]["RessBP"].ToString());
                    ressCP = int.Parse(RsLecteur.Tables[0].Rows[ligne]["RessCP"].ToString());
                    // RessBP takes priority over RessCP. A resource above 80 gives 0, and any
                    // other nonzero resource gives 1; with neither, the byte stays 0.
                    if (valeur > 0)
                    {
                        this.ImageFuture[++startadr] = (byte)(valeur > 80 ? 0 : 1);
                    }
                    else if (ressCP > 0)
                    {
                        this.ImageFuture[++startadr] = (byte)(ressCP > 80 ? 0 : 1);
                    }
                    else
                    {
                        // Moving on without writing keeps ModeAPB at offset 2; the flag byte stays
                        // 0.
                        ++startadr;
                    }
                    valeur = int.Parse(RsLecteur.Tables[0].Rows[ligne]["ModeAPB"].ToString());
                    if (ReturnVal < 0x30)
                    {
                        // Below version 0x30, a mode above 2 is written as 0, as in the C4+IO
                        // slot.
                        this.ImageFuture[++startadr] = (byte)(valeur > 2 ? 0 : valeur);
                    }
                    else
                    {
                        this.ImageFuture[++startadr] = (byte)valeur;
                    }
                    this.ImageFuture[++startadr] = byte.Parse(RsLecteur.Tables[0].Rows[ligne]["PlageAccèsLibre"].ToString());
                    this.ImageFuture[++startadr] = byte.Parse(RsLecteur.Tables[0].Rows[ligne]["TempoCP"].ToString());
                    // Offset 5 is 1 whenever RessCP is nonzero, whether or not RessBP took
                    // priority for offset 1.
                    this.ImageFuture[++startadr] = (byte)(ressCP > 0 ? 1 : 0);
                    telecommande = int.Parse(RsLecteur.Tables[0].Rows[ligne]["Télécommande"].ToString());
                    // Same handling as in the C4+IO readers: open the reader, subtract 4, store it
                    // back and write the reduced value.
                    if (telecommande >= 4)
                    {
                        this.OuvertureLecteur(Centrale, lecteur + 1);
                        telecommande -= 4;
                        this.ExecuteAction("UPDATE Lecteur Set Télécommande = " + telecommande + " Where Lecteur = " + int.Parse(RsLecteur.Tables[0].Rows[ligne]["Lecteur"].ToString()));
                    }
                    this.ImageFuture[++startadr] = (byte)telecommande;
                    // The last byte of every slot is the constant 1.
                    this.ImageFuture[++startadr] = 1;
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // --- Plages Automatiques ---
            startadr = 0x60;
            // Eight ranges of 0x80 bytes from 0x60 end at 0x45F, so the holidays follow at 0x460.
            int plage = 0;
            InitImage(ref this.ImageFuture, 0, 0x400, startadr);
            DataSet RsPlageAuto = oReq.GetDataSet("SELECT * FROM PlageAutom Where PlageAutom <= 8 ORDER BY PlageAutom");
            try
            {
                for (int lignePlage = 0; lignePlage < RsPlageAuto.Tables[0].Rows.Count; lignePlage++)
                {
                    string[] creneauJour = new string[8];
                    creneauJour[0] = RsPlageAuto.Tables[0].Rows[lignePlage]["Lundi"].ToString();
                    creneauJour[1] = RsPlageAuto.Tables[0].Rows[lignePlage]["Mardi"].ToString();
                    creneauJour[2] = RsPlageAuto.Tables[0].Rows[lignePlage]["Mercredi"].ToString();
                    creneauJour[3] = RsPlageAuto.Tables[0].Rows[lignePlage]["Jeudi"].ToString();
                    creneauJour[4] = RsPlageAuto.Tables[0].Rows[lignePlage]["Vendredi"].ToString();
                    creneauJour[5] = RsPlageAuto.Tables[0].Rows[lignePlage]["Samedi"].ToString();
                    creneauJour[6] = RsPlageAuto.Tables[0].Rows[lignePlage]["Dimanche"].ToString();
                    creneauJour[7] = RsPlageAuto.Tables[0].Rows[lignePlage]["Feriés"].ToString();
                    plage = int.Parse(RsPlageAuto.Tables[0].Rows[lignePlage]["plageAutom"].ToString()) - 1;
                    startadr = 0x60 + (plage * 0x80);
                    for (int jour = 0; jour < 8; jour++)
                    {
                        if (creneauJour[jour] != "")
                        {
                            startadr = this.ChargementCreneauC4Plus(startadr, creneauJour[jour], 4);
                        }
                        else
                        {
                            startadr += 16;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // --- Jours Fériés ---
            startadr = 0x460;
            // 32 holidays of 3 bytes fill 0x460 to 0x4BF, and badge series start right after, at
            // 0x4C0.
            InitImage(ref this.ImageFuture, 0, 0x60, startadr);
            DataSet RsFerie = oReq.GetDataSet("SELECT TOP 32 * FROM Férié ORDER BY Date");
            try
            {
                for (int ligneFerie = 0; ligneFerie < RsFerie.Tables[0].Rows.Count; ligneFerie++)
                {
                    string dateFerie = ((DateTime)RsFerie.Tables[0].Rows[ligneFerie]["Date"]).ToString("ddMMyy");
                    this.ImageFuture[startadr + (ligneFerie * 3)] = byte.Parse(dateFerie.Substring(0, 2), NumberStyles.HexNumber);
                    this.ImageFuture[(startadr + (ligneFerie * 3)) + 1] = byte.Parse(dateFerie.Substring(2, 2), NumberStyles.HexNumber);
                    this.ImageFuture[(startadr + (ligneFerie * 3)) + 2] = byte.Parse(dateFerie.Substring(4, 2), NumberStyles.HexNumber);
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // --- Données Badges ---
            byte[] droits = new byte[0x100];
            int[] badgeInterdit = new int[0x100];
            int groupe = 0;
            DataSet RsGroupes = oReq.GetDataSet("SELECT a.[Position], b.Groupe, interdit  FROM Lecteur as a, GroupePlageLecteur as b, groupe as c WHERE a.lecteur=b.lecteur AND b.groupe=c.groupe AND a.Centrale = " + Centrale);
            try
            {
                for (int ligneGroupe = 0; ligneGroupe < RsGroupes.Tables[0].Rows.Count; ligneGroupe++)
                {
                    groupe = int.Parse(RsGroupes.Tables[0].Rows[ligneGroupe]["groupe"].ToString());
                    // Same rights sum as in the C4+IO build: each linked reader adds exp(2, 4 -
                    // Position) to its group.
                    droits[groupe] = (byte)(droits[groupe] + ((byte)exp(2, 4 - int.Parse(RsGroupes.Tables[0].Rows[ligneGroupe]["Position"].ToString()))));
                    badgeInterdit[groupe] = bool.Parse(RsGroupes.Tables[0].Rows[ligneGroupe]["Interdit"].ToString()) ? 1 : 0;
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }

            // --- Séries Badges ---
            startadr = 0x4c0;
            // Series use the same 8-byte header and 2 bytes per badge as in the C4+IO build,
            // starting at 0x4C0.
            int statut = 0;
            int ptr = 8;
            int nb = 0;
            int serie = 0;
            int statutAPB = 0;

            List<byte> temp = new List<byte>();

            DataSet RsBadges = oReq.GetDataSet("SELECT * FROM Badge ORDER BY Série, IndexSérie");

            try
            {
                int i = 0;
                for(i = 0; i< RsBadges.Tables[0].Rows.Count; ++i)
                {
                    int nIndexSerie = int.Parse(RsBadges.Tables[0].Rows[i]["IndexSérie"].ToString());
                    if (nIndexSerie == 0)
                    {
                        if (serie > 0)
                        {
                            this.ImageFuture[startadr + 4] = (byte)((nb / 0x100) & 0xff);
                            this.ImageFuture[startadr + 5] = (byte)(nb & 0xff);

                            // Example: a series at 0x4C0 with 2 badges points to 0x4C0 + 8 + 4 =
                            // 0x4CC.
                            ptr = startadr + 8 + (2 * nb);
                            this.ImageFuture[startadr + 6] = (byte)((ptr / 0x100) & 0xff);
                            this.ImageFuture[startadr + 7] = (byte)(ptr & 0xff);
                            startadr = ptr;
                        }
                        nb = 0;
                        serie++;
                        long badge = long.Parse(RsBadges.Tables[0].Rows[i]["Badge"].ToString());
                        this.ImageFuture[startadr] = (byte)((badge / 0x1000000L) & 0xff);
                        this.ImageFuture[startadr + 1] = (byte)((badge / 0x10000L) & 0xff);
                        this.ImageFuture[startadr + 2] = (byte)((badge / 0x100L) & 0xff);
                        this.ImageFuture[startadr + 3] = (byte)(badge & 0xff);

                        ptr = 8;
                    }
                    statut = int.Parse(RsBadges.Tables[0].Rows[i]["Statut"].ToString());

                    DateTime time;

                    if (DateTime.TryParse(RsBadges.Tables[0].Rows[i]["DébutValidité"].ToString(), out time))
                    {
                        if (DateTime.Now.CompareTo(time) <= 0)
                        {
                            statut = 3;
                        }
                    }
                    if (DateTime.TryParse(RsBadges.Tables[0].Rows[i]["FinValidité"].ToString(), out time))
                    {
                        if (DateTime.Now.CompareTo(time) >= 0)
                        {
                            statut = 3;
                        }
                    }
                    int nGroupeLecteur = int.Parse(RsBadges.Tables[0].Rows[i]["groupe"].ToString());
                    if (badgeInterdit[nGroupeLecteur] == 1)
                    {
                        statut = 3;
                    }
                    if (bool.Parse(RsBadges.Tables[0].Rows[i]["supprimé"].ToString()))
                    {
                        statut = 3;
                    }
                    // Alerte
                    statut += (bool.Parse(RsBadges.Tables[0].Rows[i]["ActivationAlarme"].ToString()) ? 0x80 : 0);
                    // ParamInstall is queried once for each badge row here, not once for the whole
                    // block.
                    if (this.ParamInstall("APBGlobal", 0) > 0)
                    {
                        statutAPB = int.Parse(RsBadges.Tables[0].Rows[i]["StatutAPB"].ToString());
                    }
                    else
                    {
                        statutAPB = (int.Parse(RsBadges.Tables[0].Rows[i]["StatutAPB"].ToString()) == 3) ? 3 : 0;
                    }

                    // Same packing as in the C4+IO build, but with no separate activation term;
                    // the alert term is already added into statut above.
                    this.ImageFuture[startadr + ptr] = (byte)(((statut * 0x40) + (statutAPB * 0x10)) + droits[nGroupeLecteur]);
                    ptr++;

                    if (int.Parse(RsBadges.Tables[0].Rows[i]["PlageAccès"].ToString()) == 0xff)
                    {
                        this.ImageFuture[startadr + ptr] = 0;
                    }
                    else if ((ReturnVal >= 0x30) & (int.Parse(RsBadges.Tables[0].Rows[i]["StatutAPB"].ToString()) > 0))
                    {
                        // Adding 0x80 gives the same result as setting bit 7, because the value
                        // modulo 0x20 is always below 0x20.
                        this.ImageFuture[startadr + ptr] = (byte)((int.Parse(RsBadges.Tables[0].Rows[i]["PlageAccès"].ToString()) % 0x20) + 0x80);
                    }
                    else
                    {
                        this.ImageFuture[startadr + ptr] = (byte)(int.Parse(RsBadges.Tables[0].Rows[i]["PlageAccès"].ToString()) % 0x20);
                    }
                    ptr++;
                    nb++;
                }
            }
            catch (Exception ex1)
            {
                TraceErreur.TracerErreur(ex1);
            }
            // Outside the try, so the last series header gets its count and 0 pointer even after a
            // failure in the loop. With no badge rows, a count of 0 is written at 0x4C4-0x4C5.
            this.ImageFuture[startadr + 4] = (byte)((nb / 0x100) & 0xff);
            this.ImageFuture[startadr + 5] = (byte)(nb & 0xff);
            this.ImageFuture[startadr + 6] = 0;
            this.ImageFuture[startadr + 7] = 0;

            temp.Clear();

            // --- Plages horaires ---
            startadr = 0x4000;
            int plageHoraire = 0;
            // 0x4000 is 16384, the same time-range address as in the C4+IO image.
            InitImage(ref this.ImageFuture, 0, 0x400, startadr);
            DataSet RsPlageHoraire = oReq.GetDataSet("SELECT * FROM PlageHoraire ORDER BY PlageHoraire");
            try
            {
                for (int lignePlage = 0; lignePlage < RsPlageHoraire.Tables[0].Rows.Count; lignePlage++)
                {
                    string[] creneauJour = new string[8];
                    creneauJour[0] = RsPlageHoraire.Tables[0].Rows[lignePlage]["Lundi"].ToString();
                    creneauJour[1] = RsPlageHoraire.Tables[0].Rows[lignePlage]["Mardi"].ToString();
                    creneauJour[2] = RsPlageHoraire.Tables[0].Rows[lignePlage]["Mercredi"].ToString();
                    creneauJour[3] = RsPlageHoraire.Tables[0].Rows[lignePlage]["Jeudi"].ToString();
                    creneauJour[4] = RsPlageHoraire.Tables[0].Rows[lignePlage]["Vendredi"].ToString();
                    creneauJour[5] = RsPlageHoraire.Tables[0].Rows[lignePlage]["Samedi"].ToString();
                    creneauJour[6] = RsPlageHoraire.Tables[0].Rows[lignePlage]["Dimanche"].ToString();
                    creneauJour[7] = RsPlageHoraire.Tables[0].Rows[lignePlage]["Feriés"].ToString();
                    plageHoraire = int.Parse(RsPlageHoraire.Tables[0].Rows[lignePlage]["PlageHoraire"].ToString()) - 1;
                    // Same 0x80 stride and day handling as the automatic ranges: PlageHoraire 2
                    // starts at 0x4080.
                    startadr = 0x4000 + (plageHoraire * 0x80);
                    for (int jour = 0; jour < 8; jour++)
                    {
                        if (creneauJour[jour] != "")
                        {
                            startadr = this.ChargementCreneauC4Plus(startadr, creneauJour[jour], 4);
                        }
                        else
                        {
                            startadr += 16;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex);
            }
        }
        
        #endregion
    }
}
