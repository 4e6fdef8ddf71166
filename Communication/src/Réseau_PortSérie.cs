/*
 * Implements the network over one serial port, opened when a send needs it, with a one-second read
 * timeout. Frame exchange writes the bytes, waits, then reads replies through SerialReceive, whose
 * framing depends on the central's type. The C4 Plus family uses a fixed 23-byte frame starting at
 * a byte equal to AdresseCentrale × 4 + 2. The C1P2FX family and Genius read escaped bytes up to a
 * byte 6. Replies equal to the frame just sent are skipped, and malformed ones flush the input.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.IO.Ports;

namespace Communication
{
    /// <summary>
    /// Sous-classe implémentant le réseau abstrait en série.
    /// </summary>
    public class Réseau_PortSérie : Réseau
    {
		#region DECLARATIONS

        /// <summary>
        /// Shared by every send; its PortName is set on each open.
        /// </summary>
        protected SerialPort serialPort = new SerialPort();

		#endregion


		#region PUBLIC

		#region CONSTRUCTEUR

        public Réseau_PortSérie(string nomRéseau, int indexRéseau, string argumentRéseau, TypeRéseau typeRéseau)
            : base(nomRéseau, indexRéseau, argumentRéseau, typeRéseau)
        {

        }
		#endregion

        /// <summary>
        /// Blocks until a line arrives or ReadTimeout passes. A timeout or other error is traced
        /// and gives an empty string.
        /// </summary>
        public override string Tampon(bool nettoyage)
        {
            string chaineTampon = "";

            try
            {
                chaineTampon += serialPort.ReadLine();
                // A line that was received is answered with an empty line, that is, only the
                // port's NewLine.
                if (chaineTampon.Length > 0) serialPort.WriteLine("");
                return chaineTampon;
            }
            catch (Exception e)
            {
                TracageErreurs.TraceErreur.TracerErreur(e);
                return "";
            }
        }

        /// <summary>
        /// Maps to the port's read timeout, so the base timeOut field is not used here.
        /// OuvrirCommunication sets it back to 1000 ms on each open.
        /// </summary>
        public override int TimeOut
        {
            get
            {
                return serialPort.ReadTimeout;
            }
            set
            {
                serialPort.ReadTimeout = value;
            }
        }

        #region EMISSION

        #region EMISSION TRAME CHARACTER

        /// <summary>
        /// Returns true once a single reply byte has been read into reponse; any further reply
        /// bytes stay in the port's input.
        /// </summary>
        public override bool EmettreTrame(string trame, ref ArrayList reponse)
        {
            byte[] buffer = System.Text.Encoding.Default.GetBytes(trame);

            if (!estSocketOuvert && !OuvrirCommunication())
                return false;
            try
            {
                serialPort.Write(buffer, 0, buffer.Length);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                // A write failure closes the port so that the next send reopens it; a read failure
                // below leaves the port open.
                FermerCommunication();
                return false;
            }

            // Waits a fixed 150 ms before the reply is read.
            Thread.Sleep(150);

            try
            {
                reponse.Clear();
                reponse.Add((byte)serialPort.ReadByte());
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return false;
            }

            return true;
        }
        /// <summary>
        /// This overload always returns false and sends nothing.
        /// </summary>
        public override bool EmettreTrame(string trame, ref ArrayList reponse, TypeCentrale typeCentrale)
        {
            return false;
        }

        #endregion EMISSION TRAME CHARACTER

        #endregion EMISSION


        #region OUVRIR / FERMER COMMUNICATION

        public override bool OuvrirCommunication()
        {
            string argument;

            // Underscores are removed; for example, "COM_3" gives "COM3".
            argument = this.argumentRéseau.Replace("_", "");

            // argumentRéseau needs at least four characters, and five when the fourth is "0", or
            // Substring throws outside the try. A "0" in fourth place is dropped and only the next
            // character is kept; for example, "COM01" gives "COM1".
            if (this.argumentRéseau.Substring(3, 1) == "0" )
                argument = this.argumentRéseau.Substring(0, 3) + this.argumentRéseau.Substring(4, 1);

            serialPort.PortName = argument;
            try
            {
                serialPort.Open();
                // Set after Open, so every reopen resets the read timeout to 1000 ms, whatever
                // TimeOut held.
                serialPort.ReadTimeout = 1000;
            }
            catch (ArgumentException e)
            {
                System.Console.WriteLine(e.Message);
                estSocketOuvert = false;
                return false;
            }
            catch (IOException e)
            {
                System.Console.WriteLine(e.Message);
                estSocketOuvert = false;
                return false;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                // Only the general failure path waits 500 ms before reporting.
                Thread.Sleep(500);
                estSocketOuvert = false;
                return false;
            }
            estSocketOuvert = true;
            return true;
        }

        /// <summary>
        /// estSocketOuvert is cleared whether or not the port was open.
        /// </summary>
        public override void FermerCommunication()
        {
            if(estSocketOuvert)
            {
                serialPort.Close();
                serialPort.Dispose();
            }
            estSocketOuvert = false;
        }
        #endregion

        #endregion

        #region PRIVATE

        #region EMISSION

        /// <summary>
        /// Once a reply differs from the sent frame, returns the acknowledgement result of the last
        /// SerialReceive. Returns false on an open or write failure, an empty reply, or a malformed
        /// one.
        /// </summary>
        public override bool EmettreTrame(ArrayList trame, ref ArrayList reponseTrame, Centrale centrale, int pause)
        {
            ArrayList destufferTrame;
            bool flagAcquittement = false;

            #region OUVRIR SOCKET

            if (!estSocketOuvert && !OuvrirCommunication())
                return false;

            #endregion

            #region EMISSION

            try
            {
                serialPort.Write((byte[])trame.ToArray(typeof(byte)), 0, trame.Count);
            }
            catch (InvalidOperationException e)
            {
                System.Console.WriteLine(e.Message);
                FermerCommunication();
                return false;
            }
            catch (TimeoutException e)
            {
                System.Console.WriteLine(e.Message);
                FermerCommunication();
                return false;
            }

            // Waits 10 ms plus the caller's pause in milliseconds before reading.
            Thread.Sleep(10);
            if (pause != 0)
                Thread.Sleep(pause);
            #endregion

            #region ACQUITTEMENT

            #region DESTUFFING

            // C1P2FX-family centrals, C4PlusFX4_0 included, receive with escapes removed, so the
            // sent frame is unescaped too for the comparison below. Other centrals are compared
            // against the frame as sent.
            if (centrale is Centrale_C1P2FXGénérique)
                destufferTrame = DéstufferTrame(trame);
            else
                destufferTrame = trame;

            #endregion

            #region POUR TOUS LES ECHES DE RECEPTION

            bool alignementOK = true;

            // Repeats while each reply equals the sent frame over the reply's length, so a copy of
            // the frame is discarded and the next reply is read.
            do
            {
                flagAcquittement = SerialReceive(ref reponseTrame, centrale);

                if (reponseTrame.Count != 0)
                {
                    #region RETOUR EN ARRIERE DU DECODAGE

                    // C4Plus-family replies are fixed 23-byte frames whose last byte, index 22,
                    // must be 3. Anything else, a reply cut short included, is discarded with the
                    // rest of the input.
                    if (centrale is Centrale_C4PlusGénérique && (reponseTrame.Count < 23 || (byte)reponseTrame[22] != 3))
                    {
                        ViderBuffer();
                        return false;
                    }
                    #endregion

                    #region TRAITEMENT C1P2FX

                    // A C1P2FX-family reply must start with 5; any other first byte flushes the
                    // input and fails.
                    if (centrale is Centrale_C1P2FXGénérique && (byte)reponseTrame[0] != 5 /*STX*/)
                    {
                        ViderBuffer();
                        return false;
                    }

                    #endregion

                    #region DECODAGE

                    // For example, with 5, 65, 6 sent, a reply of 5, 65, 6 matches and another
                    // reply is read, while 5, 66, 6 differs at index 1 and ends the loop.
                    for (int i = 0; i < reponseTrame.Count; i++)
                    {
                        if ((byte)reponseTrame[i] != (byte)destufferTrame[i])
                        {
                            alignementOK = false;
                            break;
                        }
                    }
                    #endregion
                }
                else
                    return false;
            } while (alignementOK);
            #endregion

            #endregion

            // The result of the last receive, not of the comparison.
            return flagAcquittement;
        }

        /// <summary>
        /// Reads and discards bytes until a read throws, normally on the timeout, so it takes at
        /// least ReadTimeout.
        /// </summary>
        private void ViderBuffer()
        {
            try
            {
                while (true)
                {
                    serialPort.ReadByte();
                }
            }
            catch { }
        }

        /// <summary>
        /// Byte 16 followed by 22, 20, 21, 19 or 16 becomes 6, 4, 5, 3 or 16; for example, 5, 16,
        /// 22, 65 gives 5, 6, 65. An escape followed by any other byte adds nothing.
        /// </summary>
        private ArrayList DéstufferTrame(ArrayList trame)
        {
            ArrayList tramedestuffée = new ArrayList();
            bool AjouterOctet;

            for (int i = 0; i < trame.Count; i++)
            {
                AjouterOctet = false;
                if ((byte)trame[i] == 16)
                {
                    AjouterOctet = true;
                    i++;
                }

                if (AjouterOctet)
                {
                    switch ((byte)trame[i])
                    {
                        case 22:
                            tramedestuffée.Add((byte)6);
                            break;
                        case 20:
                            tramedestuffée.Add((byte)4);
                            break;
                        case 21:
                            tramedestuffée.Add((byte)5);
                            break;
                        case 19:
                            tramedestuffée.Add((byte)3);
                            break;
                        case 16:
                            tramedestuffée.Add((byte)16);
                            break;
                    }
                }
                else
                    tramedestuffée.Add((byte)trame[i]);
            }
            return tramedestuffée;
        }

        /// <summary>
        /// Fills reponseTrame from the port according to the central's type. A type without a case,
        /// such as C4PlusBio, returns false without reading.
        /// </summary>
        protected bool SerialReceive(ref ArrayList reponseTrame, Centrale centrale)
        {
            int current = 0;
            bool octetsuivant = false;

            reponseTrame.Clear();

            switch (centrale.TypeCentrale)
            {
                #region (C4P FX, C4P, C4PIO)

                case TypeCentrale.C4Plus:
                case TypeCentrale.C4PlusIO:
                case TypeCentrale.C4PlusFX:
                    while (true)
                    {
                        try
                        {
                            current = serialPort.ReadByte();
                        }
                        catch (TimeoutException e)
                        {
                            System.Console.WriteLine(e.Message);
                            // A timeout returns false and leaves the bytes read so far in
                            // reponseTrame.
                            return false;
                        }

                        if (current == -1)
                            return false;

                        // Bytes before the first one equal to AdresseCentrale × 4 + 2 are skipped;
                        // for example, address 3 waits for 14.
                        if (reponseTrame.Count == 0 && current != centrale.AdresseCentrale * 4 + 2)
                            continue;

                        reponseTrame.Add((byte)current);

                        if (reponseTrame.Count == 23)
                            break;
                    }
                    return true;
                #endregion

                #region (C4P Bio FX 4,0 , C1P2FX)

                case TypeCentrale.C4PlusFX4_0:
                case TypeCentrale.C1P2FX:
                case TypeCentrale.C1BioVein:
                    while (true)
                    {
                        try
                        {
                            current = serialPort.ReadByte();
                        }
                        catch (TimeoutException e)
                        {
                            System.Console.WriteLine(e.Message);
                            break;
                        }

                        if (current == -1)
                            break;

                        else if (current == 6)
                        {
                            // A byte 6 ends the frame and is kept. It is checked before escape
                            // handling, so it ends the frame even right after a 16.
                            reponseTrame.Add((byte)current);
                            return true;
                        }

                        // Same mapping as DéstufferTrame, except that an escape followed by an
                        // unlisted byte keeps that byte.
                        if (octetsuivant)
                        {
                            switch (current)
                            {
                                #region character destuffer HDLC
                                case 22:
                                    current = 6;
                                    break;
                                case 20:
                                    current = 4;
                                    break;
                                case 21:
                                    current = 5;
                                    break;
                                case 19:
                                    current = 3;
                                    break;
                                case 16:
                                    current = 16;
                                    break;
                                #endregion
                            }

                            octetsuivant = false;
                            reponseTrame.Add((byte)current);
                        }
                        else if (current == 16)
                            octetsuivant = true;
                        else
                            reponseTrame.Add((byte)current);
                    }
                    // A timeout before a byte 6 gives false and leaves the partial frame in
                    // reponseTrame.
                    return false;
                #endregion

                #region (Genius)

                // Genius replies follow the same rules as the C1P2FX family above.
                case TypeCentrale.Genius:
                    while (true)
                    {
                        try
                        {
                            current = serialPort.ReadByte();
                        }
                        catch (TimeoutException e)
                        {
                            System.Console.WriteLine(e.Message);
                            break;
                        }

                        if (current == -1)
                            break;

                        else if (current == 6)
                        {
                            reponseTrame.Add((byte)current);
                            return true;
                        }

                        if (octetsuivant)
                        {
                            switch (current)
                            {
                                #region character destuffer HDLC
                                case 22:
                                    current = 6;
                                    break;
                                case 20:
                                    current = 4;
                                    break;
                                case 21:
                                    current = 5;
                                    break;
                                case 19:
                                    current = 3;
                                    break;
                                case 16:
                                    current = 16;
                                    break;
                                #endregion
                            }

                            octetsuivant = false;
                            reponseTrame.Add((byte)current);
                        }
                        else if (current == 16)
                            octetsuivant = true;
                        else
                            reponseTrame.Add((byte)current);
                    }
                    return false;
                #endregion

            }
            return false;
        }
        #endregion EMISSION

        #endregion

    }
}
