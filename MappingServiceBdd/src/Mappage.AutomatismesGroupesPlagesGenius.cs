/*
 * Builds the byte image ImageFutureSPI for the central _centrale from database tables: automation
 * slots, group records and labels, site codes, the distributor code, two-line messages, transit
 * delays between readers, automation time ranges, reader time ranges and holiday periods. Each
 * section first fills its area with 255 through InitImage, then writes each row at an offset
 * derived from a row key or position, so areas with no row keep 255. The areas lie back to back
 * (112 to 4208, 4208 to 17264, 17264 to 43376, 43376 to 45680, 45680 to 55920, 55920 to 72304, and
 * so on). Two-byte numbers are stored high byte first. A failing row is traced and ends only its
 * own loop; later sections still run.
 */
using System;
using System.Text;
using System.Data;
using DataAccess;
using TracageErreurs;

namespace MappingServiceBdd
{ 
    public partial class Mappage
    {
        ///<summary>
        ///Thread de gestion des automatismes.
        ///</summary>
        public void ThreadAutomatismeGenius()
        {
            int adresse;
            int IndexAutomatisme = 1;
            string Chaine;
            int j;

            // Automation slots start 16 bytes into the area filled below and take 64 bytes each,
            // so the row at position i goes to 128 + 64 × i (the third row goes to 256).
            adresse = 128;

            // The 4096-byte area at offset 112, after the door blocks and up to the ranges at
            // 4208, is filled with 255 before any rows are read, so slots with no automation keep
            // 255.
            InitImage(ref this.ImageFutureSPI, 255, 4096, 112);

            DataAccess.DataAccess dtAutom = DataProvider.GetDataAccess(connectionString, providerName);

            DataSet resultDA = dtAutom.GetDataSet("SELECT * FROM Automatisme where Centrale = " + _centrale);

            // met à jour les index des automtismes (1er index à 1 , 2eme à 2 etc...)
            try
            {
                // The index follows the row's position in the result, not its Automatisme value,
                // so the first row gets 1, the second 2, and so on.
                for (int i = 0; i < resultDA.Tables[0].Rows.Count; i++)
                {

                    InitImage(ref this.ImageFutureSPI, 0, 64, adresse); //initialise les 64 éléments à zero

                    // The slot's first byte holds the index, plus 128 when DésactiveAuto is 1. For
                    // example, the second row with DésactiveAuto 1 stores 2 + 128 = 130.
                    this.ImageFutureSPI[adresse] = (byte)(IndexAutomatisme + ((int.Parse(resultDA.Tables[0].Rows[i]["DésactiveAuto"].ToString()) == 1) ? 128 : 0));

                    Chaine = resultDA.Tables[0].Rows[i]["Chaine"].ToString();

                    // The encoded Chaine is copied from the slot's second byte onward.
                    for (j = 0; j < Encoding.Default.GetBytes(Chaine).Length; j++)
                        this.ImageFutureSPI[adresse + j + 1] = Encoding.Default.GetBytes(Chaine)[j];

                    // met a jour l'index des automatismes    
                    dtAutom.ExecuteNonQuery("Update Automatisme set IndexCentrale = " + IndexAutomatisme + " where centrale = " + _centrale + " AND Automatisme=" + int.Parse(resultDA.Tables[0].Rows[i]["Automatisme"].ToString()));

                    // The value just written back to IndexCentrale is the same index stored in the
                    // slot, so the database and the image stay in step.
                    IndexAutomatisme++;
                    adresse = adresse + 64; //recherche l'adresse du prochain automatisme
                }
            }
            catch (Exception errExcep)
            {
                // Slots and database updates done before the failing row remain.
                TraceErreur.TracerErreur(errExcep);
                // traçage erreur
            }
        }

