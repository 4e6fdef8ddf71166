/*
 * Runs networks that go through a dial-up modem on a serial port, on top of Réseau_PortSérie.
 * ConnexionDistante first scans COM1 to COM4 for a port that answers OK to an AT command, then
 * dials argumentRéseau and marks the network connected on "CONNECT 9600"; OuvrirCommunication
 * succeeds only after that. DéconnexionModem switches the modem to command mode with +++, hangs up
 * with ATH and marks every centrale of the network unavailable. Each stage is reported through
 * onStatutConnexionChange.
 */
using System;
using System.Net.Sockets;

namespace Communication
{
    #region DECLARATION DES TYPES

    /// <summary>
    /// Carries the network index and the new modem status to onStatutConnexionChange handlers.
    /// </summary>
    public class StatutConnexionModemEventArgs : System.EventArgs
    {
        public Réseau_Modem.StatutConnexionModem Statut;
        public int Réseau;

        public StatutConnexionModemEventArgs(int réseau, Réseau_Modem.StatutConnexionModem statut)
        {
            Statut = statut;
            Réseau = réseau;
        }
    }

    #endregion

    public class Réseau_Modem : Réseau_PortSérie
    {
        public enum StatutConnexionModem 
        { 
            scmConnexionEnCours,
            scmConnexionEffectuée,
            scmEchecConnexion,
            scmModemAbsent,
            scmFinConnexion,
            scmDéconnexionEnCours,
            scmRechercheModem
        }

        public delegate void TraceConnexionEventHandler(string info);
        public delegate void ConnexionModemEventHandler(StatutConnexionModemEventArgs e);

        public event ConnexionModemEventHandler onStatutConnexionChange;

        public event TraceConnexionEventHandler onTraceConnexion;
        public Réseau_Modem(string nomRéseau, int indexRéseau, string argumentRéseau, TypeRéseau typeRéseau)
            : base(nomRéseau, indexRéseau, argumentRéseau, typeRéseau)
        {
            // Each ReadLine waits at most one second, which turns CommandeModem's count of
            // attempts into an approximate delay in seconds.
            this.serialPort.ReadTimeout = 1000;
        }

        /// <summary>
        /// Clears DemandeDéconnexion first, and on any failure closes the serial port. estConnecté
        /// is set only when the CONNECT reply arrives.
        /// </summary>
        public bool ConnexionDistante()
        {
            DemandeDéconnexion = false;
            if (this.DétectionModem())
            {
                this.onStatutConnexionChange?.Invoke(new StatutConnexionModemEventArgs(IndexRéseau, StatutConnexionModem.scmConnexionEnCours));
                // A delay of 10 allows up to 100 read attempts for the modem to report the
                // connection.
                if (this.CommandeModem("ATD" + argumentRéseau, 10, "CONNECT 9600"))
                {
                    this.onStatutConnexionChange?.Invoke(new StatutConnexionModemEventArgs(IndexRéseau, StatutConnexionModem.scmConnexionEffectuée));
                    estConnecté = true;
                    return true;
                }
                this.onStatutConnexionChange?.Invoke(new StatutConnexionModemEventArgs(IndexRéseau, StatutConnexionModem.scmEchecConnexion));
                this.serialPort.Close();
                return false;
            }
            this.onStatutConnexionChange?.Invoke(new StatutConnexionModemEventArgs(IndexRéseau, StatutConnexionModem.scmModemAbsent));
            this.serialPort.Close();
            return false;
        }

