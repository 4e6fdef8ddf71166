/*
 * Base class for one communication channel that owns a list of centrals and polls them in an
 * endless loop. Lancer runs LancerCentrales either on its own thread or on the caller's thread. In
 * each pass a priority central goes first, Travailler is called on each central whose
 * TravailHorsConnexion is false, and the others are marked HorsConnexion. Pausing is a handshake:
 * the caller sets PauseDemandée, the loop ends its pass and sets PausePossible, and the next
 * iteration closes the channel and aborts the thread. Subclasses supply opening, closing, frame
 * exchange and buffer reading.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace Communication
{
    public abstract class Réseau
    {

        #region DECLARATIONS

        protected int indexRéseau;
        protected string nomRéseau;
        protected string argumentRéseau;
        protected TypeRéseau typeRéseau;
        protected List<Centrale> centrales = new List<Centrale>();
        /// <summary>
        /// True by default, so Lancer starts a thread. When false, Lancer runs the loop on the
        /// caller's thread and blocks it there.
        /// </summary>
        protected bool estThreadé = true;
        protected bool estSocketOuvert;

        protected Thread threadRéseau;
        /// <summary>
        /// Set from outside through PauseDemandée, and read by the loop to end a pass early.
        /// </summary>
        protected bool pauseDemandée;
        /// <summary>
        /// False while a pass runs, and true between passes and while the list is empty.
        /// </summary>
        protected bool pausePossible;

        /// <summary>
        /// Worked once, ahead of the next central in the pass, then cleared.
        /// </summary>
        protected Centrale centralePrioritaire;
        protected string TamponLocal = "";

        /// <summary>
        /// Static, so every network shares one value.
        /// </summary>
        private static int valeurDongle;

        #endregion


        #region PUBLIC

        #region ATTRIBUTS

        public bool PauseDemandée
        {
            set { this.pauseDemandée = value; }
        }

        public static int ValeurDongle
        {
            get { return valeurDongle; }
            set { valeurDongle = value; }
        }

        /// <summary>
        /// The loop reads these only for modem networks. It attempts a connection while not
        /// connected and one is requested, and it disconnects while connected and a disconnect is
        /// requested.
        /// </summary>
        public bool DemandeConnexion;
        public bool DemandeDéconnexion;
        protected bool estConnecté;

        public bool DoitCollecterEvènements, DoitParamétrerCentrale, DoitDéconnecterAprèsParamétrage;

        #endregion

        public List<Centrale> Centrales
        {
            set { centrales = value; }
            get { return centrales; }
        }

        public Centrale CentralePrioritaire
        {
			set { centralePrioritaire = value; }
        }

        public bool PausePossible
        {
            get { return pausePossible; }
        }

        protected int timeOut;

        public string Tampon()
        {
            return this.Tampon(false);
        }

        #region FONCTIONS ASBTRAITES

        public abstract bool OuvrirCommunication();
        public abstract void FermerCommunication();

        /// <summary>
        /// Sends a frame to one central and fills trameRéponse. In the serial subclass, pause is an
        /// extra wait in milliseconds before reading.
        /// </summary>
        public abstract bool EmettreTrame(ArrayList trame, ref ArrayList trameRéponse, Centrale centrale, int pause);

        public abstract string Tampon(bool nettoyage);
        public abstract bool EmettreTrame(string trame, ref ArrayList reponse);
        public abstract bool EmettreTrame(string trame, ref ArrayList reponse, TypeCentrale typeCentrale);

        #endregion

        #endregion


        #region PRIVATE

        #region CONSTRUCTEUR

        private Réseau()
        {
        }

        public Réseau(string nomRéseau, int indexRéseau, string argumentRéseau, TypeRéseau typeRéseau)
        {
            this.argumentRéseau = argumentRéseau;
            this.typeRéseau = typeRéseau;
            this.indexRéseau = indexRéseau;
            this.nomRéseau = nomRéseau;
        }

        #endregion 

        #region BOUCLE INFINIE

        /// <summary>
        /// Starts polling on a thread named after the network, running at AboveNormal priority.
        /// </summary>
        public void Lancer()
        {
            if (estThreadé)
            {
                ThreadStart debutThread = new ThreadStart(LancerCentrales);
                threadRéseau = new Thread(debutThread);
                threadRéseau.Name = nomRéseau;
                threadRéseau.Priority = ThreadPriority.AboveNormal;
                threadRéseau.Start();
            }
            else
                LancerCentrales();
        }

        /// <summary>
        /// Never returns on its own. An exception from a pass is traced, and the loop goes on with
        /// the next iteration.
        /// </summary>
        protected void LancerCentrales()
        {
            while (true)
            {
                try
                {
                    // Also true for an empty list, so an idle network waits 100 ms here and then
                    // 1000 ms further down.
                    if (SontCentralesToutesHorsConnexion())
                        Thread.Sleep(100);

                    if (centrales.Count != 0)
                    {
                        // A pass runs unless a pause is both requested and possible. On the first
                        // request pausePossible is still false, so one more pass starts, breaks at
                        // once and sets it to true.
                        if (!pausePossible || !pauseDemandée)
                        {
                            pausePossible = false;
                            // The casts rely on every modem network being a Réseau_Modem, as
                            // RéseauProvider creates them.
                            if (this.TypeRéseau == TypeRéseau.Modem)
                            {
                                if (!estConnecté && DemandeConnexion)
                                {
                                    Réseau_Modem réseau = (Réseau_Modem)this;
                                    estConnecté = réseau.ConnexionDistante();
                                }

                                if (estConnecté && DemandeDéconnexion)
                                {
                                    Réseau_Modem réseau = (Réseau_Modem)this;
                                    réseau.DéconnexionModem();
                                    // The loop waits 2 s after a disconnect before polling.
                                    Thread.Sleep(2000);
                                }
                            }

                            foreach (Centrale centrale in centrales)
                            {
                                if (this.pauseDemandée)
                                    break;
                                else
                                {
                                    // A priority central takes the turn of the central at this
                                    // position, which is skipped for this pass. It runs even when
                                    // it works out of connection.
                                    if (this.centralePrioritaire != null)
                                    {
                                        centralePrioritaire.Travailler();
                                        this.centralePrioritaire = null;
                                    }
                                    else if (!centrale.TravailHorsConnexion)
                                        centrale.Travailler();
                                    else
                                        centrale.StatutCentrale = StatutCentrale.HorsConnexion;
                                }
                            }

                            // Also reached after a break on pauseDemandée, which lets the next
                            // iteration take the pause branch.
                            pausePossible = true;
                        }
                        else if (pausePossible && pauseDemandée)
                        {
                            // The channel is closed before the thread is aborted.
                            this.FermerCommunication();
                            threadRéseau.Abort();
                        }
                    }
                    else
                    {
                        // With no centrals the pause branch is never reached; the loop only
                        // reports pausePossible and sleeps 1 s.
                        pausePossible = true;
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception e)
                {
                    TracageErreurs.TraceErreur.TracerErreur(e);
                }
            }
        }
        /// <summary>
        /// True when every central works out of connection, and also for an empty list. If
        /// enumeration throws, false is returned, so the loop does not sleep.
        /// </summary>
        private bool SontCentralesToutesHorsConnexion()
        {
            try
            {
                foreach (Centrale c in GetCentrales())
                    if (!c.TravailHorsConnexion)
                        return false;
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns -1 when the central is not in the list.
        /// </summary>
        public int GetIndexByCentrale(Centrale centrale)
        {
            return this.centrales.IndexOf(centrale);
        }

        #endregion


        #region FIN BOUCLE INFINIE

        /// <summary>
        /// Needs Lancer to have started a thread; when estThreadé is false, threadRéseau is never
        /// assigned.
        /// </summary>
        public void StopperRéseau()
        {
            threadRéseau.Abort();
        }
       
        #endregion


        #endregion


        #region INTERFACE


        #region ATTRIBUTS 

        public bool EstSocketOuvert
        {
            get { return estSocketOuvert; }
        }
        
        public string NomRéseau
        {
            get { return nomRéseau; }
            set { nomRéseau = value; }
        }

        public int IndexRéseau
        {
            get { return indexRéseau; }
        }

        public virtual string ArgumentRéseau
        {
            get { return argumentRéseau; }
            set { argumentRéseau = value; }
        }

        /// <summary>
        /// Virtual so a subclass can keep the value elsewhere; the serial network maps it to its
        /// port's read timeout.
        /// </summary>
        public virtual int TimeOut
        {
            get { return timeOut; }
            set { timeOut = value; }
        }
        
        public TypeRéseau TypeRéseau
        {
            get { return typeRéseau; }
        }

        #endregion ATTRIBUTS


        #region FONCTIONS

        public List<Centrale> GetCentrales()
        {
            return centrales;
        }
        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside the list.
        /// </summary>
        public Centrale GetCentrale(int index)
        {
            return centrales[index];
        }

        /// <summary>
        /// Adds the factory's result as it is, which is null for an unknown type. An exception from
        /// a central's constructor is traced and nothing is added.
        /// </summary>
        public void AjouterCentrale(TypeCentrale typeCentrale, int adresseCentrale, int numéroCentrale)
        {
            try
            {
                Centrale centrale = CentraleProvider.GetCentrale(typeCentrale, this, adresseCentrale, numéroCentrale);
                centrales.Add(centrale);
            }
            catch (Exception e)
            {
                TracageErreurs.TraceErreur.TracerErreur(e);
            }
        }

        /// <summary>
        /// Removes the first matching entry; a central not in the list is ignored.
        /// </summary>
        public void SupprimerCentrale(Centrale centrale)
        {
            centrales.Remove(centrale);
        }

        #endregion FONCTIONS


        #endregion INTERFACE

    }
}