        ///<summary>
        ///Thread de gestion des groupes.
        ///</summary>
        public void ThreadGroupeGenius()
        {
            int adresse;
            int IndexGroupe;
            int MaxCompteur;
            int j,k;
            String Libelle;

            adresse = 45680;
            // Each group has a 10-byte record from 45680; the 10240 bytes end at 55920, where the
            // 16-byte label slots begin.
            InitImage(ref this.ImageFutureSPI, 255, 10240, adresse);
            InitImage(ref this.ImageFutureSPI, 255, 16384, 55920);

            DataAccess.DataAccess dtGroupe = DataProvider.GetDataAccess(connectionString, providerName);

            DataSet resultDA = dtGroupe.GetDataSet("SELECT * FROM Groupe ORDER BY Groupe");



            try
            {
                for (k = 0; k < resultDA.Tables[0].Rows.Count; k++)
                {

                    IndexGroupe = int.Parse(resultDA.Tables[0].Rows[k]["Groupe"].ToString());
                    // The record is placed by the Groupe value, not by row position. For example,
                    // Groupe 3 gives 45680 + 2 × 10 = 45700.
                    adresse = 45680 + ((IndexGroupe - 1) * 10);

                    CalculPlageGroupe(adresse, _centrale, IndexGroupe);

                    // Record bytes 2 and 3 take MaxCompteur, and byte 4 goes to
                    // CalculCarteascenseurC1P2FX.
                    adresse++;

                    // compte le max d'entrees pour les groupes
                    MaxCompteur = int.Parse(resultDA.Tables[0].Rows[k]["MaxCompteur"].ToString());
                    // Pre-increment writes the high byte at record byte 2. For example,
                    // MaxCompteur 300 gives 1 here and 44 at byte 3.
                    ImageFutureSPI[++adresse] = (byte)((MaxCompteur / 256) & 0xFF);
                    ImageFutureSPI[++adresse] = (byte)(MaxCompteur & 0xFF);

                    j = (IndexGroupe - 1) * 4;
                    // These flags go into ImageFuture, not ImageFutureSPI, in 4 bytes per group
                    // from 176: Interdit at the first byte, Interdittrasite at the fourth.
                    ImageFuture[176 + j] = (byte)((bool.Parse(resultDA.Tables[0].Rows[k]["Interdit"].ToString()) == true) ? 1 : 0);
                    ImageFuture[176 + j + 3] = (byte)((bool.Parse(resultDA.Tables[0].Rows[k]["Interdittrasite"].ToString()) == true) ? 1 : 0);

                    CalculCarteascenseurC1P2FX(++adresse, _centrale, IndexGroupe);

                    // Labels use 16 bytes per group from 55920. For example, Groupe 3 gives 55952,
                    // and the text starts one byte later.
                    adresse = 55920 + ((IndexGroupe - 1) * 16);


                    Libelle = resultDA.Tables[0].Rows[k]["Libellé"].ToString();

                    int taille;

                    taille = Encoding.Default.GetBytes(Libelle).Length;

                    // Labels longer than 16 encoded bytes are cut to 16.
                    if (taille > 16)
                        Array.Copy(Encoding.Default.GetBytes(Libelle), 0, ImageFutureSPI, adresse + 1, 16);
                    else
                        Array.Copy(Encoding.Default.GetBytes(Libelle), 0, ImageFutureSPI, adresse + 1, taille);
                }
            }
            catch (Exception errExcep)
            {
                TraceErreur.TracerErreur(errExcep);
            }



            adresse = 72304;
            // Group inputs and outputs start at 72304, right after the 16384-byte label area.
            CalculGroupeEntreesSorties(_centrale, adresse);


            adresse = 79984;

            // 32 bytes hold up to 16 two-byte site codes, one after another in row order.
            InitImage(ref this.ImageFutureSPI, 255, 32, adresse);

            DataSet dsCodeSite = dtGroupe.GetDataSet("SELECT * FROM CentraleCodeSite Where Centrale = " + _centrale);

            int g = 0;

            try
            {
                for (k = 0; k < dsCodeSite.Tables[0].Rows.Count; k++)
                {
                    // The (int) cast needs codeSite to be an integer column. Any other type
                    // throws, and the rest of the loop is skipped.
                    ImageFutureSPI[adresse] = (byte)(((int)dsCodeSite.Tables[0].Rows[k]["codeSite"] / 256) & 0xFF);
                    ImageFutureSPI[adresse + 1] = (byte)((int)dsCodeSite.Tables[0].Rows[k]["codeSite"] & 0xFF);
                    adresse += 2;
                    g++;
                }
            }
            catch (Exception errExcep)
            {
                TraceErreur.TracerErreur(errExcep);
                // traçage erreur
            }

            // calcul du code identifiant le distributeur chez le client
            adresse = 80016;

            int codeDistributeur;

            // The distributor code comes from the installation parameter CodeDistributeur and is
            // stored as two bytes at 80016.
            codeDistributeur = ParamInstall("CodeDistributeur", 0);

            ImageFutureSPI[adresse] = (byte)((codeDistributeur / 256) & 0xFF);
            ImageFutureSPI[adresse + 1] = (byte)(codeDistributeur & 0xFF);


            adresse = 80048;

            // 12288 bytes give 384 message slots of 32 bytes, ending at 92336.
            InitImage(ref this.ImageFutureSPI, 255, 12288, adresse);

            DataSet dsMessage = dtGroupe.GetDataSet("SELECT * FROM MessageC1P2FX Where Centrale = " + _centrale);

            int addr = 0;

            string ligneUn = "";
            string ligneDeux = "";

            try
            {
                for (j = 0; j < dsMessage.Tables[0].Rows.Count; j++)
                {
                    // An empty Ligne1 or Ligne2 leaves that line blank.
                    ligneUn = "";
                    ligneDeux = "";
                    if (dsMessage.Tables[0].Rows[j]["Ligne1"].ToString() != "")
                        ligneUn = dsMessage.Tables[0].Rows[j]["Ligne1"].ToString().ToUpper();

                    if (dsMessage.Tables[0].Rows[j]["Ligne2"].ToString() != "")
                        ligneDeux = dsMessage.Tables[0].Rows[j]["Ligne2"].ToString().ToUpper();

                    // The target address is the slot of the row's message.
                    if (dsMessage.Tables[0].Rows[j]["Message"].ToString().Length != 0)
                    {
                        // The slot is 32 × Message from 80048, with no minus one, so Message 0
                        // uses the first slot. For example, Message 2 gives 80112.
                        addr = adresse + (32 * (int.Parse(dsMessage.Tables[0].Rows[j]["Message"].ToString())));
                    }

                    for (k = 0; k < Encoding.Default.GetBytes(ligneUn).Length; k++)
                    {
                        // Only the first 16 bytes of each line are kept. The first line fills slot
                        // bytes 0 to 15.
                        if (k < 16)
                            this.ImageFutureSPI[addr + k] = Encoding.Default.GetBytes(ligneUn)[k];
                    }
                    // The second line starts at slot byte 16.
                    addr += 16;

                    for (k = 0; k < Encoding.Default.GetBytes(ligneDeux).Length; k++)
                    {
                        if (k < 16)
                            this.ImageFutureSPI[addr + k] = Encoding.Default.GetBytes(ligneDeux)[k];
                    }
                }
            }
            catch (Exception errExcep)
            {
                TraceErreur.TracerErreur(errExcep);
            }


            adresse = 92336;
            // Transit delays take two bytes per reader. The table for the reader type at position
            // 1 starts here, and the one for position 2 starts 512 bytes later.
            InitImage(ref ImageFutureSPI, 255, 256 * 2, adresse);
            int typeLecteurCentrale1 = 0;
            int typeLecteurCentrale2 = 0;

            DataSet dsTypeLecteurCentrale = dtGroupe.GetDataSet("Select * From TypeLecteurCentrale where Centrale = " + _centrale);
            try
            {
                for (k = 0; k < dsTypeLecteurCentrale.Tables[0].Rows.Count; k++)
                {
                    // Only positions 1 and 2 are read. A missing position leaves its type at 0.
                    switch (int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[k]["Position"].ToString()))
                    {
                        case 1:
                            typeLecteurCentrale1 = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[k]["TypeLecteurCentrale"].ToString());
                            break;
                        case 2:
                            typeLecteurCentrale2 = int.Parse(dsTypeLecteurCentrale.Tables[0].Rows[k]["TypeLecteurCentrale"].ToString());
                            break;
                    }
                }
            }