        private bool DétectionModem()
        {
            this.onStatutConnexionChange?.Invoke(new StatutConnexionModemEventArgs(IndexRéseau, StatutConnexionModem.scmRechercheModem));
            // Tries COM1 to COM4 in order and keeps the first port that answers; that port stays
            // open for the dial that follows.
            for (int compteurCOM = 1; compteurCOM <= 4; compteurCOM++)
            {
                if(this.serialPort.IsOpen)
                {
                    this.serialPort.Close();
                }
                this.serialPort.PortName = "COM" + compteurCOM.ToString();
                this.serialPort.NewLine = "\r";
                // Open errors are ignored, so a missing or busy port simply moves the scan on to
                // the next one.
                try { this.serialPort.Open(); }
                catch { }
                if (this.serialPort.IsOpen)
                {
                    // ATQ0 is tried first, then plain AT, each with 10 read attempts.
                    if (this.CommandeModem("ATQ0", 1, "OK"))
                    {
                        return true;
                    }
                    if (this.CommandeModem("AT", 1, "OK"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the command with RTS and DTR raised, then makes 10 × DélaiRéponse read attempts.
        /// Read timeouts are swallowed and the last line read is kept, and the reply is matched as
        /// a substring of that line.
        /// </summary>
        private bool CommandeModem(string Commande, float DélaiRéponse, string RéponseAttendue)
        {
            string réponseModem = "";
            this.serialPort.RtsEnable = true;
            this.serialPort.DtrEnable = true;

            this.serialPort.WriteLine(Commande);

            réponseModem = string.Empty;

            for (Int64 timeOut = (Int64)(10 * DélaiRéponse); timeOut > 0; timeOut--)
            {
                try
                {
                    réponseModem = this.serialPort.ReadLine();
                }
                catch { }

                if (réponseModem.Contains(RéponseAttendue))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only reflects the dial state; no port is opened here.
        /// </summary>
        public override bool OuvrirCommunication()
        {
            if (estConnecté)
            {
                estSocketOuvert = true;
                return true;
            }
            else
            {
                estSocketOuvert = false;
                return false;
            }
        }

        /// <summary>
        /// Waits one second, sends +++ with 20 ms between the signs, then waits for OK before
        /// hanging up with ATH. Whatever the modem answers, the port ends closed, the network is
        /// marked disconnected and every centrale goes to RéseauIndisponible.
        /// </summary>
        public void DéconnexionModem()
        {
            this.onStatutConnexionChange?.Invoke(new StatutConnexionModemEventArgs(IndexRéseau, StatutConnexionModem.scmDéconnexionEnCours));
            System.Threading.Thread.Sleep(1000);
            for (int i = 1; i <= 3; i++)
            {
                this.serialPort.Write("+");
                System.Threading.Thread.Sleep(20);
            }
            int début = NbSecondesDepuisMinuit();
            String réponseModem = "";
            // Waits up to 60 s for OK; the seconds counted since midnight start again from 0 at
            // midnight, hence the modulo.
            while ((NbSecondesDepuisMinuit() - début + 86400) % 86400 < 60)
            {
                System.Threading.Thread.Sleep(10);
                try
                {
                    réponseModem = this.serialPort.ReadLine();
                }
                catch { }
                if (réponseModem.Contains("OK"))
                {
                    System.Threading.Thread.Sleep(100);
                    // If ATH gets no OK, the port is closed and reopened before the final close
                    // below.
                    if (this.CommandeModem("ATH", 1, "OK"))
                    {
                        break;
                    }
                    this.serialPort.Close();
                    this.serialPort.Open();
                    break;
                }
            }
            this.onStatutConnexionChange?.Invoke(new StatutConnexionModemEventArgs(IndexRéseau, StatutConnexionModem.scmFinConnexion));
            this.serialPort.Close();
            this.estSocketOuvert = false;
            this.DemandeDéconnexion = false;
            estConnecté = false;
            foreach (Centrale c in GetCentrales())
            {
                c.StatutCentrale = StatutCentrale.RéseauIndisponible;
                c.DéclencherOnStatutChange();
            }
        }

        /// <summary>
        /// Example: 23:59:50 gives 86390, and 20 s later 00:00:10 gives 10, so (10 - 86390 + 86400)
        /// % 86400 = 20.
        /// </summary>
        private int NbSecondesDepuisMinuit()
        {
            DateTime d = DateTime.Now;
            return (d.Hour * 3600) + (d.Minute * 60) + d.Second;
        }
    }
}
