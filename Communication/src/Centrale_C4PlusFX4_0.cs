/*
 * Drives a C4 Plus FX 4.0 central on the C1P2FX-family base and overrides three steps of it.
 * InitialiserLecteurs only raises bits in the shared flagModif word, which MettreAJourCentrale
 * later writes to the central. TraiterEvènementJB decodes 12-byte journal records from the last
 * reply, reads back the empreinte bytes they point to with command 4, and raises each event
 * through DéclencherOnEvènementJBReceiving. The update writes only the 128-byte blocks where the
 * future images differ from the current ones, then the modification flags, programming date and
 * header, and any failed exchange before MettreALheure ends it with false.
 */
using System;
using System.Data;

namespace Communication
{
    internal class Centrale_C4PlusFX4_0 : Centrale_C1P2FXGénérique
    {
        private const int TAILLE_IMAGE_SPI = 102940;

        public Centrale_C4PlusFX4_0(Réseau réseau, int adresseCentrale, int numéroCentrale)
            : base(réseau, adresseCentrale, numéroCentrale)
        {
            ETX = 0x06;
            typeCentrale = TypeCentrale.C4PlusFX4_0;
            // 16-byte header buffer, the same length the header read at the end of
            // MettreAJourCentrale asks for.
            imageEntête = new byte[16];

            versionMapping = 0x10;
            VersionMinimale = 0x40;
            DataSet connexion = new DataSet();
            connexion.ReadXml(répertoireConfig + "connexion.xml");
            string workDir = connexion.Tables[0].Rows[0]["workingDirectory"].ToString();

            fichierImage = workDir + "\\Centrale_" + numéroCentrale + ".imgedn";
            fichierImageSPI = workDir + "\\Centrale_" + numéroCentrale + "_SPI.imgedn";
        }

        #region INITIALISER
        /// <summary>
        /// Adds bits 0x100, 0x200, 0x400 and 0x800 (together 0xF00) and keeps any bits already set.
        /// Nothing is sent here: the word goes out with the next flag write in MettreAJourCentrale.
        /// </summary>
        protected override void InitialiserLecteurs()
        {
            this.flagModif |= 0x100 | 0x200 | 0x400 | 0x800;
        }
        #endregion

        #region JOURNAL DE BORD