            catch (Exception errExcep)
            {
                TraceErreur.TracerErreur(errExcep);
                //traçage d'erreur
            }

            int Delai = 0;
            int adrLecteur = 0;

            // Only delays whose Lecteur2 equals one of the two central reader types are loaded.
            DataSet dsDelaiTransit = dtGroupe.GetDataSet("Select * From DelaiTransit Where Lecteur2 =" + typeLecteurCentrale1 + " Or Lecteur2 = " + typeLecteurCentrale2 + " order by Lecteur2");
            try
            {
                for (k = 0; k < dsDelaiTransit.Tables[0].Rows.Count; k++)
                {
                    // Delai is multiplied by 60 before storage. For example, 5 becomes 300, stored
                    // as 1 and 44.
                    Delai = (int.Parse(dsDelaiTransit.Tables[0].Rows[k]["Delai"].ToString()) * 60);
                    // The reader address from GetAdresseLecteur is made zero-based, so address 4
                    // lands at 3 × 2 = 6 bytes into its table.
                    adrLecteur = (GetAdresseLecteur(int.Parse(dsDelaiTransit.Tables[0].Rows[k]["Lecteur1"].ToString())) - 1);

                    // When both positions have the same type, every row takes this first branch.
                    if (int.Parse(dsDelaiTransit.Tables[0].Rows[k]["Lecteur2"].ToString()) == typeLecteurCentrale1)
                        adrLecteur = adrLecteur * 2 + adresse;
                    else
                        adrLecteur = adrLecteur * 2 + adresse + 512;

                    ImageFutureSPI[adrLecteur] = (byte)((Delai / 256) & 0xFF);
                    ImageFutureSPI[adrLecteur + 1] = (byte)(Delai & 0xFF);
                }
            }
            catch (Exception errExcep)
            {
                TraceErreur.TracerErreur(errExcep);
                //traçage d'erreur
            }
        }

        ///<summary>
        ///Thread de gestion des plages horaires.
        ///</summary>
        public void ThreadPlageGenius()
        {
            // Image des plages automatismes
            int adresse = 4208; // debut de la plage
            int nbreplage = 0;

            // 32 time-range slots of 408 bytes take 13056 bytes, ending at 17264, where the reader
            // time ranges begin.
            InitImage(ref this.ImageFutureSPI, 255, 32 * 408, adresse);

            DataAccess.DataAccess dtPlage = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet resultDA = dtPlage.GetDataSet("SELECT * FROM PlageAutom ORDER BY PlageAutom");


            try
            {
                for (int i = 0; i < resultDA.Tables[0].Rows.Count; i++)
                {
                    string[] Chaine = new string[] { resultDA.Tables[0].Rows[i]["Lundi"].ToString(), resultDA.Tables[0].Rows[i]["Mardi"].ToString(), resultDA.Tables[0].Rows[i]["Mercredi"].ToString(), resultDA.Tables[0].Rows[i]["Jeudi"].ToString(), resultDA.Tables[0].Rows[i]["Vendredi"].ToString(), resultDA.Tables[0].Rows[i]["Samedi"].ToString(), resultDA.Tables[0].Rows[i]["Dimanche"].ToString(), resultDA.Tables[0].Rows[i]["Feriés"].ToString() };

                    nbreplage = int.Parse(resultDA.Tables[0].Rows[i]["plageAutom"].ToString()) - 1;
                    // For example, PlageAutom 2 gives 4208 + 408 = 4616.
                    adresse = 4208 + nbreplage * 408;

                    // met les valeurs d'initialisation au debut de la plage
                    for (int j = 0; j < 8; j++)
                        ImageFutureSPI[adresse + j] = 0;

                    // After the 8 zeroed header bytes, the day data starts at slot byte 8.
                    adresse = adresse + 8;

                    // ChargementCreneau returns the address after what it wrote, so the eight
                    // strings (Monday to Sunday, then holidays) are packed one after another.
                    for (int j = 0; j < 8; j++)
                        adresse = ChargementCreneau(adresse, Chaine[j]);

                    // met les valeurs d'initialisation restantes
                    for (int j = 0; j < 80; j++)
                        ImageFutureSPI[adresse + j] = 0;
                }
            }

            catch (Exception errExcep)
            {
                TraceErreur.TracerErreur(errExcep);
            }



            // plages horaires pour les lecteurs
            adresse = 17264;	// 0x4370
            // 102 × 256 bytes end at 43376, the start of the holiday area.
            InitImage(ref this.ImageFutureSPI, 255, 256 * 102, adresse);

            CalculPlagesHorairesC1P2FX(adresse, _centrale);


            adresse = 43376;   //0xA970
            // 2304 bytes end at 45680, the start of the group records.
            InitImage(ref this.ImageFutureSPI, 255, 2304, adresse);

            DataSet dsFérié = dtPlage.GetDataSet("SELECT * FROM Férié ORDER BY Date");

            string Periode = "";
            try // empécher le plantage si pb mais aussi lorsqu'il n'y a pas de tableau
            {
                for (int j = 0; j < dsFérié.Tables[0].Rows.Count; j++)
                {
                    // Each period is 12 characters: the start, then the end, each as two-digit
                    // day, month and year.
                    Periode = ((DateTime)dsFérié.Tables[0].Rows[j]["Date"]).ToString("ddMMyy") + ((DateTime)dsFérié.Tables[0].Rows[j]["Au"]).ToString("ddMMyy");
                    // ChargementPeriode returns the next free address, so periods are packed in
                    // Date order with the Renouvelable flag as 1 or 0.
                    adresse = ChargementPeriode(adresse, Periode, ((bool)dsFérié.Tables[0].Rows[j]["Renouvelable"]) ? 1 : 0);
                }
            }
            catch (Exception errExcep)
            {

                TraceErreur.TracerErreur(errExcep);

            }
        }	// Fin de calcul d'image des plages horaires
    }
}
