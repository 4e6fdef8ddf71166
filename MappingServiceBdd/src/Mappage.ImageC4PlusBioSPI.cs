/*
 * Builds in-memory byte images of controller data from database rows. SetImageCentraleC4PlusBioSPI
 * reads the controller's memory mode and, unless it is the I2c mode, sizes and fills
 * ImageFutureSPI. The image holds a table of 2-byte badge addresses at its start and one 34-byte
 * record per badge from offset 0x4e20. CherchePlageGroupe supplies the time-range number for
 * badges that defer to their group. ChargementCreneauC4Plus works on its own: it turns a day
 * string of hex steps into hour/minute transition times written into the separate ImageFuture
 * buffer.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.Win32;
using DataAccess;

namespace MappingServiceBdd
{
    public partial class Mappage
    {
        #region Créneaux
        /// <summary>
        /// Each hex character of str is one step value. A rise or fall between consecutive steps
        /// writes the step's hour and minute, each passed through BinVersBCD. Only falls count
        /// toward NombreRetournement; unused slots are padded with 4 zero bytes. Example:
        /// "0001111000…" gives a rise at step 3 and a fall at step 7, so 4 bytes and one closing.
        /// The return value is always Adresse + 16, however many bytes were written.
        /// </summary>
        private int ChargementCreneauC4Plus(int Adresse, string str, int NombreRetournement)
        {
            int ValeurPrecedente = 0;
            int ValeurCourante = 0;
            int AdresseEcriture = Adresse;

            // str may hold at most 288 characters, or the parse loop runs past the array; a
            // shorter str leaves the remaining steps at 0.
            int[] tableau = new int[288];
            int Retournement = 0;

            for(int i= 0; i < str.Length;i++ )
            {
                tableau[i] = int.Parse(str.Substring(i, 1), System.Globalization.NumberStyles.HexNumber);
            }

            // le calcul nécessite de connaître tous les plages sur 1 j
            for (int Index = 0; Index < 287; Index++)
            {
                // Only steps 0 to 286 are compared. ValeurPrecedente starts at 0, so a non-zero
                // first step counts as a rise at step 0.
                ValeurCourante = tableau[Index];
                if(ValeurPrecedente < ValeurCourante)
                {
                    this.ImageFuture[AdresseEcriture++] = this.BinVersBCD((byte) this.ConvPasVersHeure(Index).Hour);
                    this.ImageFuture[AdresseEcriture++] = this.BinVersBCD((byte) this.ConvPasVersHeure(Index).Minute);
                }
                else if (ValeurPrecedente > ValeurCourante)
                {
                    this.ImageFuture[AdresseEcriture++] = this.BinVersBCD((byte) this.ConvPasVersHeure(Index).Hour);
                    this.ImageFuture[AdresseEcriture++] = this.BinVersBCD((byte) this.ConvPasVersHeure(Index).Minute);
                    Retournement++;
                }
                ValeurPrecedente = ValeurCourante;
                // Stops after the requested number of closings, so later ranges in the day are
                // dropped.
                if (Retournement >= NombreRetournement)
                {
                    break;
                }
            }
            //Pour l'heure 23H59
            if (ValeurPrecedente == 1)
            {
                // A range still open after the last compared step is closed at 23:59 (0x17 = 23,
                // 0x3b = 59). This only happens when that step's value is exactly 1.
                this.ImageFuture[AdresseEcriture++] = this.BinVersBCD(0x17);
                this.ImageFuture[AdresseEcriture++] = this.BinVersBCD(0x3b);
                Retournement++;
            }
            // complète avec 0 pour finir le créneau
            while (Retournement < NombreRetournement)
            {
                // Each missing closing pads one 4-byte slot (start and end time) with zeros.
                ImageFuture[AdresseEcriture++] = 0;
                ImageFuture[AdresseEcriture++] = 0;
                ImageFuture[AdresseEcriture++] = 0;
                ImageFuture[AdresseEcriture++] = 0;
                Retournement++;
            }

            Adresse = Adresse + 16;
            return Adresse;
        }

        /// <summary>
        /// Skips the I2c memory mode entirely. For the other modes, allocates ImageFutureSPI from
        /// the highest badge address and fills one record per badge whose CodeEmpreinte is
        /// positive. The record sits at 0x4e20 + (Adresse - 1) * 34, so Adresse must be at least 1.
        /// </summary>
        private void SetImageCentraleC4PlusBioSPI(int Centrale)
        {
            long TailleImageFuture = 0;
            int Offset_Image = 20000;
            bool RecopieEmp;
            int Statut = 0;
            int TypeEnroll = 0;
            int Passages = 0;
            int Retournement = 0;
            int CompteBadges = 0;

            string CommandeSQL = "SELECT ModeGestionMémoire FROM centrale WHERE centrale=" + Centrale;

            DataAccess.DataAccess objData = DataAccess.DataProvider.GetDataAccess(this.connectionString , this.providerName);
            int ModeMemoire = int.Parse(objData.ExecuteScalar(CommandeSQL).ToString());

            // Returns before ImageFutureSPI is allocated, so in this mode the field keeps whatever
            // it held before.
            if (ModeMemoire == (int)TypeGestionMemoire.tgmI2c)
            {
                return;
            }

            DataSet dsCentrale = objData.GetDataSet("Select Max(Adresse) as max From Badge");
            // Image size is 34 bytes per record up to the highest badge address, plus a fixed area
            // whose size depends on the memory mode (292000 bytes for mode 2 and above, 156000
            // otherwise). Example: max address 100 in mode 1 gives 100*34 + 156000 = 159400 bytes.
            // An empty badge table has no maximum and counts as 0.
            TailleImageFuture = ((dsCentrale.Tables[0].Rows[0]["max"] == DBNull.Value) ? 0 : int.Parse(dsCentrale.Tables[0].Rows[0]["max"].ToString()) * 34) + ((ModeMemoire >= (int)TypeGestionMemoire.tgmSPIGD) ? 292000 : 156000);
            ImageFutureSPI = new byte[TailleImageFuture];

            //Vide ImageFutureSPI
            this.InitImage(ref ImageFutureSPI, 0, 0x4e20, 0);

            //Ajoute les badges
            DataSet dsPersonnes = objData.GetDataSet("SELECT * FROM Badge Where CodeEmpreinte > 0 ");
            for (int i = 0; i < dsPersonnes.Tables[0].Rows.Count; i++)
            {
                //Ecrit Statuts et Groupe
                Offset_Image = 0x4e20 + (((int.Parse(dsPersonnes.Tables[0].Rows[i]["Adresse"].ToString()) - 1)) * 34);
                RecopieEmp = int.Parse(dsPersonnes.Tables[0].Rows[i]["CodeEmpreinte"].ToString()) > 0;

                if (RecopieEmp)
                {

                    // Status 0 stores the group reduced modulo 101 (0 to 100); statuses 1 and 2
                    // map to 102 and 103. Example: group 205 gives 205 % 101 = 3.
                    switch (int.Parse(dsPersonnes.Tables[0].Rows[i]["Statut"].ToString()))
                    {
                        case 0:
                            Statut = int.Parse(dsPersonnes.Tables[0].Rows[i]["groupe"].ToString()) % 101;
                            break;
                        case 1:
                            Statut = 102;
                            break;
                        case 2:
                            Statut = 103;
                            break;
                    }
                    DateTime datetest;
                    //si début validité ><
                    if (DateTime.TryParse(dsPersonnes.Tables[0].Rows[i]["DébutValidité"].ToString(), out datetest))
                    {
                        // A start date that is still in the future, an end date already reached,
                        // or a deleted flag each override the status with 104. A date that fails
                        // to parse is ignored.
                        DateTime d = DateTime.Now;
                        if (d.CompareTo(datetest) <= 0)
                        {
                            Statut = 104;
                        }
                    }
                    //si fin validité ><
                    if (DateTime.TryParse(dsPersonnes.Tables[0].Rows[i]["FinValidité"].ToString(), out datetest))
                    {
                        if (DateTime.Now.CompareTo(datetest) >= 0)
                        {
                            Statut = 104;
                        }
                    }

                    if (bool.Parse(dsPersonnes.Tables[0].Rows[i]["supprimé"].ToString()) == true)
                    {
                        Statut = 104;
                    }
                    // Bit 7 carries the alarm flag on top of the status. Example: status 3 with
                    // alarm becomes 0x83.
                    Statut += (bool.Parse(dsPersonnes.Tables[0].Rows[i]["ActivationAlarme"].ToString())) ? 0x80 : 0;
                    this.ImageFutureSPI[Offset_Image] = (byte)Statut;
                    //Statut pour promotion
                    int.Parse(dsPersonnes.Tables[0].Rows[i]["StatutAPB"].ToString());
                    //Lecteurs
                    if (int.Parse(dsPersonnes.Tables[0].Rows[i]["PlageAccès"].ToString()) == 0x0ff)
                    {
                        // A PlageAccès of 0xFF means the range comes from the badge's group for
                        // this controller. In both branches the range is shifted left by two bits
                        // so bit 1 can hold the fingerprint-alarm flag.
                        TypeEnroll = CherchePlageGroupe(int.Parse(dsPersonnes.Tables[0].Rows[i]["Groupe"].ToString()), Centrale) * 4;//*4 pour "décaller" sur lectrice 
                        TypeEnroll = TypeEnroll + ((bool.Parse(dsPersonnes.Tables[0].Rows[i]["EmpreinteAlarme"].ToString())) ? 2 : 0);
                    }
                    else
                    {
                        TypeEnroll = int.Parse(dsPersonnes.Tables[0].Rows[i]["PlageAccès"].ToString()) * 4;//*4 pour "décaller" sur lectrice 
                        TypeEnroll = TypeEnroll + ((bool.Parse(dsPersonnes.Tables[0].Rows[i]["EmpreinteAlarme"].ToString())) ? 2 : 0);
                    }
                    // Bit 0 marks TypeSérie 2. Example: range 3, alarm set, TypeSérie 2 gives 12 +
                    // 2 + 1 = 15.
                    TypeEnroll = TypeEnroll + ((int.Parse(dsPersonnes.Tables[0].Rows[i]["TypeSérie"].ToString()) == 2) ? 1 : 0);
                    this.ImageFutureSPI[Offset_Image + 1] = (byte)TypeEnroll;

                    //nombre de passage restant
                    if (int.Parse(dsPersonnes.Tables[0].Rows[i]["TypeSérie"].ToString()) == 2)
                    {
                        // Remaining passages are stored big-endian in 16 bits, so only the low 16
                        // bits of the count survive.
                        Passages = int.Parse(dsPersonnes.Tables[0].Rows[i]["PassagesRestant"].ToString());
                        this.ImageFutureSPI[Offset_Image + 2] = (byte)((Passages / 0x100) & 0xff);
                        this.ImageFutureSPI[Offset_Image + 3] = (byte)((Passages) & 0xff);
                    }
                    else
                    {
                        this.ImageFutureSPI[Offset_Image + 2] = 0x00;
                        this.ImageFutureSPI[Offset_Image + 3] = 0x00;
                    }
                    //code personne
                    long Badge = long.Parse(dsPersonnes.Tables[0].Rows[i]["Badge"].ToString());
                    // The badge number is stored big-endian in 3 bytes. Higher digits are lost,
                    // e.g. 0x1234567 is stored as 23 45 67.
                    this.ImageFutureSPI[Offset_Image + 4] = (byte)((Badge / 0x10000) & 0xff);
                    this.ImageFutureSPI[Offset_Image + 5] = (byte)((Badge / 0x100) & 0xff);
                    this.ImageFutureSPI[Offset_Image + 6] = (byte)((Badge) & 0xff);

                    int Valeur = 0;
                    string empreinte = "";
                    string empreinte2 = "";

                    //Le doigt 1 est le premiser emplacement de code ou non SEUL doit être pris en compte
                    if (Retournement > 16 && int.Parse(dsPersonnes.Tables[0].Rows[i]["DoigtEmpreinte1"].ToString()) == 0)
                    {
                        this.ImageFutureSPI[Offset_Image + 7] = 0x00;
                    }
                    else if (Retournement <= 16 && int.Parse(dsPersonnes.Tables[0].Rows[i]["DoigtEmpreinte1"].ToString()) == 0)
                    {
                        this.ImageFutureSPI[Offset_Image + 7] = 0x00;
                    }
                    else
                    {
                        // Finger 1 goes in the low nibble and finger 2 in the high nibble, e.g. 3
                        // and 5 give 0x53. A finger 1 of 0 gives 0 whichever way Retournement
                        // compares to 16.
                        this.ImageFutureSPI[Offset_Image + 7] = (byte)(int.Parse(dsPersonnes.Tables[0].Rows[i]["DoigtEmpreinte1"].ToString())
                            + (int.Parse(dsPersonnes.Tables[0].Rows[i]["DoigtEmpreinte2"].ToString()) * 16));
                    }

                    //Donne la taille donnée biométriquie
                    if (Retournement > 16)
                    {
                        if (int.Parse(dsPersonnes.Tables[0].Rows[i]["CodeSeul"].ToString()) > 0)
                        {
                            // With a positive CodeSeul, the length field carries CodeSeul * 0x8000
                            // instead of the template length. A CodeSeul of 1 sets bit 15.
                            Valeur = int.Parse(dsPersonnes.Tables[0].Rows[i]["CodeSeul"].ToString()) * 0x8000;
                            this.ImageFutureSPI[Offset_Image + 8] = (byte)((Valeur / 0x100) & 0xff);
                            this.ImageFutureSPI[Offset_Image + 9] = (byte)(Valeur & 0xff);
                        }
                        else
                        {
                            Valeur = int.Parse(dsPersonnes.Tables[0].Rows[i]["CodeSeul"].ToString()) * 0x8000;
                            empreinte = dsPersonnes.Tables[0].Rows[i]["Empreinte1"].ToString();
                            this.ImageFutureSPI[Offset_Image + 8] = (byte)(((empreinte.Length + Valeur) / 0x100) & 0xff);
                            this.ImageFutureSPI[Offset_Image + 9] = (byte)((empreinte.Length + Valeur) & 0xff);
                        }

                        // Template addresses are stored as 24-bit big-endian values, moved up by
                        // 0x3520 in the SPIGD mode. Example: AdresseEmp1 16 gives 0x3530, stored
                        // as 00 35 30.
                        Valeur = ((ModeMemoire == (int)TypeGestionMemoire.tgmSPIGD) ? 0x3520 : 0) + int.Parse(dsPersonnes.Tables[0].Rows[i]["AdresseEmp1"].ToString());
                        this.ImageFutureSPI[Offset_Image + 10] = (byte)((Valeur / 0x10000) & 0xff);
                        this.ImageFutureSPI[Offset_Image + 11] = (byte)((Valeur / 0x100) & 0xff);
                        this.ImageFutureSPI[Offset_Image + 12] = (byte)(Valeur & 0xff);
                    }
                    else
                    {
                        Valeur = ((ModeMemoire == (int)TypeGestionMemoire.tgmSPIGD) ? 0x3520 : 0) + int.Parse(dsPersonnes.Tables[0].Rows[i]["AdresseEmp1"].ToString());
                        empreinte = dsPersonnes.Tables[0].Rows[i]["Empreinte1"].ToString();
                        this.ImageFutureSPI[Offset_Image + 8] = (byte)((empreinte.Length / 0x100) & 0xff);
                        this.ImageFutureSPI[Offset_Image + 9] = (byte)(empreinte.Length & 0xff);
                        this.ImageFutureSPI[Offset_Image + 10] = (byte)((Valeur / 0x10000) & 0xff);
                        this.ImageFutureSPI[Offset_Image + 11] = (byte)((Valeur / 0x100) & 0xff);
                        this.ImageFutureSPI[Offset_Image + 12] = (byte)(Valeur & 0xff);
                    }

                    Valeur = ((ModeMemoire == (int)TypeGestionMemoire.tgmSPIGD) ? 0x3520 : 0) + int.Parse(dsPersonnes.Tables[0].Rows[i]["AdresseEmp2"].ToString());
                    empreinte2 = dsPersonnes.Tables[0].Rows[i]["Empreinte2"].ToString();
                    // Bytes 13 and 14 hold the character count of the second template, and bytes
                    // 15 to 17 hold its address, encoded like the first.
                    this.ImageFutureSPI[Offset_Image + 13] = (byte)((empreinte2.Length / 0x100) & 0xff);
                    this.ImageFutureSPI[Offset_Image + 14] = (byte)(empreinte2.Length & 0xff);
                    this.ImageFutureSPI[Offset_Image + 15] = (byte)((Valeur / 0x10000) & 0xff);
                    this.ImageFutureSPI[Offset_Image + 16] = (byte)((Valeur / 0x100) & 0xff);
                    this.ImageFutureSPI[Offset_Image + 17] = (byte)(Valeur & 0xff);

                    //Ajoute les Noms
                    string sNomEmployé = dsPersonnes.Tables[0].Rows[i]["Nom"].ToString().ToUpper();
                    // At most 16 name bytes follow the 18 header bytes of the record; a shorter
                    // name leaves the rest of its 16 bytes at 0.
                    for (int j = 0; j < 0x10 && j < Encoding.Default.GetBytes(sNomEmployé).Length; j++)
                    {
                        // The name is upper-cased and encoded with the system default code page.
                        // Bytes 18 to 33 complete the 34-byte record.
                        this.ImageFutureSPI[Offset_Image + 18 + j] = Encoding.Default.GetBytes(sNomEmployé)[j];
                    }
                    Offset_Image += 16;

                    CompteBadges++;

                    //donne les adresses dans la table
                    int Adresse = int.Parse(dsPersonnes.Tables[0].Rows[i]["Adresse"].ToString());
                    // The index table at the image start maps each CodeEmpreinte to its badge
                    // address in 2 big-endian bytes. Example: CodeEmpreinte 5 and Adresse 300
                    // write 0x01, 0x2C at offsets 8 and 9. CodeEmpreinte values up to 10000 stay
                    // below the record area at 0x4e20.
                    int Offset = (int.Parse(dsPersonnes.Tables[0].Rows[i]["CodeEmpreinte"].ToString()) - 1) * 2;

                    this.ImageFutureSPI[Offset + 0] = (byte)((Adresse / 0x100) & 0xff);
                    this.ImageFutureSPI[Offset + 1] = (byte)(Adresse & 0xff);

                }
            }
        }

        /// <summary>
        /// Finds the time-range number a group has on a reader of the given controller.
        /// </summary>
        private int CherchePlageGroupe(int Groupe, int Centrale)
        {
            int Lecteur = 0;
            // Group 0 has no range and returns 0 without any query.
            if (Groupe == 0) { return 0; }

            DataAccess.DataAccess objData = DataAccess.DataProvider.GetDataAccess(this.connectionString, this.providerName);

            DataSet dsLecteur = objData.GetDataSet("Select Lecteur From Lecteur Where Centrale = " + Centrale);
            if (dsLecteur.Tables[0].Rows.Count > 0)
            {
                // Only the first reader returned is used, and the query has no ORDER BY, so with
                // several readers the choice is not fixed. A controller without readers looks up
                // reader 0.
                Lecteur = int.Parse(dsLecteur.Tables[0].Rows[0]["Lecteur"].ToString());
            }
            
            DataSet dsPlage = objData.GetDataSet("Select * From GroupePlageLecteur Where Groupe = " + Groupe + " And Lecteur =" + Lecteur);
            if (dsPlage.Tables[0].Rows.Count > 0)
            {

                // Returns the first matching PlageHoraire; no matching row gives 0.
                return int.Parse(dsPlage.Tables[0].Rows[0]["PlageHoraire"].ToString());

            }
            return 0;
        }
        #endregion
    }
}