        /// <summary>
        /// Reads NbEvt records of 12 bytes each, starting at offset 8 of the last reply. In a
        /// record, bytes 0 to 4 give the text label, byte 5 the nature, bytes 6 to 9 a 32-bit value
        /// kept as datetolong, and bytes 10 to 11 an event number.
        /// </summary>
        protected override void TraiterEvènementJB(int NbEvt)
        {
            string dataJB = "";
            // Each byte becomes two uppercase hex digits, so every record takes 24 characters and
            // each Substring offset below is twice the byte offset.
            for (int i = 0; i < NbEvt * 12; i++)
            {
                dataJB += ((byte)reponse[8 + i]).ToString("X02");
            }

            int nature;
            long datetolong;
            string dateTime;
            int numEvenement;
            byte[] empreinte;


            // Handles one record per pass. An NbEvt of zero or less leaves the string empty and
            // raises no event.
            while (dataJB != "")
            {
                nature = int.Parse(dataJB.Substring(10, 2), System.Globalization.NumberStyles.HexNumber);
                datetolong = 0;
                dateTime = "";
                numEvenement = 0;
                // Natures without a case, and 0x0C, keep this all-zero 384-byte buffer, a zero
                // datetolong and numEvenement 0.
                empreinte = new byte[12 * 32];

                //Attribution de Num Arg + le tableau d'octet
                //associé à l'argument dans le journal de bord.
                switch (nature)
                {
                    case 0x00:
                    case 0x01:
                        // Bytes 10 and 11 are read big-endian and reduced by one; the increment
                        // further down restores the raw value. For example, 00 05 gives 4 here and
                        // 5 in the event.
                        numEvenement = int.Parse(dataJB.Substring(20, 2) + dataJB.Substring(22, 2), System.Globalization.NumberStyles.HexNumber) - 1;
                        dateTime = dataJB.Substring(12, 2) + dataJB.Substring(14, 2) + dataJB.Substring(16, 2) + dataJB.Substring(18, 2);
                        // Bytes 6 to 9 are read as one big-endian value; for example, 00 00 01 2C
                        // gives 300.
                        datetolong = long.Parse(dateTime, System.Globalization.NumberStyles.HexNumber);

                        // Nature 0x01 reads 384 bytes from this address. Nature 0x00 switches to
                        // the next address and to a 400-byte buffer.
                        int adrEvenement = (0x1E9540);

                        if (nature == 0x00)
                        {
                            empreinte = new byte[400];
                            adrEvenement = (0x1E9850);
                        }

                        // The same 384 bytes are read either way: 3×128 over serial, network or
                        // modem, and 24×16 over USB. Type 0 then adds 16 more, giving 400. A part
                        // whose read fails is left at zero, not taken from an earlier reply.
                        if (this.réseau.TypeRéseau != TypeRéseau.USB)
                        {
                            for (int l = 0; l < 3; l++)
                            {
                                if (Communiquer(4, (adrEvenement + l * 128), "", 128, 3))
                                    Array.Copy(this.reponse.ToArray(), 8, empreinte, l * 128, 128);
                            }
                            if (nature == 0x00)
                            {
                                if (Communiquer(4, (adrEvenement + (12 * 32)), "", 16, 3))
                                    Array.Copy(this.reponse.ToArray(), 8, empreinte, 128 * 3, 16);
                            }
                        }
                        else
                        {
                            for (int l = 0; l < 24; l++)
                            {
                                if (Communiquer(4, (adrEvenement + l * 16), "", 16, 3))
                                    Array.Copy(this.reponse.ToArray(), 8, empreinte, l * 16, 16);
                            }
                            if (nature == 0x00)
                            {
                                if (Communiquer(4, (adrEvenement + (12 * 32)), "", 16, 3))
                                    Array.Copy(this.reponse.ToArray(), 8, empreinte, 16 * 24, 16);
                            }
                        }
                        break;

                    // Nature 0x08 reads 384 bytes from a slot chosen by the event number, with 384
                    // bytes per slot.
                    case 0x08:
                        numEvenement = int.Parse(dataJB.Substring(20, 2) + dataJB.Substring(22, 2), System.Globalization.NumberStyles.HexNumber) - 1;
                        dateTime = dataJB.Substring(12, 2) + dataJB.Substring(14, 2) + dataJB.Substring(16, 2) + dataJB.Substring(18, 2);
                        datetolong = long.Parse(dateTime, System.Globalization.NumberStyles.HexNumber);

                        if (this.réseau.TypeRéseau != TypeRéseau.USB)
                        {
                            for (int l = 0; l < 3; l++)
                            {
                                // Slot address is 1000576 + 384 × numEvenement + the block offset.
                                // For example, a raw number 3 gives numEvenement 2, so the slot
                                // starts at 1000576 + 768 = 1001344.
                                if (Communiquer(4, (1000576 + l * 128 + 12 * numEvenement * 32), "", 128, 3))
                                    Array.Copy(this.reponse.ToArray(), 8, empreinte, l * 128, 128);
                            }
                        }
                        else
                        {
                            for (int l = 0; l < 24; l++)
                            {
                                if (Communiquer(4, (1000576 + l * 16 + 12 * numEvenement * 32), "", 16, 3))
                                    Array.Copy(this.reponse.ToArray(), 8, empreinte, l * 16, 16);
                            }
                        }
                        break;

                    // The reinitialisation runs inside this loop, and an event with zero data is
                    // still raised for this record afterwards.
                    case 0x0C:
                        string message = "INITIALISATION pour cause d'évènements 12 dans le journal de bord.";
                        TracageErreurs.TraceErreur.TracerErreur(message);
                        Initialiser();
                        break;
                }

                // Undoes the minus one above; natures without a number report 1.
                numEvenement++;

                // The label is "#20" + byte 4 + "-" + byte 3 + "-" + byte 2 + " " + byte 0 + ":" +
                // byte 1 + "#", each byte as two hex digits, so the date bytes come out in reverse
                // order.
                InfoEvènementsJB infoEvent = new InfoEvènementsJB("#20" + dataJB.Substring(8, 2) + "-" + dataJB.Substring(6, 2) + "-" + dataJB.Substring(4, 2) + " "
                    + dataJB.Substring(0, 2) + ":" + dataJB.Substring(2, 2) + "#", datetolong, numEvenement, nature, empreinte);

                DéclencherOnEvènementJBReceiving(infoEvent);

                // Drops the record just handled. On exactly 24 characters, Substring(24) returns
                // an empty string, which ends the loop.
                dataJB = dataJB.Substring(24);
            }
        }
        #endregion

