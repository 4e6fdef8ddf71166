/*
 * Carries panel frames over a USB link. Each EmettreTrame turns the frame into a lowercase hex
 * string and hands it to objUSB.CommandeC485FX with the device index from argumentRéseau, choosing
 * the extra arguments by panel type. A failed exchange closes the link through
 * FermerCommunication, which clears estSocketOuvert. For C1BioVein, C1P2FX, Genius and C4PlusFX4_0
 * panels, the frame-list overload also undoes 0x10 escapes in the reply.
 */
using System;
using System.Text;
using USB;
using System.Collections;
using System.Windows.Forms;


namespace Communication
{
    public class Réseau_USB : Réseau
    {
        USB.USB objUSB = new USB.USB();

        public Réseau_USB(string nomRéseau, int indexRéseau, string argumentRéseau, TypeRéseau typeRéseau)
            : base(nomRéseau, indexRéseau, argumentRéseau, typeRéseau) { }

        /// <summary>
        /// No buffered input is exposed on this link; the result is always empty.
        /// </summary>
        public override string Tampon(bool nettoyage)
        {
            return "";
        }

        public override bool EmettreTrame(string trame, ref ArrayList reponse, TypeCentrale typeCentrale)
        {
            reponse.Clear();
            bool success;
            // Encoding.Default maps each character through the system ANSI code page, so the
            // string must carry one byte per character for the hex below to match the frame.
            byte[] bytes = System.Text.Encoding.Default.GetBytes(trame);

            trame = "";

            for (int i = 0; i < bytes.Length; i++)
                trame += bytes[i].ToString("x02");


            // The four types listed pass true and a length of 0; every other type passes false and
            // 23. The reply lands in reponse, which is cleared first.
            switch (typeCentrale)
            {
                case TypeCentrale.C4PlusFX4_0:
                case TypeCentrale.C1BioVein:
                case TypeCentrale.C1P2FX:
                case TypeCentrale.Genius:
                    success = objUSB.CommandeC485FX(trame, ref reponse, Int32.Parse(this.argumentRéseau), 0x00, 0, true, true, 0, this.timeOut);
                    break;
                default:
                    success = objUSB.CommandeC485FX(trame, ref reponse, Int32.Parse(this.argumentRéseau), 0x00, 0, false, true, 23, this.timeOut);
                    break;
            }

            if (success == false)
            {
                this.FermerCommunication();
                return false;
            }

            return true;
        }
        public override bool EmettreTrame(string trame, ref ArrayList reponse)
        {
            reponse.Clear();
            bool success;
            byte[] bytes = System.Text.Encoding.Default.GetBytes(trame);

            trame = "";

            for (int i = 0; i < bytes.Length; i++)
                trame += bytes[i].ToString("x02");

            success = objUSB.CommandeC485FX(trame, ref reponse, Int32.Parse(this.argumentRéseau));
            if (success == false)
            {
                this.FermerCommunication();
                return false;
            }

            return true;
        }

        public override bool OuvrirCommunication()
        {
            // Returns and records whether the device opened. argumentRéseau is read as Int16 here
            // but as Int32 in the exchanges.
            estSocketOuvert = objUSB.UsbInit(1240, 17409, Int16.Parse(this.argumentRéseau));
                
            return estSocketOuvert;
        }
        public override void FermerCommunication()
        {
            objUSB.CloseUSB();
            this.estSocketOuvert = false;
        }

        public override int TimeOut
        {
            get
            {
                return base.TimeOut;
            }
            set
            {
                base.TimeOut = value;
            }
        }

        public override bool EmettreTrame(ArrayList trame, ref ArrayList reponse, Centrale centrale, int pause)
        {
            reponse.Clear();
            bool success;

            string stTrame = "";

            for (int i = 0; i < trame.Count; i++)
                stTrame += ((byte)trame[i]).ToString("x02");

            switch (centrale.TypeCentrale)
            {
                case TypeCentrale.C1BioVein:
                case TypeCentrale.C1P2FX:
                case TypeCentrale.Genius:
                case TypeCentrale.C4PlusFX4_0:
                    // These types get 200 added to the pause. When the reply size is known, the
                    // expected length is the capacity of reponse plus one. Because Clear leaves
                    // Capacity unchanged, the caller's presizing of reponse sets that length.
                    pause += 200;
                    if (!centrale.EstTailleRéponseDéterminée)
                        success = objUSB.CommandeC485FX(stTrame, ref reponse, Int32.Parse(this.argumentRéseau), 0x06, pause, true, false, 0, timeOut);
                    else
                        success = objUSB.CommandeC485FX(stTrame, ref reponse, Int32.Parse(this.argumentRéseau), 0x06, pause, false, false, reponse.Capacity + 1 , timeOut);

                    // Undoes escapes: 0x10 followed by 0x16, 0x14, 0x15, 0x13 or 0x10 collapses to
                    // 0x06, 0x04, 0x05, 0x03 or 0x10, and the first and last bytes are never
                    // examined. Example: 10 10 10 16 inside the reply becomes 10 06, because the
                    // byte just replaced is not examined again.
                    for (int i = 1; i < reponse.Count -1; i++)
                    {
                        if ((byte)reponse[i] == 0x10)
                        {
                            switch ((byte)reponse[i+1])
                            { case 0x16:
                                reponse[i] = (byte)0x06;
                                break;
                             case 0x14:
                                reponse[i] = (byte)0x04;
                                break;
                                 case 0x15:
                                reponse[i] = (byte)0x05;
                                break;
                                                                case 0x13:
                                reponse[i] = (byte)0x03;
                                break;
                           
                                  case 0x10:
                                reponse[i] = (byte)0x10;
                                break;

                               
                            }
                            reponse.RemoveAt(i + 1);
                        }
                    }

               
                        break;
                default:
                    // Other types use the fixed length 23 and no escape handling.
                    success = objUSB.CommandeC485FX(stTrame, ref reponse, Int32.Parse(this.argumentRéseau), 0x00, pause, false, false, 23, this.timeOut);
                    break;
            }

            if (success == false)
            {
                this.FermerCommunication();
                return false;
            }

            return true;
        }
    }
}
