using System;

namespace Communication
{
    /// <summary>
    /// C4Plus IO panel. It uses a different flag layout for image updates.
    /// </summary>
    class Centrale_C4PlusIO:Centrale_C4PlusGénérique
    {
        /// <summary>
        /// Driver for the C4Plus IO panel. It keeps the base block-by-block image update but sets
        /// the modification flags in its own way.
        /// </summary>
        public Centrale_C4PlusIO(Réseau réseau, int adresseCentrale, int numéroCentrale)
            : base(réseau, adresseCentrale, numéroCentrale)
        {
            typeCentrale = TypeCentrale.C4PlusIO;

            ETX = 0x03;

            // The header image holds 16 bytes. That matches the 0x10-byte read that refreshes it
            // at the end of MettreAJourCentrale.
            imageEntête = new byte[16];

            //Le 17 est la version mapping de la C4plus BIO
            versionMapping = 0x03;	//Version minimale des tables correspondant à la C4Plus IO
            VersionMinimale = 17;

            // The image files go in the working directory named in the first row of connexion.xml
            // under répertoireConfig. A missing file or column throws out of the constructor.
            System.Data.DataSet dsConfig = new System.Data.DataSet();
            dsConfig.ReadXml(répertoireConfig + "connexion.xml");
           
            String rep = dsConfig.Tables[0].Rows[0]["workingDirectory"].ToString();

            // For panel number 5 the files are rep\Centrale_5.imgedn and
            // rep\Centrale_5_Resid.imgedn.
            fichierImage = rep + @"\Centrale_" + numéroCentrale + ".imgedn";
            fichierImageRésiduelle = rep + @"\Centrale_" + numéroCentrale + "_Resid.imgedn";
        }

        /// <summary>
        /// Same block-diff update as the base, but a change at offset 64 or 80 sets one flag for
        /// the whole block, and 0x04 covers offset 48 and offsets 96 to 1503.
        /// </summary>
        protected override bool MettreAJourCentrale()
        {
            // The status is set to MAJ before any write and again at the end. Of the failures
            // below, only a failed flag write sets Déconnectée.
            statutCentrale = StatutCentrale.MAJ;
            this.DéclencherOnStatutChange();

            byte flagSICETelco = 0x10;        //Etat ETTA SICE :MISE à JOUR OBLIGATOIRE DE l'IMAGE EN CENTRALE
            byte flagSiteTelco = 0x20;
            byte flagETTA = 0x04;
            // The images are compared in blocks of 16 bytes. Only blocks that differ are sent to
            // the panel.
            int tailleTrame = 16;
            byte[] trameActuelle = new byte[tailleTrame];
            byte[] trameFuture = new byte[tailleTrame];
            // adresseImage stays 0, so each block is written at its own image offset: the block at
            // 96 goes to address 96.
            int adresseImage = 0x0000;
            int memAdresseImage = 48;  //On commence à 48 pour éviter l'entête (16 premiers Byte pas consultable de toutes manière),les infos de la zone SICE (16 Bytes),Le code de réinitialisation de la centrale (4 Bytes), les infos liaison Téléphonique (16 Bytes)
            while (memAdresseImage < imageFuture.Length)
            {
                // With exactly 16 bytes left, the else branch runs and rebuilds 16-byte arrays,
                // which gives the same comparison.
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
                    // Each byte becomes two upper-case hex digits, so a 16-byte block is sent as
                    // 32 characters.
                    string stTrameFuture = "";
                    for (int i = 0; i < trameFuture.Length; i++)
                        stTrameFuture += trameFuture[i].ToString("X02");

                    // ETX (0x03) is passed where the base passes 3, so the value is the same.
                    if (!Communiquer(0x01, adresseImage + memAdresseImage, stTrameFuture, (byte)tailleTrame, ETX)) //Ecriture des trames en mémoire EEPROM
                        return false;


                    // The block at 64 sets 0x10 and the block at 80 sets 0x20. The block at 48 and
                    // the blocks from 96 up to 1503 set 0x04. Blocks from 1504 on are written but
                    // set no flag.
                    if (memAdresseImage == 64)
                        flagModif |= flagSICETelco;
                    else if (memAdresseImage == 80)
                        flagModif |= flagSiteTelco;
                    else if ((memAdresseImage < 64) || (memAdresseImage >= 96 && memAdresseImage < 1504))
                        flagModif |= flagETTA;


                }
                memAdresseImage += tailleTrame;

            }
            // flagModif collects the bits of every changed block and is written once, as two
            // lower-case hex digits at address 0x0020. It is cleared only after a successful
            // write, so a failure keeps the bits.
            if (flagModif != 0)
            {
                if (!Communiquer(0x01, 0x0020, flagModif.ToString("x02"), 0x01, ETX))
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

            // 0x10 bytes are read back from address 0, and only then is the stored header
            // refreshed.
            if (Communiquer(0x00, 0x0000, "", 0x10, ETX))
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
    }
}