        #region MISE A JOUR DE LA CENTRALE

        /// <summary>
        /// Sets status MAJ, then returns false as soon as a block write, the flag write, the date
        /// update or the header read fails, skipping every later step.
        /// </summary>
        protected override bool MettreAJourCentrale()
        {
            this.statutCentrale = StatutCentrale.MAJ;
            DéclencherOnStatutChange();

            // Each bit is set when an SPI block in its address range changes. They are ORed into
            // flagModif, which may already hold the 0xF00 bits from InitialiserLecteurs.
            byte flagTerminal = 0x04;
            byte flagQuintet = 0x10;
            byte flagOctet = 0x20;
            byte flagBarrette = 0x40;
            byte flagImageSPI = 0x80;

            // Both images are compared and written in blocks of 128 bytes.
            int currentDataSize = 0x80;

            byte[] blocImageActuelle = new byte[currentDataSize];
            byte[] blocImageFutur = new byte[currentDataSize];

            int startAddress = 0;
            #region IMAGE : FLAG TERMINAL

            #region BOUCLE : COMPARAISON ET MISE A JOUR MEMOIRE

            // The main image is compared from offset 0x30, so its first 48 bytes are never written
            // here.
            startAddress = (0x30);
            while (startAddress < imageFuture.Length)
            {
                // imageActuelle must be at least as long as imageFuture for these copies. For
                // example, a 300-byte future image gives a full block at 48, then 124 bytes at 176
                // through the else branch. A remainder of exactly 128 also takes the else branch.
                if ((imageFuture.Length - startAddress) > currentDataSize)
                {
                    Array.Copy(this.imageActuelle, startAddress, blocImageActuelle, 0, currentDataSize);
                    Array.Copy(this.imageFuture, startAddress, blocImageFutur, 0, currentDataSize);
                }
                else
                {
                    // The final block is shorter when the image length is not a multiple of 128,
                    // and is sent with its own length.
                    blocImageFutur = new byte[imageFuture.Length - startAddress];
                    blocImageActuelle = new byte[imageActuelle.Length - startAddress];
                    Array.Copy(this.imageFuture, startAddress, blocImageFutur, 0, imageFuture.Length - startAddress);
                    Array.Copy(this.imageActuelle, startAddress, blocImageActuelle, 0, imageActuelle.Length - startAddress);
                }

                // Unchanged blocks are skipped, so only blocks that differ cost an exchange.
                if (sontTramesDifférentes(blocImageActuelle, blocImageFutur))
                {
                    string trame = "";
                    for (int i = 0; i < blocImageFutur.Length; i++)
                        trame += blocImageFutur[i].ToString("X02");

                    // Command 1 writes the block as hex text at its image offset. The length fits
                    // in a byte because a block never exceeds 128.
                    if (!this.Communiquer(1, 0 + startAddress, trame, (byte)(blocImageFutur.Length), 3))
                        return false;
                }
                startAddress += currentDataSize;
            }
            #endregion
            #endregion

            #region IMAGE : FLAG MAJ SPI

            // New 128-byte buffers, because the main loop may have left shorter ones after its
            // final block.
            blocImageActuelle = new byte[currentDataSize];
            blocImageFutur = new byte[currentDataSize];

            startAddress = 0;

            #region BOUCLE : COMPARAISON ET MISE A JOUR MEMOIRE

            // The SPI image starts at offset 0 and follows the same block and remainder rule as
            // the main image.
            while (startAddress < imageFutureSPI.Length)
            {
                if ((imageFutureSPI.Length - startAddress) > currentDataSize)
                {
                    Array.Copy(imageActuelleSPI, startAddress, blocImageActuelle, 0, currentDataSize);
                    Array.Copy(imageFutureSPI, startAddress, blocImageFutur, 0, currentDataSize);
                }

                else
                {
                    blocImageFutur = new byte[imageFutureSPI.Length - startAddress];
                    blocImageActuelle = new byte[imageActuelleSPI.Length - startAddress];
                    Array.Copy(imageFutureSPI, startAddress, blocImageFutur, 0, imageFutureSPI.Length - startAddress);
                    Array.Copy(imageActuelleSPI, startAddress, blocImageActuelle, 0, imageActuelleSPI.Length - startAddress);
                }

                if (sontTramesDifférentes(blocImageActuelle, blocImageFutur))
                {
                    string trame = "";
                    for (int i = 0; i < blocImageFutur.Length; i++)
                        trame += (blocImageFutur[i]).ToString("X02");

                    // SPI blocks go out with command 5.
                    if (!this.Communiquer(5, 0 + startAddress, trame, (byte)blocImageFutur.Length, 3))
                        return false;

                    // Maps a changed block's offset to one flag: 0x000–0x07F terminal, 0x080–0x0FF
                    // quintet, 0x100–0x17F octet, 0x180–0x1FF barrette, 0x200–0x27F image SPI, and
                    // 0x151A0 upward terminal again. Blocks from 0x280 up to 0x151A0 set no flag.
                    if (startAddress < (0x80))
                        this.flagModif |= flagTerminal;
                    else if (startAddress >= (0x80) && startAddress < (0x100))
                        this.flagModif |= flagQuintet;
                    else if (startAddress >= (0x100) && startAddress < (0x180))
                        this.flagModif |= flagOctet;
                    else if (startAddress >= (0x180) && startAddress < (0x200))
                        this.flagModif |= flagBarrette;
                    else if (startAddress >= (0x200) && startAddress < (0x280))
                        this.flagModif |= flagImageSPI;
                    else if (startAddress >= (0x151A0))
                        flagModif |= flagTerminal;
                }
                startAddress += currentDataSize;
            }
            #endregion

            #endregion

            #region FLAG MAJ

            string FlagModif = "";
            // Written as four lowercase hex digits, high byte first. For example, 0x0F04 (the
            // InitialiserLecteurs bits plus terminal) gives "0f04".
            FlagModif += (flagModif / 256).ToString("x02");
            FlagModif += (flagModif % 256).ToString("x02");
            if (flagModif != 0)
            {
                // Command 128 at address 0 sends the two flag bytes. A failure here, unlike a
                // failed block write, also marks the central Déconnectée.
                if (!(this.Communiquer(128, 0, FlagModif, 2, 3)))
                {
                    this.statutCentrale = StatutCentrale.Déconnectée;
                    DéclencherOnStatutChange();
                    return false;
                }
                // Cleared only after a successful send, so the bits are kept after any earlier
                // failure.
                flagModif = 0;
            }
            #endregion

            if (!MettreAJourDateProg())
                return false;

            // Command 0 reads 16 bytes at address 0, and only then is MajEntêteCentrale called.
            if (this.Communiquer(0, 0, "", 16, 3))
            {
                MajEntêteCentrale();
            }
            else
                return false;

            // The clock step comes last and does not affect the return value.
            MettreALheure();

            this.statutCentrale = StatutCentrale.MAJ;
            DéclencherOnStatutChange();

            return true;

        }

        #endregion
    }
}
