/*
 * Turns database rows into configuration bytes for a central unit's memory images and carries out
 * the automation actions stored for that unit. ConfigLecteur reads one Lecteur row and writes a
 * fixed 22-byte reader block into ImageFutureSPI, then hands the last address written to
 * ChargementProfilsLecteurC4PlusFX. CalculCarteascenseurC1P2FX fills 3-byte lift slots in the same
 * array, and ValeursVersBCD writes padded code bytes into ImageFuture. CalculAutoCentrale first
 * sets the automation's EtatAuto flag, then cuts its ChaineAction string into fixed-size records
 * and runs database updates for each one. Most of these updates end by flagging the image for
 * recreation through UpdateDemandeCréationImage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Timers;
using DataAccess;
using TracageErreurs;
using System.Globalization;
using Microsoft.VisualBasic;
using Exportation;

namespace MappingServiceBdd
{
    public partial class Mappage
    {
        #region Déclaration de champs

        /// <summary>
        /// Kinds of memory handling, each pinned to an explicit integer, with -1 for none.
        /// </summary>
        private enum TypeGestionMemoire
        {
            tgmRien = -1,
            tgmI2c = 0,
            tgmSPIPetit = 1,
            tgmSPIGD = 2
        }

        #endregion

        #region Délégués

        /// <summary>
        /// Handler shape for reader opening notifications, carrying the sender and the central and
        /// reader in the arguments.
        /// </summary>
        public delegate void OuvertureEventHandler(object sender, OuvertureEventArgs e);

        /// <summary>
        /// Output-change handler shape; unlike the opening handler it receives no sender, only the
        /// arguments.
        /// </summary>
        public delegate void SortieEventHandler(SortieEventArgs e);

        #endregion

        #region Méthodes privées

        /// <summary>
        /// Calcul des bytes force d'un touche d'identification.
        /// </summary>
        /// <param name="Position">Position de la centrale</param>
        /// <param name="Centrale">Index de la centrale</param>
        private void ConfigLecteur(int Position, int Centrale, int TypeLecteur, int adresse)
        {
            // The connection string and provider come from fields shared with the rest of the
            // partial class.
            DataAccess.DataAccess oDataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            string cmd = null;
            // Only the first matching row is read; when no reader sits at this position nothing is
            // written and the image bytes stay as they were.
            DataSet dataSet = oDataAccess.GetDataSet("SELECT * FROM Lecteur WHERE Centrale = " + Centrale + " and [Position]= " + Position);

            if (dataSet.Tables[0].Rows.Count > 0)
            {
                // These two flags only matter in the non-keyboard branch, where they pick the
                // reader type byte when no digicode or proximity entry applies.
                bool EstUnEmulProxy = false;
                bool EstUnBcl485 = false;

                if (TypeLecteur == 20) // BADGEUR_PROXY_EMUL_PROXY
                {
                    EstUnEmulProxy = true;
                }

                if (TypeLecteur == 100) // BAC_LOOP
                {
                    EstUnBcl485 = true;
                }

                //SINON LA CENTRALE EST ENTRAINÉ DE PLANTER EN RECUPÉRANT PAS LA BONNE TAILLE DU BIT
                //LE CLAVIER INTEGRER N'EST PAS UN LECTEUR.                
                if (!bool.Parse(dataSet.Tables[0].Rows[0]["EstUnClavier"].ToString()))
                {
                    //Mode APB
                    ImageFutureSPI[adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["ModeAPB"].ToString());
                    //test cycle
                    ImageFutureSPI[adresse] = (byte)(ImageFutureSPI[adresse] + (bool.Parse(dataSet.Tables[0].Rows[0]["modetestecycleAPB"].ToString()) == true ? 64 : 0));

                    //Temporisation carte
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["TempoCarteIO"].ToString());

                    // EntryProx decides which time-range column fills the third byte and makes the
                    // type 3 unless a digicode is set.
                    bool EstUneEntreeProx = bool.Parse(dataSet.Tables[0].Rows[0]["EntryProx"].ToString());

                    // The block written below has fixed offsets from the start address: 0 APB
                    // mode, 1 card delay, 2 time range, 3 stairwell resource, 4 to 14 door
                    // resources and delays, 15 type, 16 identifier, 17 output, 18 to 21 code
                    // delays. For example, ModeAPB 2 with the test cycle set gives 66 at offset 0.
                    if (!EstUneEntreeProx)
                    {
                        //PlageEntrée
                        if ((bool)dataSet.Tables[0].Rows[0]["ExigeEmpreinte"])
                        {
                            ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["PlageEmpreinte"].ToString());
                        }
                        else
                        {
                            // The cast needs the column to be an integer; any range of 255 or more
                            // is written as 0, so 300 becomes 0.
                            if ((int)dataSet.Tables[0].Rows[0]["PlageCode"] < 255)
                            {
                                //Ajustement des valeurs des plages
                                ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["PlageCode"].ToString());
                            }
                            else
                            {
                                ImageFutureSPI[++adresse] = 0;
                            }
                        }
                    }
                    else
                    {
                        ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["PlageClavierIntegrer"].ToString());
                    }

                    //controle cage d'escalier
                    if ((bool)dataSet.Tables[0].Rows[0]["ControleCG"])
                    {
                        // Stairwell control is carried in the top bit, so RessCG 5 with control on
                        // gives 133 and with control off gives 5.
                        ImageFutureSPI[++adresse] = (byte)(int.Parse(dataSet.Tables[0].Rows[0]["RessCG"].ToString()) + 128);
                    }
                    else
                    {
                        ImageFutureSPI[++adresse] = (byte)int.Parse(dataSet.Tables[0].Rows[0]["RessCG"].ToString());
                    }

                    //Tempo Commande cage d'escalier
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["TempoCG"].ToString());
                    //Ressource bouton de porte
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["RessBP"].ToString());
                    //Ressource commande porte
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["RessCP"].ToString());
                    //temporisation serrure
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["TempoCP"].ToString());
                    //detection Porte 
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["RessDV"].ToString());
                    // Ressource porte bloqué
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["RessPB"].ToString());
                    // Tempo porte bloquée
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["TempoPB"].ToString());
                    // Ressource porte maintenue
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["RessAA"].ToString());
                    // Tempo porte maintenue
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["TempoAA"].ToString());
                    //Plage accompagnateur
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["PlageAccompagnateur"].ToString());
                    // Tempo accompagnateur
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["TempoAccompagnateur"].ToString());

                    //int type de lecteur de configClavier
                    int intLecteur = 0;
                    //le numero de sortie
                    byte byDigicode = 0;


                    // Il y a un digicode
                    if (int.Parse(dataSet.Tables[0].Rows[0]["RessourceDigicode"].ToString()) > 0)
                    {
                        // S'il existe un type et que celui-ci est de type 100
                        if (GetTypeLecteurCentrale(Centrale, 18, int.Parse(dataSet.Tables[0].Rows[0]["RessourceDigicode"].ToString()), 64) == 100)
                        {
                            // A digicode resource whose type lookup returns 100 gets type 6; any
                            // other digicode gets type 1.
                            intLecteur = 6;
                        }
                        else
                        {
                            // Sinon nous allons utilier une configuration TYPE_LECTEUR_DIGICODE c'est donc une configClavier standard
                            intLecteur = 1;
                        }
                        // The resource number is kept here so offset 17 can later store it minus
                        // one.
                        byDigicode = byte.Parse(dataSet.Tables[0].Rows[0]["RessourceDigicode"].ToString());
                    }
                    else if (EstUneEntreeProx)
                    {
                        // The order of these tests sets priority: a digicode wins over proximity
                        // entry, which wins over the emulator and loop types.
                        intLecteur = 3;
                    }
                    else if (EstUnEmulProxy)
                    {
                        intLecteur = 4;
                    }
                    else if (EstUnBcl485)
                    {
                        // A loop reader gets type 5 only when an associated reader exists,
                        // otherwise it falls back to type 0.
                        if (GetLecteurAssocie(Position, Centrale) > 0)
                        {
                            intLecteur = 5;
                        }
                        else
                        {
                            intLecteur = 0;
                        }
                    }
                    else
                    {
                        intLecteur = 0;
                    }

                    //Type Lecteur
                    ImageFutureSPI[++adresse] = (byte)intLecteur;

                    //Identifiant du lecteur
                    ImageFutureSPI[++adresse] = GetLecteurBech(Position, Centrale, int.Parse(dataSet.Tables[0].Rows[0]["RessCG"].ToString()));

                    // Types 3 and 5 store the associated reader's output at offset 17, and every
                    // other type stores the digicode output. Both are one-based in the data and
                    // written zero-based, with 0 left as 0; for example, a digicode of 3 is
                    // written as 2.
                    if ((intLecteur == 3) || (intLecteur == 5))
                    {
                        // Si c'est un émulateur de badgeur prox alors prend la valeur du lecteur associé
                        byte sortie = GetLecteurAssocie(Position, Centrale);
                        ImageFutureSPI[++adresse] = (byte)(sortie == 0 ? 0 : (sortie - 1));
                    }
                    else
                    {
                        // Si le digicode ny est pas on set la valeur 0
                        ImageFutureSPI[++adresse] = (byte)(byDigicode == 0 ? 0 : (byDigicode - 1));
                    }

                    // Offsets 18 to 21 close the block, so adresse ends at start plus 21.
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["DelaiCodeNPP"].ToString());

                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["DélaiSaisie"].ToString());
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["NombreEssais"].ToString());
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["DélaiBlocage"].ToString());

                    // The profile loader receives the reader id and the address of the last byte
                    // written here.
                    ChargementProfilsLecteurC4PlusFX(int.Parse(dataSet.Tables[0].Rows[0]["Lecteur"].ToString()), adresse);
                    
                    // A Télécommande value of 4 or more triggers an opening, and 4 is then
                    // subtracted and written back. For example, 6 opens the reader and stores 2,
                    // while values below 4 are left alone.
                    if (int.Parse(dataSet.Tables[0].Rows[0]["Télécommande"].ToString()) >= 4)
                    {
                        OuvertureLecteur(Centrale, (int)dataSet.Tables[0].Rows[0]["Position"]);
                        int cummul = 0;
                        cummul = int.Parse(dataSet.Tables[0].Rows[0]["Télécommande"].ToString()) - 4;  //On vient de le process, on le remet à 0.
                        // The update targets the reader id, not the position used to look the row
                        // up.
                        cmd = "UPDATE lecteur SET Télécommande=" + cummul.ToString() + " WHERE lecteur=" + (int)dataSet.Tables[0].Rows[0]["Lecteur"];
                        oDataAccess.ExecuteNonQuery(cmd);
                    }
                }
                else
                {
                    //Type Lecteur
                    ImageFutureSPI[adresse + 15] = (byte)2;


                    //Sortie associé
                    byte sortie = GetLecteurAssocie(Position, Centrale);
                    // A built-in keyboard writes only type 2 at offset 15 and the output at offset
                    // 17. Offsets 0 to 14, 16 and 18 keep their previous contents.
                    ImageFutureSPI[adresse + 15 + 2] = (byte)(sortie == 0 ? 0 : (sortie - 1));

                    // Jumping 18 and pre-incrementing places the last three values at offsets 19
                    // to 21, the same as in the reader branch.
                    adresse += 18;
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["DélaiSaisie"].ToString());
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["NombreEssais"].ToString());
                    ImageFutureSPI[++adresse] = byte.Parse(dataSet.Tables[0].Rows[0]["DélaiBlocage"].ToString());

                    ChargementProfilsLecteurC4PlusFX(int.Parse(dataSet.Tables[0].Rows[0]["Lecteur"].ToString()), adresse);

                }
            }
        }

        /// <summary>
        /// Writes one 3-byte slot per reader position for a lift group: the output pool number,
        /// then the card delay high byte, then the low byte.
        /// </summary>
        private void CalculCarteascenseurC1P2FX(int adresse, int Centrale, int Groupe)
        {

            int pos = 0;
            int positionAscenseur = adresse;


            // The six cleared bytes match two 3-byte slots, one for position 1 and one for
            // position 2.
            for (int i = 0; i < 6; i++)
            {
                ImageFutureSPI[positionAscenseur + i] = 0;
            }

            int Lecteur = 0;

            #region Concordance Lecteur / ascenseur / tempo

            DataAccess.DataAccess oDataAccess = DataProvider.GetDataAccess(connectionString, providerName);

            // Rows come back sorted by reader, so if two rows share a position the later one
            // overwrites the earlier slot.
            string Select = "Select l.[Position] as pos,M.CarteIO as CarteIO, M.CodeSortie as Sorties, M.Lecteur as Lecteur,  P.Adresse as Adresse, P.PoolSorties as PoolSorties, M.TempoCarte as Tempo "
                                + " From ModeleCarteAscenseur as M, PoolSorties as P, Lecteur as L where l.lecteur=m.lecteur and  P.PoolSorties=M.PoolSorties and P.Centrale = " + Centrale + " and M.Groupe = " + Groupe + " Order By M.Lecteur";

            DataSet dataSet = oDataAccess.GetDataSet(Select);

            for (int i = 0; i < dataSet.Tables[0].Rows.Count; i++)
            {
                // DataRow column lookup ignores case, so "Pos" finds the "pos" alias. Positions
                // are one-based, and a position of 0 or less is skipped.
                pos = int.Parse(dataSet.Tables[0].Rows[i]["Pos"].ToString()) - 1;
                if (pos >= 0)
                {
                    // Despite its name, this local holds the output pool number, and the byte cast
                    // keeps only its low 8 bits.
                    Lecteur = int.Parse(dataSet.Tables[0].Rows[i]["PoolSorties"].ToString());
                    ImageFutureSPI[positionAscenseur + (pos * 3)] = (byte)Lecteur;
                    // The delay is split big-endian, so 1000 is written as 3 then 232.
                    ImageFutureSPI[positionAscenseur + (pos * 3) + 1] = (byte)((int.Parse(dataSet.Tables[0].Rows[i]["Tempo"].ToString()) / 256) & 255);
                    ImageFutureSPI[positionAscenseur + (pos * 3) + 2] = (byte)(int.Parse(dataSet.Tables[0].Rows[i]["Tempo"].ToString()) & 255);
                }
            }

            #endregion Concordance Lecteur / ascenseur

        }

        /// <summary>
        /// Écrit un code sous forme BCD dans l'image
        /// </summary>
        /// <param name="Code">Code en hexadécimal</param>
        /// <param name="Taille">Nombre d'octets à écrire</param>
        /// <param name="adresse">Adresse de départ dans l'image</param>
        private void ValeursVersBCD(string Code, int Taille, int adresse)
        {
            List<byte> valeurs = new List<byte>();
            string code = Code;

            // An odd-length code gets a trailing "0", so "123" becomes "1230" and gives the pairs
            // 0x12 and 0x30.
            if (code.Length % 2 != 0)
            {
                code += "0";
            }

            for (int i = 0; i < code.Length; i += 2)
            {
                // Each pair must be valid hexadecimal or byte.Parse throws; the parsed byte then
                // passes through BinVersBCD.
                valeurs.Add(BinVersBCD(byte.Parse(code.Substring(i, 2), NumberStyles.HexNumber)));
            }

            // Short results are padded with zero bytes, and pairs beyond Taille are dropped by the
            // copy loop. An empty code therefore writes Taille zeros.
            while (valeurs.Count < Taille)
            {
                valeurs.Add((byte)0);
            }

            for (int i = 0; i < Taille; i++)
            {
                // This writes to ImageFuture, not to the SPI image used by the other writers here.
                ImageFuture[adresse + i] = valeurs[i];
            }
        }

        /// <summary>
        /// Retourne si la chaine de caractere contient le character '!'
        /// </summary>
        /// <param name="s">Charactere</param>
        /// <returns>True si il contient le charactere !</returns>
        private static Boolean ContientPointExclamation(byte s)
        {
            //Char le point d'exclamation chr.Xxx ne veut pas le transformer en char
            if (s == '!') { 
                // Used as the predicate for Array.FindIndex; the char literal converts to its byte
                // value, which makes the comparison direct.
                return true;
            }

            return false;
        }


        #endregion

        #region Méthodes publiques

        /// <summary>
        /// Calcul des bytes de force de chaque changement de status
        /// </summary>
        /// <param name="Automatisme">Index Automatisme</param>
        /// <param name="Lecteur">Index Lecteur</param>
        /// <param name="Centrale">Index Centrale</param>
        /// <param name="typeCentrale">Le type de la centrale.</param>
        public void CalculAutoCentrale(long Automatisme, int Lecteur, int Centrale, bool estActionContraire, int typeCentrale)
        {
            int przSortieChargée;
            int przCible;
            int przVar;
            int i;
            string requete;
            int intTypeAction;

            #region recupere le nombre action par operation par rapport à la centrale

            // Sets the record size: 3 bytes for type 18 units with no positive index or a version
            // below 64, and 5 bytes otherwise.
            if (typeCentrale == 18)
            {
                if (Centrale > 0)
                {
                    if (this.GetVersionCentraleByCentrale(Centrale) >= 64)
                    {
                        intTypeAction = 5;
                    }
                    else
                    {
                        intTypeAction = 3;
                    }
                }
                else
                {
                    intTypeAction = 3;
                }
            }
            else
            {
                intTypeAction = 5;
            }

            #endregion

            #region Changement d'état móde contraire

            // EtatAuto becomes 0 for the contrary pass and 1 for the normal pass. Failures are
            // ignored, so the actions still run.
            if (estActionContraire)
            {
                try
                {
                    ExecuteAction("UPDATE Automatisme SET EtatAuto = 0 WHERE IndexCentrale = " + Automatisme + " And Centrale = " + Centrale);
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    ExecuteAction("UPDATE Automatisme SET EtatAuto = 1 WHERE IndexCentrale = " + Automatisme + " And Centrale = " + Centrale);
                }
                catch (Exception) { }
            }

            #endregion

            //Récupérer l'enregistrement d'automatisme demandé
            DataAccess.DataAccess oDataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            // The row is read after the state update and is located by the automation's index
            // within the central unit.
            DataSet dataSet = oDataAccess.GetDataSet("SELECT * FROM Automatisme WHERE IndexCentrale = " + Automatisme + " And Centrale = " + Centrale);

            try
            {
                if (dataSet.Tables[0].Rows.Count > 0)
                {
                    //Traiter la chaine d'actions contenu dans l'automatisme
                    string actions = dataSet.Tables[0].Rows[0]["ChaineAction"].ToString();
                    // The action string is turned back into raw bytes with the system default
                    // encoding, one byte per record field.
                    byte[] catchars = System.Text.Encoding.Default.GetBytes(actions);
                    byte[] chars ;

                    //Prendre les action uniquement presque juste après le point exclamation
                    int PointExclamIndex = Array.FindIndex(catchars, ContientPointExclamation) + 1;
                    // FindIndex returns -1 when there is no '!', which becomes 0 here. A contrary
                    // pass then has nothing to run and returns; otherwise it keeps only the bytes
                    // after the marker.
                    if (estActionContraire) {
                        if (PointExclamIndex == 0)
                            return;                        

                        chars = new byte[catchars.Length - (PointExclamIndex)];
                        Array.Copy(catchars, PointExclamIndex, chars, 0, catchars.Length - (PointExclamIndex));
                    }
                    else
                    {
                        // The normal pass takes the whole string and relies on the end-of-loop
                        // check to stop at the '!'.
                        chars = System.Text.Encoding.Default.GetBytes(actions);
                    }

                    // Each record starts with an operation code. A record that runs past the end
                    // throws IndexOutOfRangeException, which ends the pass in the catch below.
                    for (i = 0; i < chars.Length; i += intTypeAction)
                    {
                        przSortieChargée = chars[i];

                        if (typeCentrale == 18)
                        { //Variables du milieu et de la fin UInt16

                            if (this.GetVersionCentraleByCentrale(Centrale) >= 64)
                            {
                                // Five-byte records hold two big-endian 16-bit values, so bytes 1
                                // and 4 give 1*256+4 = 260.
                                przVar = (chars[i + 2] + (chars[i + 1] * 256));
                                przCible = (chars[i + 4] + (chars[i + 3] * 256));
                            }
                            else
                            {
                                // Three-byte records hold one byte each for the variable and the
                                // target.
                                przVar = chars[i + 1];
                                przCible = chars[i + 2];
                            }
                        }
                        else
                        { //Variables du milieu et de la fin UInt16
                            przVar = (chars[i + 2] + (chars[i + 1] * 256));
                            przCible = (chars[i + 4] + (chars[i + 3] * 256));
                        }

                        // Operation codes not listed here are skipped without any effect.
                        switch (przSortieChargée)
                        {
                            case 11: // Les groupes ont le nombre limite de badge atteint
                                // A target of 1 sets Interdit to 0 for the group, and any other
                                // target sets it to -1.
                                if (przCible == 1)
                                    ExecuteAction("UPDATE Groupe SET Interdit = 0 where Groupe = " + przVar);
                                else
                                    ExecuteAction("UPDATE Groupe SET Interdit = -1 where Groupe = " + przVar);

                                // Every other central unit is flagged for image recreation in the
                                // table, and this one goes through UpdateDemandeCréationImage.
                                ExecuteAction("UPDATE centrale SET DemandeCréationImage=1 WHERE centrale <>" + Centrale);
                                UpdateDemandeCréationImage(Centrale, true);
                                break;

                            case 12: // Désélectionner la télécomande lecteur 
                                requete = "SELECT Télécommande, Lecteur FROM Lecteur WHERE [Position]=" + przVar + " AND Centrale = " + Centrale + " AND Centrale IN(SELECT Centrale FROM Automatisme WHERE IndexCentrale=" + Automatisme + ")";
                                // Rows[0] throws when no reader matches the position, and the
                                // catch below then stops the remaining records.
                                DataRow dr = oDataAccess.GetDataSet(requete).Tables[0].Rows[0];

                                int Télécommande = int.Parse(dr["Télécommande"].ToString());
                                int idlecteur = int.Parse(dr["Lecteur"].ToString());

                                // Targets 0 and 3 or more map to mode 0, 1 to mode 1, and 2 to
                                // mode 2. The reader and its profile are updated only when the
                                // stored value differs, but the image is flagged in every case.
                                if (przCible == 0 || przCible >= 3)
                                {
                                    if (Télécommande != 0)
                                    {
                                        ExecuteAction("UPDATE Lecteur SET Télécommande=0 WHERE lecteur = " + idlecteur);
                                        ExecuteAction("UPDATE ProfilLecteur SET ModeAPB=0 WHERE lecteur = " + idlecteur);
                                    }
                                }
                                else if (przCible == 1)
                                {
                                    if (Télécommande != 1)
                                    {
                                        ExecuteAction("UPDATE Lecteur SET Télécommande=1 WHERE lecteur = " + idlecteur);
                                        ExecuteAction("UPDATE ProfilLecteur SET ModeAPB=1 WHERE lecteur = " + idlecteur);
                                    }
                                }
                                else
                                {
                                    if (Télécommande != 2)
                                    {
                                        ExecuteAction("UPDATE Lecteur SET Télécommande=2 WHERE lecteur = " + idlecteur);
                                        ExecuteAction("UPDATE ProfilLecteur SET ModeAPB=2 WHERE lecteur = " + idlecteur);
                                    }
                                }

                                UpdateDemandeCréationImage(Centrale, true);
                                break;

                            case 13: // Système anti-retour actif
                                // Queues communication operation 17 for this central unit.
                                ExecuteAction("INSERT INTO CommandeCom(CodeOp, Centrale) VALUES(17," + Centrale + ")");
                                UpdateDemandeCréationImage(Centrale, true);
                                break;

                            case 14: // Armement système évacuation
                                // The variable selects the kind of evacuation arming, and values
                                // other than 1 to 4 do nothing.
                                switch (przVar)
                                {
                                    case 2: // Système évacuation lecteur
                                        // Deleting before inserting keeps a single AutoCommande
                                        // row per automation index and command type.
                                        ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + przCible + " AND typeCommande = 2");
                                        ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + przCible + ", 0, 2)");
                                        break;

                                    case 1: // Système évacuation badge
                                        // Clears the anti-passback status of every badge and flags
                                        // image recreation with central unit 0.
                                        ExecuteAction("UPDATE badge SET StatutAPB=0");
                                        UpdateDemandeCréationImage(0, true);
                                        break;
                                    case 3:
                                        ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + przCible + " AND typeCommande = 5");
                                        ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + przCible + ", 0, 5)");
                                        break;
                                    case 4:
                                        ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + przCible + " AND typeCommande = 6");
                                        // Unlike types 2 and 5, this row is stored with central
                                        // unit 1.
                                        ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + przCible + ", 1 , 6)");
                                        break;
                                }
                                break;

                            case 19: // Réinitialise compteur de passage pour utilisation limité
                                // A variable of 0 targets every badge; any other value targets
                                // only that group.
                                if (przVar != 0)
                                {
                                    requete = "SELECT * FROM Badge WHERE Groupe = " + przVar;
                                }
                                else
                                {
                                    requete = "SELECT * FROM Badge";
                                }

                                DataTable dt = oDataAccess.GetDataSet(requete).Tables[0];

                                foreach (DataRow drBadge in dt.Rows)
                                {
                                    int CompteurPassage = int.Parse(drBadge["CompteurPassage"].ToString());

                                    // Badges with a counter of -1 are skipped. Others get both the
                                    // counter and the remaining passes set to the target, one
                                    // UPDATE per badge.
                                    if (CompteurPassage != -1)
                                    {
                                        if (przVar != 0)
                                        {
                                            ExecuteAction("UPDATE Badge SET CompteurPassage=" + przCible + ", PassagesRestant=" + przCible + " WHERE Groupe = " + przVar + " AND Badge=" + long.Parse(drBadge["badge"].ToString()));
                                        }
                                        else
                                        {
                                            ExecuteAction("UPDATE Badge SET CompteurPassage=" + przCible + ", PassagesRestant=" + przCible + " WHERE Badge=" + long.Parse(drBadge["badge"].ToString()));
                                        }
                                    }
                                }
                                UpdateDemandeCréationImage(Centrale, true);
                                break;
                        }

                        // Stop when fewer than one more record remains, or when the byte right
                        // after this record is '!'. The '!' marks where the contrary-action
                        // records start, so the normal pass never runs them.
                        if ((chars.Length <= (intTypeAction + i)) || (chars[(i + intTypeAction)] == '!'))
                        {
                            break;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while parsing or running the actions is logged, and the remaining
                // records are not processed.
                TraceErreur.TracerErreur(e);
            }
        }

        #endregion
    }

    /// <summary>
    /// Carries the central unit and reader identifiers for an opening notification as public
    /// fields.
    /// </summary>
    public class OuvertureEventArgs : EventArgs
    {
        public int Centrale;
        public string lecteur;
    }

    /// <summary>
    /// Carries the central unit, output number, state and delay for an output change as public
    /// fields.
    /// </summary>
    public class SortieEventArgs : EventArgs
    {
        public int centrale;
        public int sortie;
        public int état;
        public int tempo;
    }
}
