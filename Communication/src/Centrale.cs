/*
 * Drives one access controller on a shared Réseau. Each Travailler call checks the status and the
 * request fields in a fixed order and runs whichever jobs are pending: connecting, initialising,
 * writing images, sending queued database commands, flashing firmware, APB resets, outputs or
 * event collection. Many of these branches end the pass. Most exchanges go through Communiquer,
 * which runs the abstract FormaterTrame, sends trameEmise with retries, XOR-decodes the reply into
 * the shared reponse list and checks the markers, address, checksum and opcode echo. Callers then
 * read reponse at offsets that differ between the C1P2FX/BioVein family and the others, so it only
 * reflects the last exchange.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;
using System.Collections;
using System.Runtime.CompilerServices;
using TracageErreurs;
using System.Threading;

namespace Communication
{
    /// <summary>
    /// Classe commune aux trois types de centrale C1P2FX, C4Plus et C4PlusBio.
    /// </summary>
    public abstract class Centrale
    {
        #region Déclaration des méthodes virtuelles

        // Méthodes pour trames 
        /// <summary>
        /// Formatage de la trame à émettre  
        /// </summary>
        /// <param name="codeOp">code opération</param>
        /// <param name="adresse">adresse flash de la donnée</param>
        /// <param name="data">donnée à émettre</param>
        /// <param name="taille">taille de la donnée</param>
        protected abstract void FormaterTrame(byte codeOp, int adresse, ref string data, byte taille);
        /// <summary>
        /// Calcul du CRC sur la trame à émettre en codage 7 bits et codé en valeur numérique
        /// </summary>
        protected abstract void CalculerCRC(ArrayList commande);
        /// <summary>
        /// Calcul du CRC sur la trame à émettre en codage 7 bits et codé en Hexa
        /// </summary>
        protected abstract void CalculerCRC(string commande);
        /// <summary>
        /// Calcul du CRC généré par microchip
        /// </summary>
        protected abstract int CalculerCRC16(string commande);
        /// <summary>
        /// Méthode qui teste si le Checksum de la réponse est valide
        /// </summary>
        protected abstract bool estCrcValide();
        /// <summary>
        /// Méthode qui demande la connexion à la centrale
        /// </summary>
        protected abstract void Connecter();
        /// <summary>
        /// Méthode qui donne l'initialisation de la centrale.
        /// </summary>
        protected abstract bool Initialiser();
        /// <summary>
        /// Méthode qui met à jour la date de la centrale.
        /// </summary>
        protected abstract void MettreALheure();
        /// <summary>
        /// Méthode qui récupère les événements de la flash de la centrale.
        /// </summary>
        protected abstract void CollecterEvènements();
        /// <summary>
        /// Méthode qui initialise ou récupère les paramètres de ce type de lecteur.
        /// </summary>
        protected abstract void InitialiserLecteurs();
        /// <summary>
        /// Méthode qui répercute les paramètres stockés localement dans la centrale.
        /// </summary>
        protected abstract void ReparamétrerCentrale();
        /// <summary>
        /// Méthode qui met à jour l'entête de la centrale.
        /// </summary>
        protected abstract void MajEntêteCentrale();
        /// <summary>
        /// Méthode qui duplique les images future pour en faire les actuelles.
        /// </summary>
        public abstract void SetImagesActuelles();
        /// <summary>
        /// Méthode qui paramété les registres restant de la centrale.
        /// </summary>
        protected abstract Boolean MettreAJourCentrale();
        /// <summary>
        /// Méthode qui met à jour les paramètres de date et d'heure de programmation de la centrale.
        /// </summary>
        protected abstract Boolean MettreAJourDateProg();
        /// <summary>
        /// Méthode qui permet de mettre à jour le mot de passe de la centrale en flash.
        /// </summary>
        protected abstract void MettreAJourMotDepasse();

        #endregion
        #region Délégués

        // ChargerLoader()       
        public delegate void ProgrammationEventHandler(Centrale sender, TypeProgrammation e);
        /// <summary>
        /// The reader-level handlers name their target by reader number instead of by Centrale.
        /// ChargerLoader passes its lecteur argument to onProgrammationLecteurProgress, which
        /// Travailler fills from LecteurProgrammation.
        /// </summary>
        public delegate void ProgrammationLecteurEventHandler(int lecteur, TypeProgrammation e);        
        public delegate void AvancementProgrammationEventHandler(Centrale sender, int pourcentage);
        public delegate void AvancementProgrammationLecteurEventHandler(int lecteur, int pourcentage);
        /// <summary>
        /// Card progress handlers receive the card address already rebased by ChargerLoaderInOut:
        /// adresseCarte minus 16 for an input card and minus 32 for an output card. Card address 18
        /// on an input card is therefore reported as card 2.
        /// </summary>
        public delegate void AvancementProgrammationCarteEntréeEventHandler(Centrale centrale, int adresseCarte, int pourcentage);
        public delegate void AvancementProgrammationCarteSortieEventHandler(Centrale centrale, int adresseCarte, int pourcentage);

        //Communiquer()
        public delegate void CentraleEventHandler(Centrale sender);
        /// <summary>
        /// Receives the dongle value set by the probe in Travailler: 1 when the probe byte is 0xED,
        /// 2 when it is 0xDE, and 0 when neither matched. In that last case the probe runs again on
        /// the next pass.
        /// </summary>
        public delegate void DongleEventHandler(int valeur);

        //IhmControlC1P2FX        
        public delegate void EvènementsEventHandler(Centrale sender, InfoEvènements e);
        public delegate void EvènementsJBEventHandler(Centrale sender, InfoEvènementsJB e);
        /// <summary>
        /// The array holds 32 counters, each rebuilt high byte first from four consecutive bytes of
        /// the 128 bytes that Travailler reads back.
        /// </summary>
        public delegate void LectureCompteurEventHandler(Centrale sender, int[] compteurs);        
        
        // OnTestCartes
        public delegate void TestCartesEventHandler(Centrale sender, string resultat);

        // OnMotDePasseIncorrect
        public delegate void MotDePasseEventHandler(Centrale sender);

        // OnVersionIncompatibleNécessaire
        public delegate void ChangementTypeCentraleEventHandler(Centrale sender);

        #endregion
        #region Evènements

        /// <summary>
        /// Several of these events are invoked by their raisers without a null test:
        /// OnLectureCompteur, OnDongleDétection, OnTestCartes, OnMotDePasseIncorrect,
        /// ChangerTypeCentrale, onApprentissageTypeLecteur and the programming status and progress
        /// events. A handler must therefore be attached before Travailler or the loaders reach the
        /// matching path. The other events go through the Déclencher methods at the end of the
        /// class, which test for null first.
        /// </summary>
        public event LectureCompteurEventHandler OnLectureCompteur;        
        public event CentraleEventHandler onTrameReçue;
        public event CentraleEventHandler onTrameEmise;
        public event CentraleEventHandler onStatutChange;
        public event CentraleEventHandler onVersionCentraleChange;
        public event CentraleEventHandler onNuméroSérieChange;
        public event CentraleEventHandler onEntêteChange;
        public event CentraleEventHandler onEvènementsReceived;
        public event CentraleEventHandler onCommandeEmise;
        public event EvènementsEventHandler onEvènementsReceiving;
        public event CentraleEventHandler OnInit;        
        public event CentraleEventHandler onApprentissageTypeLecteur;
        public event CentraleEventHandler onEvènementsJBReceived;
        public event EvènementsJBEventHandler onEvènementsJBReceiving;
        public event ProgrammationEventHandler onStatutProgrammationChange;
        public event ProgrammationLecteurEventHandler onStatutProgrammationLecteurChange;
        public event AvancementProgrammationEventHandler onProgrammationProgress;
        public event AvancementProgrammationLecteurEventHandler onProgrammationLecteurProgress;
        public event AvancementProgrammationCarteEntréeEventHandler onProgrammationCarteEntréeProgress;
        public event AvancementProgrammationCarteSortieEventHandler onProgrammationCarteSortieProgress;
        public event DongleEventHandler OnDongleDétection;
        public event TestCartesEventHandler OnTestCartes;        
        public event MotDePasseEventHandler OnMotDePasseIncorrect;
        public event ChangementTypeCentraleEventHandler ChangerTypeCentrale;

        #endregion
        #region Propriétés


        /// <summary>
        /// Read-only here. typeCentrale is compared throughout the class to pick flash addresses,
        /// opcodes and version gates, for example the command addresses in EnvoyerCommandes and the
        /// choice between 0xA0 and 0xA4 in ChargerLoader.
        /// </summary>
        public TypeCentrale TypeCentrale
        {
            get { return typeCentrale; }
        }

        /// <summary>
        /// EnvoyerCommandes writes the IndexCommande value of each row it removes from the command
        /// table here, so after a removal this names the last command that left the queue.
        /// </summary>
        public int DernierIndexCommande
        {
            get { return dernierIndexCommande; }
            set { dernierIndexCommande = value; }
        }

        /// <summary>
        /// Compared with fixed thresholds to choose command forms: 34 and 35 for C1P2FX commands in
        /// EnvoyerCommandes, 48 for C4Plus and C4PlusIO APB resets, and 53 and 64 for the header
        /// write opcode in ChargerLoader.
        /// </summary>
        public int VersionCentrale
        {
            get { return versioncentrale; }
        }

        /// <summary>
        /// Besides addressing opcodes 0x08, 0x0C, 0xA0 and 0xA4, this value sets the first byte
        /// expected in replies from controllers outside the C1P2FX/BioVein family: its low byte
        /// shifted left by two, plus two.
        /// </summary>
        public Int32 AdresseCentrale
        {
            get { return adresseCentrale; }
            set { adresseCentrale = value; }
        }
               
        public string CommandeOuvertureImpulsionnelle
        {
             // The text must parse as a byte from 0 to 255, or byte.Parse throws. It is queued as
             // two lowercase hex digits, so "10" becomes "0a". Travailler sends the head of the
             // queue with opcode 0x40 and removes it only when that exchange succeeds.
             set { commandesOuvertureImpulsionnelle.Add(byte.Parse(value).ToString("x02")); }
        }

        public bool OuvertureImpulsionnelle
        {
             // The assigned value is ignored: any assignment sets the flag to true, and nothing in
             // this class sets it back.
             set { ouvertureImpulsionnelle = true; }
        }

        /// <summary>
        /// While this is true, EnvoyerCommandes returns at once. Travailler then runs Initialiser,
        /// counts one itérationPourInitialisation, clears dsCommandes and resets the flag.
        /// ChargerLoader sets it after a successful load on types other than C1P2FXGénérique and
        /// BioVein.
        /// </summary>
        public bool EstInitialisationDemandée
        {
            get { return estInitialisationDemandée; }
            set { estInitialisationDemandée = value; }
        }

        public int NombreEvènementsJBBase
        {
            get { return nombreEvènementsJBBase; }
            set { nombreEvènementsJBBase = value; }
        }
               
        public int CompteurEvènementsJBBase
        {
            get { return compteurEvènementsJBBase; }
            set { compteurEvènementsJBBase = value; }
        }

        public bool DemandeEnrôlement
        {
            // Write-only request flag. Travailler sends commandeEnrôlement with opcode 0x10 at
            // address 0x01 and clears the flag only when that exchange succeeds, so a failed
            // request is tried again on each pass.
            set { demandeEnrôlement = value; }
        }

        public bool DemandeEnrôlementBioVein
        {
            // Travailler handles this request by calling ChargementIndexEmpreintesUser with
            // commandeEnrôlement. It clears the flag right afterwards, whether or not the read and
            // the file write worked.
            set { this.demandeEnrôlementBioVein = value; }
        }

        public bool TravailHorsConnexion
        {
            get { return travailHorsConnexion; }
            set 
            {
                // Only the true case changes the status: it forces HorsConnexion and raises
                // onStatutChange. Setting false clears the flag but leaves the current status as
                // it is.
                travailHorsConnexion = value;
                if (travailHorsConnexion)
                {
                    statutCentrale = StatutCentrale.HorsConnexion;
                    DéclencherOnStatutChange();
                }
            }
        }

        public string CommandeEnrôlement
        {
            set
            {
                // Each byte of the text, taken in the system default code page, becomes two
                // lowercase hex digits, so "AB" gives "4142". Half the hex length is the byte
                // count that Travailler passes to Communiquer.
                commandeEnrôlement = "";
                byte[] datas = System.Text.Encoding.Default.GetBytes(value);
                foreach (byte b in datas)
                {
                    commandeEnrôlement += b.ToString("x02");
                }
            }
        }
        public string CommandeInitialisationLecteur
        {
            set
            {
                // The reader number becomes a bit mask that Travailler later ORs into flagModif,
                // one mask per pass. C4PlusFX4_0 accepts 1 to 4 (0x0100, 0x0200, 0x0400, 0x0800);
                // other types accept 1 and 2 (0x0040, 0x0080). Any other text adds nothing.
                if (this.typeCentrale != TypeCentrale.C4PlusFX4_0)
                {
                    switch (value)
                    {
                        case "1":
                            this.commandeInitialisationLecteur.Add(0x0040);
                            break;
                        case "2":
                            this.commandeInitialisationLecteur.Add(0x0080);
                            break;
                    }
                }
                else
                {
                    switch (value)
                    {
                        case "1":
                            this.commandeInitialisationLecteur.Add(0x0100);
                            break;
                        case "2":
                            this.commandeInitialisationLecteur.Add(0x0200);
                            break;
                        case "3":
                            this.commandeInitialisationLecteur.Add(0x0400);
                            break;
                        case "4":
                            this.commandeInitialisationLecteur.Add(0x0800);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// EnvoyerCommandes works on Tables[0] and reads the columns IndexCommande, commande,
        /// typeCommande, badge and nombreBadge, plus Empreinte1, EmpreinteBioVein1 and
        /// EmpreinteBioVein2 for fingerprint types. This must be set before EnvoyerCommandes or an
        /// initialisation runs, because both read it without a null test.
        /// </summary>
        public DataSet Commandes
        {
            get { return dsCommandes; }
            set { dsCommandes = value; }
        }
        #endregion
            
        #region variables

        /// <summary>
        /// Selector values for ExtraitImage: IMAGE_ACTUELLE reads imageActuelle, and any other
        /// value reads imageFuture.
        /// </summary>
        private const Int32 IMAGE_ACTUELLE = 0;
        private const Int32 IMAGE_FUTURE = 1;

        protected Réseau réseau;
        protected int numéroCentrale; // Numéro de la centrale sur réseau
        protected Int32 adresseCentrale; // Adresse de la centrale
        /// <summary>
        /// Set by the CalculerCRC overrides. The loaders read it back as two bytes, CRC / 256 and
        /// then the low byte, and append them to a frame before its closing 03.
        /// </summary>
        protected Int32 CRC;
        /// <summary>
        /// Hex text of the last frame sent or received. TrameEmise and TrameReçue expose it to the
        /// onTrameEmise and onTrameReçue handlers.
        /// </summary>
        protected string ctlTrameEmise;
        protected string ctlTrameReçue;
        /// <summary>
        /// SetTrameEmise appends this after the bytes of commande when it builds the sent-frame
        /// text.
        /// </summary>
        protected Byte ETX;
        /// <summary>
        /// statut de la centrale
        /// </summary>
        protected StatutCentrale statutCentrale; // Statut de la centrale            
        
        // ChargerLoaderInOut()
        //Temporaire dans le test

        protected TypeCentrale typeCentrale;

        // Paramétres centrale
        // ImageF, idem Image A sinon
        protected Byte[] imageEntête;
        protected int versioncentrale;
        protected int numéroSérie;
        protected byte versionMapping;
        protected int nombreEvènementsBase = 0;
        protected int compteurEvènementsBase = 0;
        protected int nombreEvènementsJBBase = 0;
        protected int compteurEvènementsJBBase = 0;
        /// <summary>
        /// Images come in pairs. The future ones are set from the database through the
        /// SetImageFuture methods. The actual ones are copies made by MettreAJourImage,
        /// MettreAJourImageSPI and MettreAjourImageRésiduelle, which also write them to
        /// fichierImage, fichierImageSPI and fichierImageRésiduelle.
        /// </summary>
        protected Byte[] imageActuelle;
        protected Byte[] imageFuture;
        protected Byte[] imageActuelleSPI;
        protected Byte[] imageFutureSPI;
        protected Byte[] imageFutureRésiduelle;
        protected Byte[] imageActuelleRésiduelle;
        /// <summary>
        /// While this is true, Travailler tries MettreAJourCentrale on each Nominal pass and both
        /// command-sending branches stay closed. It is cleared only when MettreAJourCentrale
        /// returns true.
        /// </summary>
        protected bool demandeCréationImage = false;
        protected string fichierImage;
        protected string fichierImageSPI;
        protected string fichierImageRésiduelle;
        /// <summary>
        /// jeu d'enregistrement renseigné dans la table commande de la Base de données
        /// </summary>
        protected DataSet dsCommandes;
        /// <summary>
        /// une ligne de commande
        /// </summary>
        protected DataRow drCommande;
        /// <summary>
        /// Status byte that Travailler reads from register 0x27 before EnvoyerCommandes decides on
        /// a checked row. A value of 2 keeps the row for resending. EnvoyerCommandes resets it to 0
        /// after each decision.
        /// </summary>
        protected int statutDernièreCommande = 0;
        protected int dernierIndexCommande = 0;        
        /// <summary>
        /// vaut true à partir du moment ou demande est faitre une initialisation à la centrale
        /// </summary>
        protected bool estInitialisationDemandée = false;
        protected bool demandeEnrôlement = false;
        protected bool demandeEnrôlementBioVein = false;
        protected string commandeEnrôlement = "";
        protected string commandeEnrôlementBioVein = "";
        
        /// <summary>
        /// Variable permettant de savoir si on peut envoyé une commande en fonction de si c'est le cas ou pas.
        /// </summary>
        public bool EstTailleRéponseDéterminée = false;
        /// <summary>
        /// Pour vérifier le statut de la dernière commande Badge, groupe, césure
        /// </summary>
        protected bool VérifierStatutCommande = false;
        /// <summary>
        /// Vaut true lorsqu'un dongle a été détecté
        /// </summary>
        protected bool estDongleDétecté = false;
        protected bool travailHorsConnexion = false;
        public int VersionMinimale = 0;
        protected int flagModif = 0;
        public bool RazAPBBadge = false;
        public bool RazAPBGroupe = false;
        public bool RazAPBCentrale=false;
        public long argumentRazAPB = 0;
        /// <summary>
        /// Counts how many times the current checked row has been kept and resent. When it reaches
        /// 3, the next decision drops the row whatever the status, so a row that keeps reporting 2
        /// is sent four times in all. It is reset to 0 whenever a row is removed.
        /// </summary>
        protected int compteurCommandeEchec = 0;
        protected bool ouvertureImpulsionnelle = false;
        public bool EstCréationImangeEnCours=false;
        // Nécessaire pour une centrale en mode MAJ pour s'assurer quelle hui bien prise en compte par la centrale
        protected int itérationPourInitialisation = 0;
        /// <summary>
        /// Tells Travailler that the command queue is being worked on. It is set after a row is
        /// sent, cleared when a row is removed, and set again if rows remain. While it is true, the
        /// command branch of Travailler calls EnvoyerCommandes and ends the pass before the later
        /// jobs.
        /// </summary>
        protected bool estCommandeCentraleEnCours = false;
        public bool ForcerProgrammation;
        public bool DemandeUpgrade;
        public bool DemandeUpgradeIO;
        /// <summary>
        /// Last programming state that the two loaders raised through onStatutProgrammationChange.
        /// </summary>
        protected TypeProgrammation EnProgrammation;
        public int LecteurTrait;
        public int adresseCarte;
        public int CodeInstallateur;
        public bool DemandeTestCartes;
        public bool DemandeMiseAJourMotDePasse = false;
        public int LecteurProgrammation;
        public bool EstCarteEntréeEnProgrammation;
        public bool EstHeureSystèmeChangée;
        public StatutCentrale StatutPrécédent;

        protected string répertoireConfig = "C:\\eden_config\\";

        /// <summary>
        /// reponse is passed by ref to Réseau.EmettreTrame and decoded in place by Communiquer.
        /// Each caller must read its fields right after its own exchange, because the next exchange
        /// overwrites them.
        /// </summary>
        protected ArrayList commande = new ArrayList();
        protected ArrayList trameEmise = new ArrayList();
        protected ArrayList reponse = new ArrayList();
        /// <summary>
        /// Reader masks waiting to be merged into flagModif, one per Travailler pass.
        /// </summary>
        protected List<int> commandeInitialisationLecteur = new List<int>();
        /// <summary>
        /// Pending APB recycle requests. Travailler sends them all in one Nominal pass and then
        /// replaces the list, whether or not each send succeeded.
        /// </summary>
        protected List<RazApb> demandesRemiseEnCycle = new List<RazApb>();
        /// <summary>
        /// Hex bytes queued by CommandeOuvertureImpulsionnelle. Only the head of the list is sent
        /// on each pass.
        /// </summary>
        protected List<String> commandesOuvertureImpulsionnelle = new List<string>();
        

        /// <summary>
        /// One APB recycle request. The type is sent as one byte next to the argument, whose byte
        /// width depends on the controller family. AjouterDemandeRemiseEnCycle fills only the type
        /// and the argument.
        /// </summary>
        protected struct RazApb
        {
            public TrazApb TypeDeRemiseEncycle;
            public long argument;
            public long AdresseBadge;
        }

        /// <summary>
        /// One output request. Travailler sends sortie, état and tempo, each cast to a byte;
        /// centrale is stored but is not part of the payload.
        /// </summary>
        protected struct Sortie
        {
            public int centrale, sortie, état, tempo;
        }
        protected List<Sortie> CollectionSortie = new List<Sortie>();

        /// <summary>
        /// Firmware paths that ChargerLoader reads through Firmware: FileToLoad for the controller
        /// and for I/O cards, FileToLoadLecteur for a reader. ChargerLoader replaces FileToLoad
        /// with "0" when its final failure check fails.
        /// </summary>
        public string FileToLoad = "";
        public string FileToLoadLecteur = "";

        /// <summary>
        /// Four password bytes compared after a reconnect in the MotPasseIncorrect branch: against
        /// reply bytes 16 to 19 on C1P2FX and BioVein, and 18 to 21 on C4Plus.
        /// </summary>
        public byte[] MotDePasseCentrale = new byte[4];
        /// <summary>
        /// Column 0 is a pending-write flag (1 means write) and column 1 holds the value. For
        /// C1P2FX and BioVein, Travailler writes each flagged counter as four bytes at 0x30 + 4 *
        /// i, clearing the flag first; counter 5 goes to 0x44.
        /// </summary>
        public int[,] Compteurs = new int[32, 2];
        /// <summary>
        /// Request to read the 32 counters back. It stays set until a full read succeeds, so a
        /// failed read is tried again on the next pass.
        /// </summary>
        public bool RelectureCompteurs=false;
        public bool ApprentissageTypeLecteur = false;
        public byte LecteurApprentissage;
        public byte TypeLecteurApprentissage;
        public string ChaineApprentissageTypeLecteur = "";

        // En MAJ, la présence du background Worker permet en d'enovyer des avec Background worker permet de rendre la main pendant 
        // que le traitement s'effectue, par contre nécessaire de vérifier avant d'envoyer une commande que celle ci est traitée. sinon
        // il se produit un bug qui fait que la commande est envoyer plusieurs fois.
        public bool PrêtePourEnvoiCommandes = true;
        /// <summary>
        /// Static, so one value is shared by every Centrale. Travailler sleeps this many
        /// milliseconds at the start of each pass, 20 by default.
        /// </summary>
        public static int PauseInterTrame = 20;

        #endregion

        #region Constructeurs

        /// <summary>
        /// Constructeur hérité de Communication vide pour le boulot en mode MAJ
        /// </summary>
        private Centrale() {}

        /// <summary>
        /// imageEntête is left null here, yet Travailler reads its Length first thing, so
        /// ImageEntête must be assigned before the first pass. An empty array is then replaced with
        /// 16 zero bytes.
        /// </summary>
        public Centrale(Réseau réseau, int adresseCentrale, int numéroCentrale) 
        {
            this.réseau = réseau;
            this.adresseCentrale = adresseCentrale;
            this.numéroCentrale = numéroCentrale;             
        }
        #endregion

        #region Méthodes

        /// <summary>
        /// Cette méthode mets à jour l'Image Résiduelle Future de la centrale en cours.
        /// </summary>
        public void SetImageFuture(byte[] imageFutureBdd)
        {
            // Calcul de l'image future à partir de l'image actuelle            
            imageFuture = new Byte[imageFutureBdd.Length];
            // The array is copied into a new buffer, so later changes made by the caller do not
            // reach imageFuture. A null argument throws when Length is read.
            imageFutureBdd.CopyTo(imageFuture, 0);
        }

        /// <summary>
        /// Cette méthode mets à jour l'Image Future SPI de la centrale en cours.
        /// </summary>
        public void SetImageFutureSPI(byte[] imageFutureSPIBdd)
        {
            // Same copy rule for the SPI image, which only the C1P2FX and BioVein image step in
            // Travailler commits.
            this.imageFutureSPI = new Byte[imageFutureSPIBdd.Length];
            imageFutureSPIBdd.CopyTo(this.imageFutureSPI, 0);
        }

        /// <summary>
        /// Cette méthode met à jour l'image Future Résiduelle de la centrale en cours.
        /// </summary>
        public void SetImageFutureRésiduelle(byte[] imageFutureRésiduelleBdd)
        {          
            // Same copy rule for the residual image, which Travailler commits only for
            // TypeCentrale.C4PlusFX.
            this.imageFutureRésiduelle = new Byte[imageFutureRésiduelleBdd.Length];
            imageFutureRésiduelleBdd.CopyTo(this.imageFutureRésiduelle, 0);
        }       

        /// <summary>
        /// Permet d'ajouter une demande de remise en cycle des APB.
        /// </summary>
        public void AjouterDemandeRemiseEnCycle(TrazApb typeDemande, long valeur)
        {
            // Requests are only queued here; nothing is sent until a Travailler pass finds the
            // controller Nominal.
            RazApb Demande = new RazApb();
            Demande.TypeDeRemiseEncycle = typeDemande;
            Demande.argument = valeur;

            demandesRemiseEnCycle.Add(Demande);
        }

        public void AjouterSortie(int centrale, int sortie, int état)
        {
            // Shorthand for an output change with a zero delay byte.
            AjouterSortie(centrale, sortie, état, 0);
        }

        public void AjouterSortie(int centrale, int sortie, int état, int tempo)
        {
            // Queued like the APB requests. Travailler clears the whole list and sends it once the
            // controller is neither Déconnectée nor RéseauIndisponible.
            Sortie uneSortie = new Sortie();
            uneSortie.centrale = centrale;
            uneSortie.sortie = sortie;
            uneSortie.état = état;
            uneSortie.tempo = tempo; 
            CollectionSortie.Add(uneSortie);
        }

        /// <summary>
        /// Méthode qui envoie les commandes de mise à jour APB en attente sur la centrale.
        /// </summary>
        public virtual void EnvoyerCommandes()
        {  
            // Works in two calls per row. A call with no current row sends the head row of
            // Tables[0] and keeps it in drCommande; the next call decides whether that row is
            // done. Nothing happens while an initialisation is pending or unfinished, or when the
            // table is empty. dsCommandes must not be null.
            if (estInitialisationDemandée || this.itérationPourInitialisation > 0 || this.dsCommandes.Tables[0].Rows.Count == 0)
            {
                return;
            }
            else
            {
                string trame = "";
                
                string commande;
                Int32 type;
                Int64 badge;
                Int32 nombreBadge;
                Int32 adresseCode;
                Int32 adresseEmpreinte;
                byte[] empreinte;
                String hexEmpreinte;
                Int32 j, k;
                Byte[] empreinteBV;
                String hexEmpreinteBV, hexNombreBadge;
                Int32 x,y;

                // A current row that has been detached or deleted counts as no row, so the head of
                // the table is sent instead.
                if (this.drCommande != null && this.drCommande.RowState != DataRowState.Detached && this.drCommande.RowState != DataRowState.Deleted)
                {
                    // The current row is dropped when statuses are not being checked, or when the
                    // last status is not 2, or on the third consecutive failed check. Otherwise
                    // the same row is kept, counted as one more failure and sent again on the next
                    // call.
                    if ((this.VérifierStatutCommande && (statutDernièreCommande != 2 || this.compteurCommandeEchec == 3)) || !this.VérifierStatutCommande)
                    {
                        this.dernierIndexCommande = int.Parse(this.drCommande["IndexCommande"].ToString());
                        this.dsCommandes.Tables[0].Rows.Remove(drCommande);
                        this.drCommande = null;
                        this.estCommandeCentraleEnCours = false;
                        DéclencherOnCommandeEmise();
                        compteurCommandeEchec = 0;
                    }
                    else
                    {
                        compteurCommandeEchec++;
                        this.drCommande = null;
                    }

                    // After a checked command, one zero byte is written with opcode 0x01 at
                    // address 39. That is register 0x27, the same register Travailler reads the
                    // status from.
                    if (VérifierStatutCommande)
                    {
                        VérifierStatutCommande = false;
                        Communiquer(0x01, 39, 0x00.ToString("x02"), 0x01, 0x03);
                    }
                    this.statutDernièreCommande = 0;
                    // When rows remain, the flag stays set so Travailler keeps calling this
                    // method. An empty table puts the controller back to Nominal.
                    if (this.dsCommandes.Tables[0].Rows.Count > 0)
                    {
                        this.estCommandeCentraleEnCours = true;
                    }
                    else
                    {
                        this.statutCentrale = StatutCentrale.Nominal;
                        this.DéclencherOnStatutChange();
                    }
                    return;
                }
                else
                {
                    // Commands are always taken from the head of the table. A row leaves the table
                    // only on a later call, after the status rule above has been applied; a send
                    // that fails lets the row go, so the next call sends it again.
                    this.drCommande = this.dsCommandes.Tables[0].Rows[0];
                    // The command text is sent as the hex of its default-code-page bytes. Half its
                    // length is the byte count used by types 1, 3 and 6.
                    commande = "";
                    foreach (byte b in System.Text.Encoding.Default.GetBytes(drCommande["commande"].ToString()))
                    {
                        commande += b.ToString("x02");
                    }
                    type = int.Parse(drCommande["typeCommande"].ToString());
                    // badge and nombreBadge must parse as numbers. A bad value throws
                    // FormatException after drCommande has already been set.
                    badge = long.Parse(drCommande["badge"].ToString());
                    nombreBadge = int.Parse(drCommande["nombreBadge"].ToString());


                    // Two flash layouts. For C1P2FX and Genius, adresseCode is 23 * 4096 + 2608 =
                    // 96816 and adresseEmpreinte is 96432; for the others they are 100224 and
                    // 99840. In both layouts the fingerprint area starts 384 bytes, three 128-byte
                    // blocks, before the command area.
                    if (this.typeCentrale == TypeCentrale.C1P2FX || this.typeCentrale == TypeCentrale.Genius )
                    {
                        adresseCode = 23 * 4096 + 2608;
                        adresseEmpreinte = 23 * 4096 + 2224;
                    }
                    else
                    {
                        adresseCode = 24 * 4096 + 1920;
                        adresseEmpreinte = 24 * 4096 + 1536;
                    }

                    // An unlisted type, or type 6 or 7 below its version gate, sends nothing but
                    // still marks the row as in progress, so the next call removes it unsent.
                    switch (type)
                    {
                        case 1:
                            if (!Communiquer(0x0B, adresseCode, commande, (byte)(commande.Length / 2), 3)) { this.drCommande = null; return; }
                            break;
                        case 3:
                            // && binds tighter than ||, so this reads as (C1P2FX with version 34
                            // or more) or C4PlusFX4_0 or Genius. Those use opcode 0x18 at address
                            // 0; the rest use the plain code write.
                            if (typeCentrale == TypeCentrale.C1P2FX && this.versioncentrale >= 34 || this.typeCentrale == TypeCentrale.C4PlusFX4_0 || this.typeCentrale == TypeCentrale.Genius)
                            {
                                if (!Communiquer(0x18, 0, commande, (byte)(commande.Length / 2), 3)) { this.drCommande = null; return; }
                            }
                            else
                            {
                                if (!Communiquer(0x0B, adresseCode, commande, (byte)(commande.Length / 2), 3)) { this.drCommande = null; return; }
                            }
                            break;
                        case 2:
                            // Payload of 7 bytes: type (1), badge (4, as eight hex digits) and
                            // count (2). Type 2, badge 0x12345678 and 3 badges give "02"
                            // "12345678" "0003".
                            if (!Communiquer(0x0B, adresseCode, type.ToString("x02") + badge.ToString("x08") + nombreBadge.ToString("x04"),
                                0x07, 0x03)) { this.drCommande = null; return; }
                            break;
                        // Checked command. The fingerprint is written first, in three 128-byte
                        // blocks with opcode 0x05, and then a 6-byte code write whose last byte is
                        // 02 follows.
                        case 4:
                            this.VérifierStatutCommande = true;
                            empreinte = System.Text.Encoding.Default.GetBytes(drCommande["Empreinte1"].ToString());
                            // A fingerprint over 384 bytes returns without sending and with
                            // drCommande still set, so the next call goes straight to the status
                            // decision above.
                            if (empreinte.Length > 384)
                            {
                                return;
                            }
                            else
                            {
                                hexEmpreinte = "";
                                for (j = 0; j < empreinte.Length; j++)
                                {
                                    hexEmpreinte += empreinte[j].ToString("x02");
                                }
                                // Appending the int 0 adds the character "0", padding the text to
                                // 768 hex digits, which is 384 bytes. A 300-byte fingerprint gives
                                // 600 digits plus 168 zeros.
                                for (; hexEmpreinte.Length < 768; ) hexEmpreinte += 0;
                            }
                            // Block k covers hex digits k * 256 to k * 256 + 255 and goes to
                            // adresseEmpreinte + k * 128, so the three writes fill 384 contiguous
                            // bytes.
                            for (k = 0; k < 3; k++)
                            {
                                trame = hexEmpreinte.Substring(k * 256, 256);
                                if (!Communiquer(0x05, adresseEmpreinte + k * 128, trame, 0x80, 0x03)) { this.drCommande = null; return; }
                            }
                            if (!Communiquer(0x0B, adresseCode, type.ToString("x02") + badge.ToString("x08") + 0x02.ToString("x02"), 0x06, 0x03)) { this.drCommande = null; return; }
                            break;
                        // Types 5 and 12 send only the type and the badge, 5 bytes, and ask for a
                        // status check.
                        case 5:
                        case 12:
                            this.VérifierStatutCommande = true;
                            if (!Communiquer(0x0B, adresseCode, type.ToString("x02") + badge.ToString("x08"), 0x05, 0x03)) { this.drCommande = null; return; }
                            break;
                        case 6:
                            // Unlike type 3, this gate requires C1P2FX version strictly above 34.
                            // The payload is the type, the badge and the command bytes, so its
                            // length is the command length plus 5.
                            if (typeCentrale == TypeCentrale.C1P2FX && this.versioncentrale > 34 || this.typeCentrale == TypeCentrale.C4PlusFX4_0 || this.typeCentrale == TypeCentrale.Genius)
                            {
                                this.VérifierStatutCommande = true;
                                if (!Communiquer(0x0B, adresseCode, type.ToString("x02") + badge.ToString("x08") + commande,
                                    (byte)(commande.Length / 2 + 0x05), 0x03)) { this.drCommande = null; return; }
                            }
                            break;
                        case 7:
                            if (typeCentrale == TypeCentrale.C1P2FX && this.versioncentrale > 34 || this.typeCentrale == TypeCentrale.C4PlusFX4_0 || this.typeCentrale == TypeCentrale.Genius)
                            {
                                this.VérifierStatutCommande = true;
                                if (!Communiquer(0x0B, adresseCode, type.ToString("x02") + badge.ToString("x08"), 0x05, 0x03)) { this.drCommande = null; return; }
                            }
                            break;
                        // BioVein template write: up to 400 bytes, padded to 800 hex digits, are
                        // sent as three 128-byte blocks plus a 16-byte tail at offset 384. A
                        // 6-byte code write ending with the two-digit badge count follows.
                        case 8:                            
                            this.VérifierStatutCommande = true;                            
                            if (this.typeCentrale == TypeCentrale.C4PlusFX4_0)
                            {
                                adresseEmpreinte = 0x1E96C0;
                            }
                            else
                            {
                                adresseEmpreinte = 0x1E39A0;
                            }
                            empreinteBV = new Byte[400];
                            hexNombreBadge = "0" + this.drCommande["NombreBadge"];           
                         
                            // A NombreBadge of 2 selects the second template column; any other
                            // value selects the first. The same count, prefixed with "0", ends the
                            // code write, so 1 becomes "01".
                            if (int.Parse(drCommande["NombreBadge"].ToString()) == 2)
                            {
                                empreinteBV = System.Text.Encoding.Default.GetBytes(drCommande["EmpreinteBioVein2"].ToString());
                            }
                            else
                            {
                                empreinteBV = System.Text.Encoding.Default.GetBytes(drCommande["EmpreinteBioVein1"].ToString());
                            }
                            hexEmpreinteBV = "";

                            // Gate for templates: C1P2FX above version 35, C4PlusFX4_0 or Genius.
                            // Otherwise nothing is written, and the checked row goes to the status
                            // decision on the next call.
                            if (this.typeCentrale == TypeCentrale.C1P2FX && this.versioncentrale > 35 || this.typeCentrale == TypeCentrale.C4PlusFX4_0 || this.typeCentrale == TypeCentrale.Genius)
                            {
                                if (empreinteBV.Length > 400)
                                {
                                    return;
                                }
                                else
                                {
                                    for (x = 0; x < empreinteBV.Length; x++)
                                    {
                                        hexEmpreinteBV += empreinteBV[x].ToString("x02");
                                    }
                                    for (; hexEmpreinteBV.Length < 800; ) hexEmpreinteBV += 0;
                                }
                                for (y = 0; y < 3; y++)
                                {
                                    trame = hexEmpreinteBV.Substring(y * 256, 256);
                                    if (!Communiquer(0x05, adresseEmpreinte + y * 128, trame, 0x80, 0x03)) { this.drCommande = null; return; }
                                }
                                // Hex digits 768 to 799 hold template bytes 384 to 399, the tail
                                // written at offset 384.
                                trame = hexEmpreinteBV.Substring(768, 32);
                                if (!Communiquer(0x05, adresseEmpreinte + 384, trame, 0x10, 0x03)) { this.drCommande = null; return; }
                                if (!Communiquer(0x0B, adresseCode, type.ToString("x02") + badge.ToString("x08") + hexNombreBadge, 0x06, 0x03)) { this.drCommande = null; return; }
                            }
                            break;
                    }

                    this.estCommandeCentraleEnCours = true;
                }
            }
        }

        /// <summary>
        /// Commits the future image: imageFuture is copied into a fresh imageActuelle, which then
        /// overwrites fichierImage (FileMode.Create truncates any older file). Travailler calls
        /// this only after MettreAJourCentrale has returned true. imageFuture and fichierImage must
        /// be set.
        /// </summary>
        protected void MettreAJourImage()
        {
            imageActuelle = new Byte[imageFuture.Length];
            imageFuture.CopyTo(imageActuelle,0);
            FileStream file = new FileStream(this.fichierImage, FileMode.Create, FileAccess.Write);
            file.Write(imageActuelle, 0, imageActuelle.Length);
            file.Close();
        }

        /// <summary>
        /// Same commit for the SPI image into fichierImageSPI. imageFutureSPI must already have
        /// been set through SetImageFutureSPI.
        /// </summary>
        protected void MettreAJourImageSPI()
        {
            this.imageActuelleSPI = new Byte[this.imageFutureSPI.Length];
            this.imageFutureSPI.CopyTo(this.imageActuelleSPI, 0);
            FileStream file = new FileStream(this.fichierImageSPI, FileMode.Create, FileAccess.Write);
            file.Write(this.imageActuelleSPI, 0, this.imageActuelleSPI.Length);
            file.Close();
        }

        /// <summary>
        /// Same commit for the residual image into fichierImageRésiduelle. imageFutureRésiduelle
        /// must already have been set.
        /// </summary>
        protected void MettreAjourImageRésiduelle()
        {
            this.imageActuelleRésiduelle = new Byte[this.imageFutureRésiduelle.Length];
            this.imageFutureRésiduelle.CopyTo(this.imageActuelleRésiduelle, 0);
            FileStream file = new FileStream(this.fichierImageRésiduelle, FileMode.Create, FileAccess.Write);
            file.Write(this.imageActuelleRésiduelle, 0, this.imageActuelleRésiduelle.Length);
            file.Close();
        }

        // Property DemandeCréationImage
        public bool DemandeCréationImage { set { demandeCréationImage = value; } }
        // Property NombreEvènementsBase
        public int NombreEvènementsBase { get { return nombreEvènementsBase; } set { nombreEvènementsBase = value; } }
        // Property CompteurEvènementsBase
        public int CompteurEvènementsBase { get { return compteurEvènementsBase; } set { compteurEvènementsBase = value; } }
        // Property NuméroSérie
        public int NuméroSérie { get { return numéroSérie; } }
        // Property ImageEntête
        public string GetImageEntête()
        {
            // Decodes the header bytes with the system default code page. imageEntête must not be
            // null.
            return System.Text.Encoding.Default.GetString(this.imageEntête);
        }
        public Byte[] ImageEntête { set { imageEntête = value; } }
        // Property StatutCentrale
        public StatutCentrale StatutCentrale { get { return statutCentrale; } set { statutCentrale = value; } }
        // Property reseau
        public Réseau Réseau { get { return réseau; } set { réseau = value; } }
        // Property NumeroCentrale
        public Int32 NuméroCentrale { get { return numéroCentrale; } }
        // Property TrameEmise  CtrlTRameEmise
        public string TrameEmise { get { return ctlTrameEmise; } }
        // Property TrameReçue   CtrlTrameReçue
        public string TrameReçue { get { return ctlTrameReçue; } }
        


        /// <summary>
        /// Méthode qui retourne à partir des réponses le contenu de la variable CtrlTrameRecue
        /// </summary>
        protected void SetTrameReçue()
        {
            // Received bytes are shown as uppercase hex pairs, each followed by a space, for
            // example "05 0A ". An empty reply gives a no-answer message naming the controller
            // address and the network.
            ctlTrameReçue = "";
            if (reponse.Count != 0)
            {
                foreach (byte b in reponse)
                {
                    ctlTrameReçue += b.ToString("X02") + " ";
                }
            }
            else
            {
                ctlTrameReçue = "Centrale adresse " + this.adresseCentrale + " sur " + this.réseau.NomRéseau + " : Pas de réponse.";
            }
            // Each frame is also written to the console with the time and the milliseconds: "<"
            // marks received frames and ">" marks sent ones.
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " " + DateTime.Now.Millisecond + " < " + ctlTrameReçue);
        }

        /// <summary>
        /// Méthode qui retourne à partir des commandes à émettre le contenu de la variable ctlTrameEmise
        /// </summary>
        protected void SetTrameEmise()
        {
            // Builds the same kind of text from the bytes in commande and ends it with ETX, with
            // no trailing space.
            ctlTrameEmise = "";
            foreach (byte b in commande)
            {
                ctlTrameEmise += b.ToString("X02") + " ";                       
            }
            ctlTrameEmise += ETX.ToString("X02");
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " " + DateTime.Now.Millisecond + " > " + ctlTrameEmise);
        }

        /// <summary>
        /// Méthode permettant de coder la trame
        /// </summary>        
        /// <param name="cmd">Trame à coder</param>
        protected void CoderTrame(ref ArrayList cmd)
        {
            // XOR key schedule. Starting at 7 and doubling, the keys run 7, 14, 28, 56, 112; the
            // next doubling reaches 224 and resets to 7, so the pattern repeats every five bytes.
            // Index 0 is never changed. XOR is its own inverse, so the same pass encodes or
            // decodes; byte 0x41 at index 1 becomes 0x46.
            Byte codage = 7;
            for (Int32 i = 1; i < cmd.Count; i++)
            {
                cmd[i] = (byte)(codage ^ (byte)cmd[i]);
                codage *= 2;
                if (codage == 224) codage = 7;
            }
        }

        /// <summary>
        /// Returns true on a length mismatch or at the first differing byte, and false when both
        /// arrays match. Neither array may be null.
        /// </summary>
        protected bool sontTramesDifférentes(byte[] trame1, byte[] trame2)
        {
            
            if (trame1.Length != trame2.Length)
            {
                return true;
            }
            for (int i = 0; i < trame1.Length; i++)
            {
                if (trame1[i] != trame2[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// méthode qui charge l'upgrade (fichier texte) du PathFile en flash
        /// pour la programmation de la centrale en usine.
        /// </summary>        
        /// <returns>Argument si réussite</returns>
        protected bool ChargerLoader(string PathFile)
        {
            // Controller load with no reader: LecteurTrait and lecteur are 0, so the file read is
            // FileToLoad.
            return ChargerLoader(PathFile, 0, 0);
        }

        /// <summary>
        /// Flashes firmware line by line. First it decides whether the target accepts programming:
        /// by forcing, by a reader request through opcode 0x0C, or by a header write with 0xA0 or
        /// 0xA4 whose reply flag must be 1. Each line of the file is then sent until it is
        /// acknowledged or its retry budget runs out. Returns false on timeout, refusal or
        /// exception.
        /// </summary>
        protected bool ChargerLoader(string PathFile, int LecteurTrait, int lecteur)
        {
            bool Traité = false;
            string trame = "";
            string lastChaîne = "";
            int maxo;
            Boolean recommence;
            Boolean lblnTerminer = false;
            bool lblnTentative = false;
            bool lblnContinuer = false;
            int pourcentage = 0;
            int dernierPourcentage = 0;
            int tMaxBoucle = 0;
            int compteur = 0;

            try
            {
                this.EnProgrammation = TypeProgrammation.ProgrammationEnAttente;
                onStatutProgrammationChange(this, this.EnProgrammation);

                // Forcing skips the acceptance check entirely, and it also enlarges each line's
                // first retry budget below.
                if (this.ForcerProgrammation)
                {
                    // Ce test est inutile si l'on force          
                    Traité = true;
                }
                else if (LecteurTrait != 0)
                {
                    // Demande de programmation d'un lecteur
                    trame = "040D" + ((byte)(LecteurTrait / 65536 & 255)).ToString("x02") + ((byte)(LecteurTrait / 256 & 255)).ToString("x02") + ((byte)(LecteurTrait)).ToString("x02") + "0000";
                    // The reader request is "040D", then the three bytes of LecteurTrait high byte
                    // first, then "0000"; LecteurTrait 0x012345 gives "040D0123450000". The CRC is
                    // appended high byte first, followed by 03.
                    this.CalculerCRC(trame);
                    trame += ((byte)(this.CRC / 256)).ToString("x02") + ((byte)(this.CRC)).ToString("x02") + "03";
                    Traité = Communiquer(0x0C, this.adresseCentrale, trame, (byte)(trame.Length / 2), 3);
                    // An empty reply refuses programming even when Communiquer reported success.
                    if (this.reponse.Count == 0)
                    {
                        Traité = false;
                    }
                }
                else
                {
                    // The header write uses header bytes 4 to 7 on C1P2FX and BioVein and bytes 8
                    // to 11 elsewhere. Opcode 0xA4 is used only for C4PlusFX at version 53 or
                    // more.
                    if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                    {
                        this.Communiquer(0xA0, this.adresseCentrale, this.imageEntête[4].ToString("x02") +
                            this.imageEntête[5].ToString("x02") + this.imageEntête[6].ToString("x02") +
                            this.imageEntête[7].ToString("x02"), 0x04, 0x03);
                    }
                    //attention pour les C4Plus et C4PlusIO, les 8 premiers bytes sont utilisés pour les datas
                    else if (this.typeCentrale == TypeCentrale.C4PlusFX && this.versioncentrale >= 53)
                    {
                        this.Communiquer(0xA4, this.adresseCentrale, this.imageEntête[8].ToString("x02") +
                            this.imageEntête[9].ToString("x02") + this.imageEntête[10].ToString("x02") +
                            this.imageEntête[11].ToString("x02"), 0x04, 0x03);
                    }
                    else
                    {
                        this.Communiquer(0xA0, this.adresseCentrale, this.imageEntête[8].ToString("x02") +
                            this.imageEntête[9].ToString("x02") + this.imageEntête[10].ToString("x02") +
                            this.imageEntête[11].ToString("x02"), 0x04, 0x03);
                    }

                    // Mise à jour de l'information sur le masque de programmation 
                    if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                    {
                        // The acceptance flag sits at reply index 8 on C1P2FX and BioVein and at
                        // index 6 elsewhere; only 0x01 means accepted.
                        if ((byte)this.reponse[8] == 0x01)
                        {
                            Traité = true;
                        }
                        else
                        {
                            Traité = false;
                        }
                    }
                    else if ((byte)this.reponse[6] == 0x01)
                    {
                        Traité = true;
                    }
                    else
                    {
                        Traité = false;
                    }

                    // En Ip, prendre en compte l'enregistrement depuis le temps d'initialisation
                    if (this.réseau.TypeRéseau == TypeRéseau.IP)
                    {
                        // On IP the load waits 5 s after the acceptance exchange before going on.
                        System.Threading.Thread.Sleep(5000);
                    }

                    // Second attempt after a refusal: read 4 bytes (at 0x04 or 0x08 depending on
                    // the family), send them back with the header opcode, and test the flag again.
                    // In this attempt the C4PlusFX version threshold for 0xA4 is 64.
                    if (!Traité)
                    {
                        if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                        {
                            this.Communiquer(0x00, 0x04, "", 0x04, 0x03);
                            trame = ((byte)this.reponse[8]).ToString("x02") + ((byte)this.reponse[9]).ToString("x02") +
                                ((byte)this.reponse[10]).ToString("x02") + ((byte)this.reponse[11]).ToString("x02");
                        }
                        else
                        {
                            this.Communiquer(0x00, 0x08, "", 0x04, 0x03);
                            trame = ((byte)this.reponse[6]).ToString("x02") + ((byte)this.reponse[7]).ToString("x02") +
                                ((byte)this.reponse[8]).ToString("x02") + ((byte)this.reponse[9]).ToString("x02");
                        }
                        if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                        {
                            Communiquer(0xA0, this.adresseCentrale, trame, 0x04, 0x03);
                        }
                        else if (this.typeCentrale == TypeCentrale.C4PlusFX && this.versioncentrale >= 64)
                        {
                            Communiquer(0xA4, this.adresseCentrale, trame, 0x04, 0x03);
                        }
                        else
                        {
                            Communiquer(0xA0, this.adresseCentrale, trame, 0x04, 0x03);
                        }

                        if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                        {
                            if ((byte)this.reponse[8] == 0x01)
                            {
                                Traité = true;
                            }
                            else
                            {
                                Traité = false;
                            }
                        }
                        else if ((byte)this.reponse[6] == 0x01)
                        {
                            Traité = true;
                        }
                        else
                        {
                            Traité = false;
                        }

                        // En Ip, prendre en compte l'enregistrement depuis le temps d'initialisation
                        if (this.réseau.TypeRéseau == TypeRéseau.IP)
                        {
                            System.Threading.Thread.Sleep(5000);
                        }
                    }
                }

                // A refused programming request skips the line loop. compteur and tMaxBoucle are
                // then both 0, so the check after the loop reports failure and returns false.
                if (Traité)
                {
                    // Envoi des trames du fichier .txt
                    onProgrammationProgress(this, pourcentage);

                    Firmware firmware;
                    if (LecteurTrait == 0)
                    {
                        firmware = new Firmware(this.FileToLoad);
                    }
                    else
                    {
                        firmware = new Firmware(this.FileToLoadLecteur);
                    }
                    maxo = firmware.getMaxo();
                    int compteurLigne = 1;
                    DataTable dtChaines = firmware.getChaineEtIndex().Tables[0];
                    foreach (DataRow dr in dtChaines.Rows)
                    {
                        if (dr["chaine"] != null)
                            trame = dr["chaine"].ToString();

                        // Reset for every line, so in forced mode each line starts with the large
                        // budget until some reply arrives.
                        recommence = true;
                        lblnTerminer = false;

                        while (!lblnTerminer)
                        {

                            //Gestion de la temporisation
                            if (réseau.TypeRéseau == TypeRéseau.Modem)
                            {

                                // Attempt budget for each round: 5 on a modem and 3 otherwise,
                                // plus 300 in forced mode while recommence is true. A forced modem
                                // load therefore starts each line with 305 attempts.
                                tMaxBoucle = 5 + (this.ForcerProgrammation && recommence != false ? 300 : 0);
                            }
                            else
                            {
                                tMaxBoucle = 3 + (this.ForcerProgrammation && recommence != false ? 300 : 0);
                            }

                            compteur = 0;

                            if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                            {
                                // On IP, C1P2FX and BioVein get a budget of 50 only for the first
                                // round of the whole load; lblnTentative stays true afterwards.
                                if (réseau is Réseau_IP && !lblnTentative)
                                {
                                    tMaxBoucle = 50;
                                    lblnTentative = true;
                                }
                            }

                            do
                            {
                                // Reader path: the line text goes out as hex through Communiquer
                                // with opcode 0x0C, and one successful exchange finishes the line.
                                if (LecteurTrait != 0)
                                {
                                    // Remise en forme de la trame
                                    byte[] datas = System.Text.Encoding.Default.GetBytes(trame);
                                    string trameHex = "";
                                    foreach (byte b in datas)
                                    {
                                        trameHex += b.ToString("x02");
                                    }
                                    if (Communiquer(0x0C, this.adresseCentrale, trameHex, (byte)(trameHex.Length / 2), 3))
                                    {
                                        pourcentage = (compteurLigne) * 100 / maxo;
                                        compteurLigne += 1;
                                        if (pourcentage != dernierPourcentage)
                                        {
                                            onProgrammationLecteurProgress(lecteur, pourcentage);
                                            dernierPourcentage = pourcentage;
                                        }

                                        if (this.EnProgrammation != TypeProgrammation.ProgrammationEnCours)
                                        {
                                            this.EnProgrammation = TypeProgrammation.ProgrammationEnCours;
                                            onStatutProgrammationChange(this, this.EnProgrammation);
                                        }

                                        if (statutCentrale != StatutCentrale.EcritureFlash)
                                        {
                                            statutCentrale = StatutCentrale.EcritureFlash;
                                            this.DéclencherOnStatutChange();
                                        }

                                        break;
                                    }
                                }
                                else
                                {
                                    // Controller path: the raw line is handed straight to
                                    // Réseau.EmettreTrame, bypassing FormaterTrame and the reply
                                    // decoding in Communiquer. On USB the controller type is
                                    // passed as well.
                                    if (réseau.TypeRéseau == TypeRéseau.USB)
                                    {
                                        lblnContinuer = this.Réseau.EmettreTrame(trame, ref reponse, this.TypeCentrale);
                                    }
                                    else
                                    {
                                        lblnContinuer = this.Réseau.EmettreTrame(trame, ref reponse);
                                    }


                                    // The sent-frame text is rebuilt here as lowercase hex,
                                    // because SetTrameEmise is not used on this path.
                                    byte[] datasEmise = System.Text.Encoding.Default.GetBytes(trame);
                                    int iCompteTrameReponse = 0;
                                    this.ctlTrameEmise = "";
                                    while (iCompteTrameReponse < datasEmise.Length)
                                    {
                                        ctlTrameEmise += datasEmise[iCompteTrameReponse].ToString("x02") + " ";
                                        ++iCompteTrameReponse;
                                    }

                                    pourcentage = (compteurLigne) * 100 / maxo;

                                    DéclencherOnTrameEmise();

                                    if (pourcentage != dernierPourcentage)
                                    {
                                        onProgrammationProgress(this, pourcentage);
                                        dernierPourcentage = pourcentage;
                                    }

                                    if (reponse.Count != 0)
                                    {
                                        compteurLigne += 1;

                                    }
                                    this.SetTrameReçue();
                                    this.DéclencherOnTrameReçue();
                                }

                                // A line is done only when the send succeeded and the reply is
                                // exactly one byte; a longer reply, or none, repeats the line
                                // within the budget. That single byte is kept as a character in
                                // lastChaîne.
                                if (reponse.Count > 0 && lblnContinuer != false)
                                {
                                    recommence = false;
                                    if (reponse.Count == 1)
                                    {
                                        lblnTerminer = true;
                                        if (this.EnProgrammation != TypeProgrammation.ProgrammationEnCours)
                                        {
                                            this.EnProgrammation = TypeProgrammation.ProgrammationEnCours;
                                            onStatutProgrammationChange(this, this.EnProgrammation);
                                        }

                                        if (statutCentrale != StatutCentrale.EcritureFlash)
                                        {
                                            statutCentrale = StatutCentrale.EcritureFlash;
                                            this.DéclencherOnStatutChange();
                                        }
                                        lastChaîne = ((char)(byte)this.reponse[0]).ToString();
                                        this.NbSecondesDepuisMinuit();
                                    }
                                    else
                                    {
                                        lblnTerminer = false;
                                    }
                                }
                                else
                                {
                                    lblnTerminer = false;
                                }



                                compteur++;
                            } while (!lblnTerminer && compteur < tMaxBoucle);

                            // Budget exhausted: the load fails, the status goes to Déconnectée so
                            // the next Travailler pass reconnects, and false is returned.
                            if (compteur >= tMaxBoucle)
                            {
                                EnProgrammation = TypeProgrammation.ProgrammationEchec;
                                onStatutProgrammationChange(this, this.EnProgrammation);
                                statutCentrale = StatutCentrale.Déconnectée;
                                this.DéclencherOnStatutChange();

                                return false;
                            }
                            // A reader line needs only one successful send, so the retry loop is
                            // left at once.
                            if (LecteurTrait != 0)
                            {
                                break;
                            }

                        }

                        // A one-byte reply of "S" ends the file early: the remaining lines are not
                        // sent and the load counts as finished.
                        if (lastChaîne == "S")
                        {
                            break;
                        }
                        trame = "";
                    }
                }

                // Also reached when programming was refused, because both counters are still 0.
                // FileToLoad is then set to "0".
                if (compteur >= tMaxBoucle)
                {
                    this.FileToLoad = "0";
                    EnProgrammation = TypeProgrammation.ProgrammationEchec;
                    this.onStatutProgrammationChange(this, this.EnProgrammation);
                    statutCentrale = StatutCentrale.Déconnectée;
                    this.DéclencherOnStatutChange();
                    return false;
                }

                // Success ends in Déconnectée, so the next pass reconnects. Types other than
                // C1P2FXGénérique and BioVein also get a full initialisation requested.
                EnProgrammation = TypeProgrammation.ProgrammationFinie;
                onStatutProgrammationChange(this, this.EnProgrammation);
                this.DemandeUpgrade = false;
                this.statutCentrale = StatutCentrale.Déconnectée;
                this.DéclencherOnStatutChange();
                if (!(this is Centrale_C1P2FXGénérique) && !(this is Centrale_BioVein))
                {
                    this.EstInitialisationDemandée = true;
                }

            }
            catch (Exception ex)
            {
                // Any exception, including reading an index past a short reply, ends as a failed
                // load with status Déconnectée and the upgrade request cleared.
                TracageErreurs.TraceErreur.TracerErreur(ex);
                EnProgrammation = TypeProgrammation.ProgrammationEchec;
                onStatutProgrammationChange(this, this.EnProgrammation);
                statutCentrale = StatutCentrale.Déconnectée;
                this.DéclencherOnStatutChange();

                this.DemandeUpgrade = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Méthode Pour la programmation de la centrale par l'IHM, méthode overrentieler
        /// </summary>
        protected bool ChargerLoaderInOut(string PathFile)
        {
            // I/O card load with no card address. Unless ForcerProgrammation is set, it never
            // sends a line.
            return ChargerLoaderInOut(PathFile, 0);
        }
        /// <summary>
        /// Méthode Pour la programmation de la centrale par l'IHM
        /// </summary>
        protected bool ChargerLoaderInOut(string PathFile, int adresseCarte)
        {
            // Flashes an extension card through the controller. Acceptance comes from forcing, or
            // from a "0225" request carrying the card address whose reply has at least 8 bytes.
            // Each line then goes out hex-encoded through opcode 0x0C and needs a successful
            // exchange with a reply of at least 8 bytes. A failed load returns the controller to
            // Nominal rather than Déconnectée.
            bool traité = false;
            string trame = "";
            Boolean recommence;
            int compteur = 0,
            tMaxBoucle = 0,
            pourcentage,
            dernierPourcentage = 0;

            try
            {                
                this.EnProgrammation = TypeProgrammation.ProgrammationEnAttente;
                this.onStatutProgrammationChange(this, this.EnProgrammation);

                if (this.ForcerProgrammation)
                {
                    // Ce test est inutile si l'on force          
                    traité = true;
                }
                else if (adresseCarte != 0)
                {
                    // Demande de programmation d'un lecteur
                    trame="0225"+((byte)adresseCarte).ToString("x02")+"0000";
                    // The request is "0225", the card address as one byte, then "0000"; card
                    // address 18 gives "0225120000". The CRC bytes and 03 follow, as in
                    // ChargerLoader.
                    this.CalculerCRC(trame);
                    trame += ((byte)(this.CRC / 256)).ToString("x02") + ((byte)(this.CRC & 0xff)).ToString("x02") + "03";
                    traité = Communiquer(0x0C, this.adresseCentrale, trame, (byte)(trame.Length / 2), 3);
                    if (this.reponse.Count < 8)
                    {
                        traité = false;
                    }
                }

                // Without acceptance the line loop is skipped. compteur and tMaxBoucle are then
                // both 0, so the check after the loop reports failure.
                if (traité)
                {                  
                    // Envoi des trames du fichier .txt                           

                    Firmware firmware = new Firmware(this.FileToLoad);
                    int maxo = firmware.getMaxo();
                    int compteurLigne = 1;
                    DataTable dtChaines = firmware.getChaineEtIndex().Tables[0];
                    foreach (DataRow dr in dtChaines.Rows)
                    {
                        if (dr["chaine"] != null)
                            trame = dr["chaine"].ToString();

                        recommence = true;

						//Gestion de la temporisation
						if (réseau.TypeRéseau == TypeRéseau.Modem)
						{

							// recommence is never cleared in this method, so forced loads always
							// get 303 or 305 tries per line.
							tMaxBoucle = 5 + (this.ForcerProgrammation && recommence != false ? 300 : 0);

						}
						else
						{
							tMaxBoucle = 3 + (this.ForcerProgrammation && recommence != false ? 300 : 0);
						}

						compteur = 0;
                        do
                        {
                            // A modem that is asked to disconnect ends the load at once: the modem
                            // is disconnected and false is returned, without raising a programming
                            // failure.
                            if (réseau is Réseau_Modem && ((Réseau_Modem)réseau).DemandeDéconnexion)
                            {
                                // Avant de continuer, il faut déconnecter le modem car si l'application arrive à ce stade en MAJ, c'est que le modem devra travailler en GPRS comme en routine.
                                Réseau_Modem réseauModem = (Réseau_Modem)réseau;
                                réseauModem.DéconnexionModem();
                                return false;
                            }

                            // Remise en forme de la trame
                            byte[] datas = System.Text.Encoding.Default.GetBytes(trame);
                            string trameHex = "";
                            foreach (byte b in datas)
                            {
                                trameHex += b.ToString("x02");
                            }                            

                            if (Communiquer(0x0C, this.adresseCentrale, trameHex, (byte)(trameHex.Length / 2), 3) && reponse.Count >= 8)
                            {						
                                // Routine de calcul d'avancement de programmation                                                
                                pourcentage = compteurLigne * 100 / maxo;
                                compteurLigne += 1;
                                
                                if (pourcentage != dernierPourcentage)
                                {
                                    // Progress goes out only when the whole percent changes. With
                                    // 100 lines it moves every line; with 400 lines it moves every
                                    // fourth line.
                                    if (this.EstCarteEntréeEnProgrammation)
                                    {
                                        this.onProgrammationCarteEntréeProgress(this, adresseCarte - 16, pourcentage);
                                    }
                                    else
                                    {
                                        this.onProgrammationCarteSortieProgress(this, adresseCarte - 32, pourcentage);
                                    }

                                    dernierPourcentage = pourcentage;
                                }

                                // Changement de statut de la programmation
                                //--------------------                                
                                this.EnProgrammation = TypeProgrammation.ProgrammationEnCours;
                                // Unlike ChargerLoader, the En cours and EcritureFlash events are
                                // raised again after every acknowledged line.
                                onStatutProgrammationChange(this, this.EnProgrammation);
                                statutCentrale = StatutCentrale.EcritureFlash;
                                this.DéclencherOnStatutChange();                                

                                break;
                            }

                            compteur++;
                        } while (compteur < tMaxBoucle);

                        // Budget exhausted on a line: the load fails and the controller goes back
                        // to Nominal, not Déconnectée.
                        if (compteur >= tMaxBoucle)
                        {
                            this.EnProgrammation = TypeProgrammation.ProgrammationEchec;
                            onStatutProgrammationChange(this, this.EnProgrammation);

                            // Changement de statut de la programmation
                            //--------------------                        
                            statutCentrale = StatutCentrale.Nominal;
                            this.DéclencherOnStatutChange();
                            //--------------------

                            // sortie du load
                            return false;
                        }

                    }
                }
                
                if (compteur >= tMaxBoucle)
                {
                    this.EnProgrammation = TypeProgrammation.ProgrammationEchec;
                    this.onStatutProgrammationChange(this, this.EnProgrammation);

                    // Changement de statut de la programmation
                    //--------------------                    
                    this.statutCentrale = StatutCentrale.Nominal;
                    this.DéclencherOnStatutChange();
                    //--------------------                    

                    traité = false;
                }  
                else
                {  
                    // Maj si l'on sort de la boucle sans avoir modifié l'état de la programmation.                
                    this.EnProgrammation = TypeProgrammation.ProgrammationFinie;
                    this.onStatutProgrammationChange(this, this.EnProgrammation);
                    
                    // Changement de statut de la programmation
                    //--------------------            
                    this.DemandeUpgrade = false;
                    statutCentrale = StatutCentrale.Nominal;
                    this.DéclencherOnStatutChange();
                    //--------------------
                    traité = true; 
                }                
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);                
                this.EnProgrammation = TypeProgrammation.ProgrammationEchec;
                this.onStatutProgrammationChange(this, this.EnProgrammation);                

                statutCentrale = StatutCentrale.Nominal;
                this.DéclencherOnStatutChange();
                
                this.DemandeUpgrade = false;
                traité = true;
            }
            return traité;
        }

        /// <summary>
        /// méthode qui retourne un nombre en seconde depuis minuit du jour en cours
        /// </summary>
        private int NbSecondesDepuisMinuit()
        {
            // Seconds since midnight: 10:15:30 gives 10 * 3600 + 15 * 60 + 30 = 36930. The hour
            // comes from d, while the minutes and seconds come from separate DateTime.Now reads.
            DateTime d = DateTime.Now;
            int nb;		            
            nb = d.Hour * 3600 + DateTime.Now.Minute * 60 + DateTime.Now.Second;
            return nb;
        }

        /// <summary>
        /// Returns tailleBloc bytes of the chosen image, starting at adresse, as lowercase hex with
        /// two digits per byte; bytes 01 and AB give "01ab". A block that runs past the end of the
        /// array throws.
        /// </summary>
        private string ExtraitImage(int image, int adresse, int tailleBloc)
        {
            string s = "";
            if (image == IMAGE_ACTUELLE)
            {
                for (int i = 0; i < tailleBloc; ++i)
                {
                    s += imageActuelle[adresse + i].ToString("x02");
                }
            }    
            else
            {
                for (int i = 0; i < tailleBloc; ++i)
                {
                    s += imageFuture[adresse + i].ToString("x02");
                }
            }
  
            return s;
        }

        /// <summary>
        /// Méthode principale du Communication
        /// </summary>
        public void Travailler()
        {
            // The order of the steps in this method matters. Upgrades and connection run first.
            // While no dongle value is known, the dongle probe ends each pass before the jobs that
            // follow it. Initialisation and image creation come before queued commands, and each
            // branch that returns ends the pass.
            System.Threading.Thread.Sleep(Centrale.PauseInterTrame);
            if (imageEntête.Length == 0)
            {
                this.ImageEntête = new byte[16];
            }
            
            // A modem that has neither events to collect nor a controller to parametrise is
            // disconnected if its socket is open, and then the pass goes on.
            if (réseau is Réseau_Modem && !réseau.DoitCollecterEvènements && !réseau.DoitParamétrerCentrale)
            {		
                //Création d'un cast Réseau_Modem
                Réseau_Modem réseauModem = (Réseau_Modem)réseau;
                if (réseauModem.EstSocketOuvert)
                {
                    //Déconnexion du modem
                    réseauModem.DéconnexionModem();
                }
            }
            // *************************
            // forçage de la programmation après clic sur upgrade
            if (this.ForcerProgrammation && this.DemandeUpgrade)
            {
                // A forced upgrade runs whatever the status: for a reader when LecteurTrait is
                // set, otherwise for the controller. It ends the pass.
                if (this.LecteurTrait != 0)
                {
                    this.ChargerLoader(FileToLoadLecteur, this.LecteurTrait, this.LecteurProgrammation);
                }
                else
                {
                    ChargerLoader(FileToLoad);
                }

                this.DemandeUpgrade = false;
                return;
            }
            // When Déconnectée or RéseauIndisponible, the pass only tries to connect and, if that
            // brings Nominal, sets the clock. A modem that must parametrise the controller also
            // requests image creation for later passes.
            if (statutCentrale == StatutCentrale.Déconnectée || statutCentrale == StatutCentrale.RéseauIndisponible)
            {
                if (réseau is Réseau_Modem && réseau.DoitParamétrerCentrale == true)
                {
                    this.demandeCréationImage = true;
                }
                // Demande de connexion
                this.Connecter();                               
                if (statutCentrale == StatutCentrale.Nominal)
                {
                    // Envoi de l'instruction de mise à jour de l'heure système de la centrale
                    MettreALheure();                    
                }
                
                return;
                            
            }
            else if (this.statutCentrale == StatutCentrale.Nominal && this.DemandeMiseAJourMotDePasse)
            {
                // The password is pushed only when Nominal, and the request is cleared right
                // afterwards whatever MettreAJourMotDepasse did.
                this.MettreAJourMotDepasse();
                this.DemandeMiseAJourMotDePasse = false;
            }

            if (this.statutCentrale == StatutCentrale.MotPasseIncorrect)
            {
                // After reporting the wrong password, a reconnect is tried. If a password change
                // is pending and the reply from that reconnect carries the MotDePasseCentrale
                // bytes, the change is pushed. A reply too short for those indexes is ignored by
                // the empty catch, and the pass ends either way.
                this.OnMotDePasseIncorrect(this);
                this.Connecter();
                try
                {
                    if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                    {
                        if (this.DemandeMiseAJourMotDePasse && this.MotDePasseCentrale[0] == (byte)this.reponse[16] && this.MotDePasseCentrale[1] == (byte)this.reponse[17] && this.MotDePasseCentrale[2] == (byte)this.reponse[18] && this.MotDePasseCentrale[3] == (byte)this.reponse[19])
                        {
                            this.MettreAJourMotDepasse();
                            this.DemandeMiseAJourMotDePasse = false;
                        }
                    }
                    else if (this is Centrale_C4PlusGénérique && this.DemandeMiseAJourMotDePasse && this.MotDePasseCentrale[0] == (byte)this.reponse[18] && this.MotDePasseCentrale[1] == (byte)this.reponse[19] && this.MotDePasseCentrale[2] == (byte)this.reponse[20] && this.MotDePasseCentrale[3] == (byte)this.reponse[21])
                    {
                        this.MettreAJourMotDepasse();
                        this.DemandeMiseAJourMotDePasse = false;
                    }
                }
                catch
                {
                }
                return;
            }

            //Mise a l'heure de la centrale en cas de changement d'heure du pc
            if (this.EstHeureSystèmeChangée && this.statutCentrale == StatutCentrale.Nominal)
            {
                // A change of the PC clock triggers one clock update on the next Nominal pass.
                this.EstHeureSystèmeChangée = false;
                this.MettreALheure();
            }

            // Les quatre lignes suivantes ne sont pas à prévoir dans la conception logiciel de mise à jour
            // permet de génèrer le type de centrale si pas déterminé à l'ouverture de l'IHM

            if (this.typeCentrale == TypeCentrale.C4PlusBio)
            {
                // C4PlusBio is held in TypeIncompatible on every pass, and nothing further runs
                // for it.
                this.statutCentrale = StatutCentrale.TypeIncompatible;
                this.DéclencherOnStatutChange();
                return;
            }

            //Détection du type de  lecteur connecté    
            if (ApprentissageTypeLecteur)
            {
                // Reader type learning. The network timeout is raised to 10 s for opcode 0x1B;
                // reply byte 6 gives the character count, and the bytes from index 8 are appended
                // with format x01, one or two hex digits each (0x0A gives "a", 0x1F gives "1f").
                // The timeout and the flag are restored in finally, so a failed attempt is not
                // retried.
                ChaineApprentissageTypeLecteur = "";
                int iTimeOut = réseau.TimeOut;
                try
                {
                    réseau.TimeOut = 10000;
                    if (Communiquer(0x1B, 0, LecteurApprentissage.ToString("x02") + TypeLecteurApprentissage.ToString("x02"), 0x02, 0x03))
                    {
                        byte lngNombreChar = (byte)reponse[6];
                        for (int i = 8; i < lngNombreChar + 8; i++)
                        {
                            ChaineApprentissageTypeLecteur += ((byte)reponse[i]).ToString("x01");
                        }
                        onApprentissageTypeLecteur(this);
                    }
                }
                catch (Exception ex)
                {
                    TracageErreurs.TraceErreur.TracerErreur(ex.Message);
                }
                finally
                {
                    réseau.TimeOut = iTimeOut;
                    this.ApprentissageTypeLecteur = false;
                }
            }

            //Détection du dongle usb           
            if (Réseau.ValeurDongle == 0)
            {
                //taille de la réponse inconnue
                if (statutCentrale == StatutCentrale.Reset && Communiquer(0x00, 0, "", 0x10, 0x03))
                {
                    // A controller in Reset whose header can be read is brought back here: header
                    // update, then Nominal, then reparametrisation.
                    this.MajEntêteCentrale();                    
                    statutCentrale = StatutCentrale.Nominal;
                    this.DéclencherOnStatutChange();
                    // Test pour voir si la centrale dispose d'un module SD concernant une C4Plus
                    this.ReparamétrerCentrale();                   
                }

                // Dongle probe, run while ValeurDongle is 0: one byte is read at 0x23 on C1P2FX
                // (data at reply index 8) or at 0x14 on the others (index 6). 0xED gives 1 and
                // 0xDE gives 2. Any other byte leaves 0, and the handler is still raised with it.
                if (this is Centrale_C1P2FXGénérique)
                {
                    if (Communiquer(0x00, 0x23, "", 0x01, 0x03))
                    {
                        if ((byte)this.reponse[8] == 0xED)
                        {
                            Réseau.ValeurDongle = 1;
                            this.estDongleDétecté = true;
                        }
                        else if ((byte)this.reponse[8] == 0xDE)
                        {
                            Réseau.ValeurDongle = 2;
                            this.estDongleDétecté = true;
                        }                
                        OnDongleDétection(Réseau.ValeurDongle);
                    }
                }
                else
                {
                    if (Communiquer(0x00, 0x14, "", 0x01, 0x03))
                    {
                        if ((byte)this.reponse[6] == 0xED)
                        {
                            Réseau.ValeurDongle = 1;
                            this.estDongleDétecté = true;
                        }
                        else if ((byte)this.reponse[6] == 0xDE)
                        {
                            Réseau.ValeurDongle = 2;
                            this.estDongleDétecté = true;
                        }
                        OnDongleDétection(Réseau.ValeurDongle);
                    }
                    else if (this is Centrale_C4PlusGénérique)
                    {
                        Centrale_C4PlusGénérique c4Plus = (Centrale_C4PlusGénérique)this;
                        // If the probe fails on a C4PlusGénérique that identifies itself as
                        // C4PlusFX4_0, ChangerTypeCentrale is raised with this controller.
                        if (c4Plus.estUneC4PlusFX4_0())
                        {
                            this.DemanderChangementTypeCentrale();
                        }
                    }
                }

                // The pass ends here as long as ValeurDongle is 0, so none of the jobs below run
                // before a dongle is found.
                System.Threading.Thread.Sleep(500);

                return;
            }

            // demande upgrade centrale classique       
            if (DemandeUpgrade)
            {
                // Reached only on passes that got past the connection, password, type and dongle
                // checks above. The request is cleared whatever the load returns.
                if(LecteurTrait != 0 )
                {
                    this.ChargerLoader(FileToLoadLecteur, this.LecteurTrait, this.LecteurProgrammation);
                }
                else
                {
                    ChargerLoader(FileToLoad);
                }

                this.DemandeUpgrade = false;
                return;
            }

            // demande upgrade d'un module extension
            if ((this.DemandeUpgradeIO && this.statutCentrale == StatutCentrale.Nominal) || (this.DemandeUpgradeIO && this.ForcerProgrammation))
            {
                // A card upgrade needs Nominal unless it is forced. The request is cleared
                // whatever the result.
                this.ChargerLoaderInOut(this.FileToLoad, this.adresseCarte);

                this.DemandeUpgradeIO = false;
                return;
            }

            // Cas d'une version de F1 ayant été corrigée V1.11 en utilisation
            // Fonctionalités de base des centrales sans logiciel connecté.
            if (this.statutCentrale == StatutCentrale.TypeIncompatible)
            {
                // Incompatible type or version: only the connection is tried again on each pass.
                this.Connecter();
                return;
            }

            if (this.statutCentrale == StatutCentrale.VersionIncompatible)
            {
                this.Connecter();
                return;
            }

            // Routine normale de collecte des infos upd et du contrôle de présence de commande
            if (this.statutCentrale == StatutCentrale.Nominal)
            {
                // Pending counter writes for C1P2FX and BioVein. Each flagged value is split high
                // byte first, so 0x01020304 is sent as "01020304". The flag is cleared before the
                // write, so a failed write is not retried.
                if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                {
                    if (this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible)
                    {
                        for (int i = 0; i < 32; i++)
                        {
                            if (this.Compteurs[i, 0] == 1)
                            {                                
                                Byte val = (Byte)(this.Compteurs[i, 1] / 0x1000000);
                                
                                String v = val.ToString("x02");
                                v += ((byte)(this.Compteurs[i, 1] / 65536) & 0xFF).ToString("x02");
                                v += ((byte)(this.Compteurs[i, 1] / 256) & 0xFF).ToString("x02");
                                v += ((byte)(this.Compteurs[i, 1] & 0xFF)).ToString("x02");

                                int adrCompteur = 0x30;
                                this.Compteurs[i, 0] = 0;
                                this.Communiquer(0x01, adrCompteur + i * 4, v, 0x04, 0x03);
                            }
                        }
                    }
                }
            }    
            
            // Counter read-back. C1P2FX and BioVein read 128 bytes at 0x30, in one read or in
            // eight 16-byte reads on USB, skipping 8 header bytes; C4PlusFX reads eight 16-byte
            // blocks at 44144, skipping 6. Any failed read ends the pass and leaves the request
            // set.
            if (this.statutCentrale == StatutCentrale.Nominal && this.RelectureCompteurs)
            {
                if ((this is Centrale_C1P2FXGénérique) || this is Centrale_C4PlusFX || this is Centrale_BioVein)
                {
                    if (this.statutCentrale != StatutCentrale.Déconnectée
                        && this.statutCentrale != StatutCentrale.RéseauIndisponible)
                    {
                        int adr = 0x0030;
                        int ignore = 0x08;
                        int[] C = new int[32];
                        byte[] datasCompteur = new byte[128];

                        if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                        {
                            adr = 0x30;
                            ignore = 0x08;

                            if (this.réseau.TypeRéseau == TypeRéseau.USB)
                            {
                                for (int j = 0; j < 8; j++)
                                {
                                    if (!this.Communiquer(0x00, adr + (j * 16), "", 0x10, 0x03)) return;
                                    Array.Copy(reponse.ToArray(), ignore, datasCompteur, j * 16, 16);
                                }
                            }
                            else
                            {
                                if (!this.Communiquer(0x00, adr, "", 0x80, 0x03)) return;
                                Array.Copy(reponse.ToArray(), ignore, datasCompteur, 0, 128);
                            }
                        }
                        if (this is Centrale_C4PlusFX)
                        {
                            adr = 44144; //0xac70 attention la source utilisée est en clair
                            ignore = 0x06;
                            for (int j = 0; j < 8; j++)
                            {
                                if (!this.Communiquer(0x00, adr + (j * 16), "", 0x10, 0x03)) return;
                                Array.Copy(reponse.ToArray(), ignore, datasCompteur, j * 16, 16);
                            }
                        }

						
						for (int i = 0; i < 32; i++)
                        {
                            // Counters are assembled high byte first: bytes 00 00 01 2C give 300.
                            int val = int.Parse(datasCompteur[4 * i].ToString()) * 0x1000000;
                            val += int.Parse(datasCompteur[4 * i + 1].ToString()) * 0x10000;
                            val += int.Parse(datasCompteur[4 * i + 2].ToString()) * 0x100;
                            val += int.Parse(datasCompteur[4 * i + 3].ToString());
                            C[i] = val;
                        }
                        this.OnLectureCompteur(this, C);
                        this.RelectureCompteurs = false;
                    }
                }
            }

            // Demande initialisation Paramétrage fait par l'utilisateur
            if (this.estInitialisationDemandée && this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible)
            {
                // User-requested initialisation: Initialiser runs, and one
                // itérationPourInitialisation is counted so the follow-up sequence runs on a later
                // Nominal pass. Queued commands are dropped.
                TracageErreurs.TraceErreur.TracerErreur("INITIALISATION CENTRALE " + this.numéroCentrale + " demandée par l'utilisateur");
                this.Initialiser();
                itérationPourInitialisation++;
                this.dsCommandes.Clear();
                this.estInitialisationDemandée = false;
                return;
            }
            // Demande initialisation
            //  Si mode Reset
            if (statutCentrale == StatutCentrale.Reset)
            {
                // Reset: the header is read with a single attempt. Failure keeps Reset and ends
                // the pass; success moves to Nominal. Both outcomes count one iteration, so the
                // follow-up sequence runs once the controller is Nominal.
                if (!Communiquer(0x00, 0x00, "", 0x10, 0x01))
                {
                    this.statutCentrale = StatutCentrale.Reset;                    
                    this.DéclencherOnStatutChange();
                    this.itérationPourInitialisation++;
                    return;
                }
                else
                {
                    this.statutCentrale = StatutCentrale.Nominal;
                    this.DéclencherOnStatutChange();
                    this.itérationPourInitialisation++;
                }
            }

            // Phase d'initialisation Nécessité checker l'état de la centrale avant de lui envoyer les instructions suivantes
            // le délaie d'envoi se joue au niveau du cablage réseau uniquement           
            // Nécessaire dans le cas d'une mise en programmation lors du cycle d'auto configuration avec une temporisation
            if (this.statutCentrale == StatutCentrale.Nominal)
            {
                // Follow-up after an initialisation or a reset. Only once a header read succeeds
                // are the programming date, password, header, registers and, for C1P2FX and
                // BioVein, the readers refreshed. The counter returns to 0 only then, so a failed
                // read repeats the attempt on the next pass.
                if (this.itérationPourInitialisation != 0 && Communiquer(0x00, 0x00, "", 0x10, 0x03))
                {
                    // Envoi de l'instruction de mise à jour de l'info de date de programmation                
                    this.MettreAJourDateProg();
                    // Envoi de l'instruction de mise à jour de mot de passe
                    this.MettreAJourMotDepasse();
                    // Complément d'info entête de la centrale
                    Communiquer(0x00, 0x00, "", 0x10, 0x03);
                    // Envoi de l'instruction de mise à jour de l'entête de la centrale
                    this.MajEntêteCentrale();
                    // Envoi de l'instruction de recalage des registres de la centrale sur le paramétrage
                    this.ReparamétrerCentrale();
                    // Envoi des instructions de paramétrage Lecteur

                    //initialisation des lecteurs                                        
                    if ((this is Centrale_C1P2FXGénérique) || (this is Centrale_BioVein))
                    {
                        this.InitialiserLecteurs();
                    }
                    itérationPourInitialisation = 0;
                }
            }

            // Création d'image correctement paramétrée***********
            if (this.statutCentrale == StatutCentrale.Nominal && this.statutCentrale != StatutCentrale.Occupée &&
                this.demandeCréationImage && this.imageFuture != null)
            {
                // On a modem this step waits for a parametrising connection. MettreAJourCentrale
                // runs first; only when it returns true do the future images become the actual
                // ones and get saved (SPI for C1P2FX and BioVein, residual for C4PlusFX). Either
                // way the status is set to Nominal and the pass ends; a failed update keeps the
                // request for later.
                if (!(réseau is Réseau_Modem) || réseau.DoitParamétrerCentrale)
                {
                    if (this.MettreAJourCentrale())
                    {
                        this.demandeCréationImage = false;
                        // MettreAJourCentrale avant ZeroImageFuture pour eviter effacement de imagefuture
                        MettreAJourImage();
                        if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                        {
                            MettreAJourImageSPI();
                        }
                        if (this.typeCentrale == TypeCentrale.C4PlusFX)
                        {
                            MettreAjourImageRésiduelle();
                        }
                    }
                    // Retour à l'état nominal
                    this.statutCentrale = StatutCentrale.Nominal;
                    this.DéclencherOnStatutChange();
                    // On ne vient jamais ici en background                    
                    return;
                }
            }
            // Opernsement de Nov 2014 colonne "demandeenvoicommandesAPB" non renseigné==> remplacé par
            //                                                                  estCommandeCentraleEnCours
            if (this.estCommandeCentraleEnCours && this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible
                && !this.demandeCréationImage && this.PrêtePourEnvoiCommandes)
            {
                if (this.VérifierStatutCommande)
                {
                    // When the last command needs a check, its status is read from register 0x27
                    // (data byte 8). EnvoyerCommandes then decides whether the row is done; a
                    // failed read leaves the row for the next pass.
                    if (!Communiquer(0x00, 0x27, "", 0x01, 0x03)) return;
                    this.statutDernièreCommande = int.Parse(this.reponse[8].ToString());
                }

                // Envoie des commandes de mise à jour APB                
                this.statutCentrale = StatutCentrale.MAJ;
                // MAJ also changes how Communiquer behaves: a busy 0xED reply no longer switches
                // the status to Occupée, and a successful exchange leaves the status at MAJ.
                this.DéclencherOnStatutChange();
                
                //-->ICI 1ère solution : mise à jour de date de centrale avant derniere commande
                if (this.dsCommandes.Tables[0].Rows.Count == 1)
                {
                    this.MettreAJourDateProg();
                    this.statutCentrale = StatutCentrale.Nominal;
                    this.DéclencherOnStatutChange();
                }

                this.EnvoyerCommandes();
                return;
            }

            // Demande Test cartes 
            if (this.DemandeTestCartes && this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible)
            {
                // The card test allows one attempt with a 3000 ms pause. The four data bytes start
                // at reply index 8 for C1P2FX and 6 for the others. They are reported only when
                // the exchange succeeded, and the request stays set until it does.
                if (this.Communiquer(0x08, adresseCentrale, "", 4, 0x01, 3000))
                {
                    this.DemandeTestCartes = false;

                    // Récupération des données de réponse
                    string hexVal = "";
                    int indexDebut;
                    if (this is Centrale_C1P2FXGénérique)
                    {
                        indexDebut = 8;
                    }
                    else
                    {
                        indexDebut = 6;
                    }

                    for (int i = 0; i < 4; i++)
                    {
                        hexVal += ((byte)reponse[i+indexDebut]).ToString("x02");
                    }
                    this.OnTestCartes(this, hexVal);
                }
            }

            //demande ouverture impulsionelle temporisee
            if (this.commandesOuvertureImpulsionnelle.Count != 0 && this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible)
            {
                // One queued pulse byte is sent per pass, with opcode 0x40 at address 0. The head
                // is removed only after a successful exchange; if that removal fails, RemoveAt is
                // tried, and failing that the list is replaced by an empty one.
                if (Communiquer(0x40, 0, commandesOuvertureImpulsionnelle[0], 1, 3))
                {
                    try
                    {
                        this.commandesOuvertureImpulsionnelle.Remove(this.commandesOuvertureImpulsionnelle[0]);
                    }
                    catch
                    {
                        try
                        {
                            this.commandesOuvertureImpulsionnelle.RemoveAt(0);
                        }
                        catch
                        {
                            this.commandesOuvertureImpulsionnelle = new List<string>();
                        }
                    }
                }
            }

            // MAJ with an empty command table returns the controller to Nominal.
            if (dsCommandes != null && this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible && statutCentrale == StatutCentrale.MAJ && this.dsCommandes.Tables[0].Rows.Count == 0)
            {
                this.statutCentrale = StatutCentrale.Nominal;
                this.DéclencherOnStatutChange();
            }   
         
            // En attente demande initialisation lecteur  
            if (this.commandeInitialisationLecteur.Count != 0 && this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible)
            {
                // One reader mask per pass is ORed into flagModif, so masks 0x40 then 0x80 leave
                // 0xC0. Nothing in this class clears flagModif.
                try
                {
                    flagModif |= commandeInitialisationLecteur[0];
                    commandeInitialisationLecteur.RemoveAt(0);
                }
                catch (Exception ex)
                {
                    TracageErreurs.TraceErreur.TracerErreur(ex);
                }
            }
            // Demande d'enrôlement
            if (demandeEnrôlement && this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible)
            {
                if (Communiquer(0x10, 0x01, this.commandeEnrôlement, (byte)(commandeEnrôlement.Length / 2), 0x03))
                {
                    demandeEnrôlement = false;
                }
            }
            // Demande et récupération des fichiers d'enrolement BioVein            
            if (this.demandeEnrôlementBioVein && this.statutCentrale != StatutCentrale.Déconnectée && 
                this.statutCentrale != StatutCentrale.RéseauIndisponible)
            {
                this.ChargementIndexEmpreintesUser(this.commandeEnrôlement);
                this.demandeEnrôlementBioVein = false;
            }           

            // Collecte des événements
            // Seul moment où l'on récupère les événements du central data : l'automate choisit ce moment pour opérer l'interrogation           
            if (statutCentrale != StatutCentrale.Reset && statutCentrale != StatutCentrale.TypeIncompatible
                && statutCentrale != StatutCentrale.MotPasseIncorrect
                && this.statutCentrale != StatutCentrale.Déconnectée
                && statutCentrale != StatutCentrale.RéseauIndisponible)
            {
                // Events are collected on every pass on networks other than modem, and on a modem
                // only when it is connected to collect. The Reset, TypeIncompatible,
                // MotPasseIncorrect, Déconnectée and RéseauIndisponible states skip collection.
                if (réseau.DoitCollecterEvènements || !(réseau is Réseau_Modem))
                {
                    this.CollecterEvènements();
                }
            }

            // Collecte and MAJ are transient states: after collection the controller returns to
            // Nominal.
            if (statutCentrale == StatutCentrale.Collecte || statutCentrale == StatutCentrale.MAJ)
            {
                statutCentrale = StatutCentrale.Nominal;
                this.DéclencherOnStatutChange();
            }
            
            // Vérifie si le modem doit se détacher du réseau
            if (réseau is Réseau_Modem && réseau.DoitDéconnecterAprèsParamétrage)
            {
                // Vérifier s'il ne reste plus de commandes à envoyer               
                // Ecoution des centrales pour observation du passage au statut nominal de chacune d'entre elles
                bool lStatutNominal = true;
                // A modem set to disconnect after parametrising is released only when every
                // controller on it is Nominal, this controller has no image pending or being
                // created, and its command table is empty or null.
                foreach (Centrale c in réseau.GetCentrales())
                {
                    if (c.statutCentrale != StatutCentrale.Nominal)
                    {
                        lStatutNominal = false;
                        break;
                    }
                }
                // Ecoute de la centrale afin de faire des requêtes en base tant que le CRC des données de la centrale
                // est très différent de celui des données enregistrées en base.
                bool celaRemplace_estCommandeCentraleEnCours = false;
                if (dsCommandes != null && dsCommandes.Tables[0].Rows.Count != 0)
                {
                    celaRemplace_estCommandeCentraleEnCours = true;
                }

                if (lStatutNominal && !demandeCréationImage && !celaRemplace_estCommandeCentraleEnCours && !this.EstCréationImangeEnCours)
                {
                    // Avant de déconnecter, on s'assure que les valeurs CRC sont bien reprises de la centrale.                    
                    Réseau_Modem réseauModem = (Réseau_Modem)réseau;
                    réseauModem.DéconnexionModem();
                }
            }

            // Reset APB Badge
            List<Byte> lListeBytesRéponse = new List<Byte>();
            if (this.RazAPBBadge && this.statutCentrale == StatutCentrale.Nominal)
            {
                // Sélection du mode                
                if (argumentRazAPB == 0)
                {
                    // Whole-badge reset when the argument is 0: five zero bytes on
                    // C1P2FXGénérique, four on C4Plus or C4PlusIO from version 48 and on C4PlusFX.
                    // Other types send nothing.
                    if (this is Centrale_C1P2FXGénérique)
                    {
                        Communiquer(0xE0, 0x00, "0000000000", 5, 3);                        
                    }
                    else if ((versioncentrale >= 48 && typeCentrale == TypeCentrale.C4Plus)
                        || (versioncentrale >= 48 && typeCentrale == TypeCentrale.C4PlusIO)
                        || (typeCentrale == TypeCentrale.C4PlusFX))
                    {
                        Communiquer(0xE0, 0x00, "00000000", 4, 3);
                    }
                }
                else
                {
                    lListeBytesRéponse.Clear();
                    // With an argument, mode byte 02 follows a 2-byte argument on BioVein, and
                    // precedes a 4-byte argument on C1P2FX or a 3-byte argument on the C4Plus
                    // family. C1P2FX with 0x12345678 sends "0212345678". Bytes above the chosen
                    // width are dropped, and the request is cleared even when nothing was sent.
                    if (this is Centrale_BioVein)
                    {
                        lListeBytesRéponse.Add((byte)((argumentRazAPB / 256) & 255));
                        lListeBytesRéponse.Add((byte)((argumentRazAPB) & 255));
                        Communiquer(0xE0, 0x00, lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + 0x02.ToString("x02"), 3, 3);
                    }
                    else if (this is Centrale_C1P2FXGénérique)
                    {
                        lListeBytesRéponse.Add((byte)((argumentRazAPB / 16777216) & 255));
                        lListeBytesRéponse.Add((byte)((argumentRazAPB / 65536) & 255));                        
                        lListeBytesRéponse.Add((byte)((argumentRazAPB / 256) & 255));
                        lListeBytesRéponse.Add((byte)((argumentRazAPB) & 255));
                        Communiquer(0xE0, 0x00, 0x02.ToString("x02") + lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + lListeBytesRéponse[2].ToString("x02") + lListeBytesRéponse[3].ToString("x02"), 5, 3);
                    }
                    else if ((versioncentrale >= 48 && typeCentrale == TypeCentrale.C4Plus)
                        || (versioncentrale >= 48 && typeCentrale == TypeCentrale.C4PlusIO
                        || (typeCentrale == TypeCentrale.C4PlusFX)))
                    {
                        // test version logicielle
                        lListeBytesRéponse.Add((byte)((argumentRazAPB / 65536) & 255));
                        lListeBytesRéponse.Add((byte)((argumentRazAPB / 256) & 255));
                        lListeBytesRéponse.Add((byte)((argumentRazAPB) & 255));
                        Communiquer(0xE0, 0x00, 0x02.ToString("x02") + lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + lListeBytesRéponse[2].ToString("x02"), 4, 3);
                    }
                }
                RazAPBBadge = false;
            }

            // Reset APB Groupe
            if (RazAPBGroupe && this.statutCentrale == StatutCentrale.Nominal)
            {
                // Group reset uses the same layouts with mode byte 01 and argumentRazAPB as the
                // group; BioVein with 0x0102 sends "010201".
                lListeBytesRéponse.Clear();
                if (this is Centrale_BioVein)
                {
                    lListeBytesRéponse.Add((byte)((argumentRazAPB / 256) & 255));
                    lListeBytesRéponse.Add((byte)((argumentRazAPB) & 255));
                    Communiquer(0xE0, 0x00, lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + 0x01.ToString("x02"), 3, 3);
                }
                else if (this is Centrale_C1P2FXGénérique)
                {
                    lListeBytesRéponse.Add((byte)((argumentRazAPB / 16777216) & 255));
                    lListeBytesRéponse.Add((byte)((argumentRazAPB / 65536) & 255));
                    lListeBytesRéponse.Add((byte)((argumentRazAPB / 256) & 255));
                    lListeBytesRéponse.Add((byte)((argumentRazAPB) & 255));
                    Communiquer(0xE0, 0x00, 0x01.ToString("x02") + lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + lListeBytesRéponse[2].ToString("x02") + lListeBytesRéponse[3].ToString("x02"), 5, 3);
                }
                else if ((this.versioncentrale >= 48 && this.typeCentrale == TypeCentrale.C4Plus)
                        || (this.versioncentrale >= 48 && this.typeCentrale == TypeCentrale.C4PlusIO
                            || (this.typeCentrale == TypeCentrale.C4PlusFX)))
                {
                    // Lancement du reset uniquement si la version de la centrale le permet et si le groupe est valide
                    // >48
                    lListeBytesRéponse.Add((byte)((argumentRazAPB / 65536) & 255));
                    lListeBytesRéponse.Add((byte)((argumentRazAPB / 256) & 255));
                    lListeBytesRéponse.Add((byte)((argumentRazAPB) & 255));
                    Communiquer(0xE0, 0x00, 0x01.ToString("x02") + lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + lListeBytesRéponse[2].ToString("x02"), 4, 3);
                }
                RazAPBGroupe = false;
            }

            // Reset APB Centrale
            if (RazAPBCentrale && this.statutCentrale == StatutCentrale.Nominal)
            {
                // Controller-wide reset: five zero bytes for BioVein and C1P2FX, four for the
                // C4Plus family from version 48 and for C4PlusFX.
                if (this is Centrale_BioVein || this is Centrale_C1P2FXGénérique)
                {
                    Communiquer(0xE0, 0x00, "0000000000", 5, 3);
                }
                else if ((this.versioncentrale >= 48 && this.typeCentrale == TypeCentrale.C4Plus)
                        || (this.versioncentrale >= 48 && this.typeCentrale == TypeCentrale.C4PlusIO 
                            || (this.typeCentrale == TypeCentrale.C4PlusFX)))
                {
                    Communiquer(0xE0, 0x00, "00000000", 4, 3);
                }
                RazAPBCentrale = false;
            }

            // Remise en cycle
            if (demandesRemiseEnCycle.Count != 0 && this.statutCentrale == StatutCentrale.Nominal)
            {
                // Each queued request uses its own type byte, cast from TrazApb, in the same
                // layouts as the badge reset. The list is replaced afterwards, so failed sends are
                // dropped.
                foreach (RazApb remiseEnCycle in demandesRemiseEnCycle)
                {
                    lListeBytesRéponse.Clear();
                    if (this is Centrale_BioVein)
                    {
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument / 256) & 255));
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument) & 255));
                        Communiquer(0xE0, 0x00, lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + ((byte)remiseEnCycle.TypeDeRemiseEncycle).ToString("x02"), 3, 3);
                    }
                    else if (this is Centrale_C1P2FXGénérique)
                    {
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument / 16777216) & 255));
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument / 65536) & 255));
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument / 256) & 255));
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument) & 255));
                        Communiquer(0xE0, 0x00, ((byte)remiseEnCycle.TypeDeRemiseEncycle).ToString("x02") + lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + lListeBytesRéponse[2].ToString("x02") + lListeBytesRéponse[3].ToString("x02"), 5, 3);
                    }
                    // Les centrales plus ou io version 4.8 et supérieures                   
                    else if ((this.versioncentrale >= 48 && this.typeCentrale == TypeCentrale.C4Plus)
                        || (this.versioncentrale >= 48 && this.typeCentrale == TypeCentrale.C4PlusIO
                        || (this.typeCentrale == TypeCentrale.C4PlusFX)))
                    {
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument / 65536) & 255));
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument / 256) & 255));
                        lListeBytesRéponse.Add((byte)((remiseEnCycle.argument) & 255));
                        Communiquer(0xE0, 0x00, ((byte)remiseEnCycle.TypeDeRemiseEncycle).ToString("x02") + lListeBytesRéponse[0].ToString("x02") + lListeBytesRéponse[1].ToString("x02") + lListeBytesRéponse[2].ToString("x02"), 4, 3);
                    }
                }
                demandesRemiseEnCycle = new List<RazApb>();
            }

            //Demande d'envoi de commandes BioVein et conventionnelles
            if (this.dsCommandes != null)
            {
                // For C1P2FX and BioVein, the first command of a non-empty queue is sent here when
                // no command is in progress. EnvoyerCommandes then sets
                // estCommandeCentraleEnCours, and later rows go through the command branch above.
                if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                {                    
                    if (!this.estCommandeCentraleEnCours && !this.demandeCréationImage)
                    {
                        if (!(réseau is Réseau_Modem) || réseau.DoitParamétrerCentrale)
                        {
                            if (this.PrêtePourEnvoiCommandes && this.dsCommandes.Tables[0].Rows.Count != 0)
                            {
                                // Envoie des commandes de mise à jour APB                                
                                this.statutCentrale = StatutCentrale.MAJ;
                                this.DéclencherOnStatutChange();
                                this.EnvoyerCommandes();
                            }
                        }
                    }
                }
            }

            // demande sorties
            if (this.CollectionSortie.Count != 0 && this.statutCentrale != StatutCentrale.Déconnectée && this.statutCentrale != StatutCentrale.RéseauIndisponible)
            {
                // buffer temporaire
                Sortie[] sorties = this.CollectionSortie.ToArray();
                // The list is copied and cleared before sending, so outputs added in the meantime
                // wait for the next pass and failed sends are not queued again. Output 3, state 1
                // and delay 10 are sent as "03010a".
                this.CollectionSortie.Clear();

                foreach (Sortie unetempo in sorties)
                {
                    Communiquer(0xB0, 0x00, ((byte)unetempo.sortie).ToString("x02") + ((byte)unetempo.état).ToString("x02") + ((byte)unetempo.tempo).ToString("x02"), 3, 3);
                }
            }
        }

        /// <summary>
        /// Reads one user's fingerprint index into Enrol.bv. It sends a request with opcode 0x10 at
        /// address 0 under a longer timeout and, if reply byte 8 is not zero, reads 400 bytes from
        /// afficherCommande. The file is written either way, holding a single zero byte when
        /// nothing was read. datas must hold at least 12 hex digits, or the exception is traced and
        /// no file is written.
        /// </summary>
        public void ChargementIndexEmpreintesUser(string datas)
        {
            // Chargement de l'index des empreintes utilisateurs pour stockage local dans fichier sur le PC 

            int àLire = 0x0000;
            // Source address of the 400 bytes: 0x46AC0 by default, 0x1E3B30 for Centrale_C1P2FX.
            int afficherCommande = 0x46AC0;
            if (this is Centrale_C1P2FX)
            {
                afficherCommande = 0x1E3B30;
            }

            // backup timeout du réseau
            int backupTimeOut = this.réseau.TimeOut;           

            String s = "0000";
            Byte[] bufferDonnee = new Byte[1];           

            //boolean
            bool blnSucces = false;

            try
            {
                // explication : on interroge les empreintes des utilisateurs d'une centrale bio vein

                // ensuite on extrait partie des datas en récupérant le numéro d'index,
                // et on va prendre le relai algorithmiquement. 
                int lIndeptEmp = int.Parse(datas.Substring(10, 2), System.Globalization.NumberStyles.HexNumber);

                // augmente temporairement le timeout du réseau
                if (this.réseau.TypeRéseau == TypeRéseau.USB)
                {
                    // 30 s on USB and 60 s elsewhere. The original timeout is restored right after
                    // the request, so the 400-byte reads run with the normal timeout.
                    réseau.TimeOut = 30000;
                }
                else
                {
                    réseau.TimeOut = 60000; //60 secondes pour attendre disponibilité flash
                }

                // en jouant exclusivement avec ce paramètre, on peut afficher soit l'index, soit la totalité des mails/empreintes
                // individuels d'un user donné

                if (this is Centrale_BioVein)
                {
                    // BioVein sends the two zero bytes of s; other types send datas itself.
                    blnSucces = Communiquer(0x10, àLire, s, (byte)(s.Length / 2), 3);
                }
                else
                {
                    blnSucces = Communiquer(0x10, àLire, datas, (byte)(datas.Length / 2), 3);
                }

                 réseau.TimeOut = backupTimeOut;                               

                if (blnSucces && (byte) this.reponse[8] != 0 )
                {    

                    bufferDonnee = new Byte[400];
                    int cpt;

                    // Outside USB: three 128-byte reads plus a 16-byte read at offset 384. On USB:
                    // 25 reads of 16 bytes. Both fill 400 bytes, taken from reply index 8.
                    if (réseau.TypeRéseau != TypeRéseau.USB)
                    {
                        for (cpt = 0 ; cpt < 3; cpt++)
                        {
                            this.Communiquer(0x04, afficherCommande + (cpt * 128), "", 0x80, 0x03);
                            Array.Copy(reponse.ToArray(), 8, bufferDonnee, cpt * 128, (( cpt == 3 ) ? 16 : 128));
                        }
                        this.Communiquer(0x04, afficherCommande + 384, "", 0x10, 0x03);
                        Array.Copy(reponse.ToArray(), 8, bufferDonnee, 384, 16);
                    }
                    else
                    {
                        for (cpt = 0; cpt < 25; cpt++)
                        {
                            this.Communiquer(0x04, afficherCommande + (cpt * 16), "", 0x10, 0x03);
                            Array.Copy(reponse.ToArray(), 8, bufferDonnee, cpt * 16, 16);                        
                        }
                    }                    
                    
                }                

                // ouverture du fichier d'enrôlement en mode écran, on le met temporairement d'baord le travail dans le répertoire d'enrolement
                DataSet ConfigEden = new DataSet();
                // The output folder is the workingDirectory value from the first row of
                // connexion.xml under répertoireConfig. An existing Enrol.bv there is deleted and
                // written again.
                ConfigEden.ReadXml(répertoireConfig + "connexion.xml");
                string strBase = ConfigEden.Tables[0].Rows[0]["workingDirectory"].ToString();
                string workingDirectory = strBase + "\\Enrol.bv";

                if (File.Exists(workingDirectory))
                {
                    File.Delete(workingDirectory);
                }

                FileStream file = new FileStream(workingDirectory, FileMode.Create, FileAccess.Write);
                file.Write(bufferDonnee, 0, bufferDonnee.Length);
                file.Close();                                           

            }
            catch (Exception e)
            {
                TracageErreurs.TraceErreur.TracerErreur(e);
            }
        }

        #endregion

        /// <summary>
        /// Cette méthode envoi et récupère la réponse de la centrale dans le cas d'un test Read-Only
        /// </summary>
        public bool TesterCommunicationC1P2FX(byte codeOp, Int32 adresse, string data, byte taille, int itération)
        {
            // Public entry point to Communiquer with no extra pause.
            return this.Communiquer(codeOp, adresse, data, taille, itération, 0);
        }

        /// <summary>
        /// méthode dont l'objet est d'émettre les commandes et de récupérer les réponses dans les centrales
        /// </summary>
        /// <param name="codeOp">code opération</param>
        /// <param name="adresse">adresse flash</param>
        /// <param name="data">data sur le format bdd</param>
        /// <param name="taille">taille en bytes</param>
        /// <param name="itération">nombre d'itération</param>
        /// <returns>retour un booléen un fonction de la validité de la réponse</returns>
        protected bool Communiquer(byte codeOp, Int32 adresse, string data, byte taille, int itération)
        {
            // Protected shorthand for Communiquer with no extra pause.
            return this.Communiquer(codeOp, adresse, data, taille, itération, 0);
        }

        /// <summary>
        /// Méthode Communiquer avec pause de temporisation en plus.
        /// </summary>
        protected bool Communiquer(byte codeOp, Int32 adresse, string data, byte taille, int itération, int pause)
        {
            // Gestion du cas d'une récupération d'entete centrale, nécessaire car
            // tant que cette information est récupéralble, la touche ne peux pas être marquée.
            // l'info entête innexploitable si appelée avant le processus principal d'initialisation.
            if (this.statutCentrale == StatutCentrale.Déconnectée)
            {
                // A controller that is already Déconnectée gets a single attempt, whatever count
                // the caller asked for.
                itération = 1;
            }
            if (!réseau.EstSocketOuvert)
            {
                // If the socket cannot be opened, every controller on the network is marked
                // RéseauIndisponible, unless this one is in Reset, and false is returned without
                // sending.
                if (!réseau.OuvrirCommunication())
                {
                    if (this.statutCentrale != StatutCentrale.Reset)
                    {
                        foreach (Centrale c in réseau.GetCentrales())
                        {
                            c.StatutCentrale = StatutCentrale.RéseauIndisponible;
                            c.DéclencherOnStatutChange();
                        }                         
                    }
                    return false;
                }
            }

            // FormaterTrame runs once, before the loops, so every attempt and every busy retry
            // resends the same trameEmise.
            FormaterTrame(codeOp, adresse, ref data, taille);

            try
            {
                // This loop repeats only while the controller answers busy (0xED), pausing 50 ms
                // between rounds; any other outcome returns or breaks.
                while (true)
                {
                    bool lblnSuccés = false;
                    // Nécessaire car la diffusion IP est très longue avant de détecter un défaut
                    // que ce soit modem ou IP
                    for (int i = 0; i < itération; i++)
                    {
                        // Up to itération attempts, each raising onTrameEmise. On USB a failed
                        // attempt waits 2 s before the next one.
                        DéclencherOnTrameEmise();
                        if (réseau.EmettreTrame(trameEmise, ref reponse, this, pause))
                        {
                            lblnSuccés = true;
                            break;
                        }
                        if (réseau.TypeRéseau == TypeRéseau.USB)
                        {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                    this.EstTailleRéponseDéterminée = false;
                    // No answer after all attempts: unless in Reset, the controller is marked
                    // Déconnectée.
                    if (!lblnSuccés)
                    {
                        if (statutCentrale != StatutCentrale.Reset)
                        {
                            statutCentrale = StatutCentrale.Déconnectée;
                            this.DéclencherOnStatutChange();
                        }
                        SetTrameReçue();
                        DéclencherOnTrameReçue();
                        
                        return false;
                    }
                    // The last byte is set aside, the rest is XOR-decoded with CoderTrame, and the
                    // last byte is put back undecoded. The checks below therefore see decoded data
                    // followed by a raw final byte.
                    Byte CheckSumReponse = (Byte)reponse[reponse.Count - 1];
                    reponse.RemoveAt(reponse.Count - 1);
                    CoderTrame(ref reponse);
                    reponse.Add(CheckSumReponse);

                    SetTrameReçue();
                    DéclencherOnTrameReçue();

                    int index;
                    int adresseL;
                    // The reply layout differs by family. On C1P2FX and BioVein the reply needs at
                    // least 8 bytes, the address is the three bytes at 3 to 5 and the opcode echo
                    // is at 7; bytes 01 7A 30 give address 96816. Elsewhere the address is the two
                    // bytes at 2 and 3 and the echo is at 4.
                    if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                    {
                        if (reponse.Count < 8)
                        {
                            return false;
                        }
                        index = 7;
                        adresseL = (byte)this.reponse[3] * 65536 + (byte)this.reponse[4] * 256 + (byte)this.reponse[5];
                    }
                    else
                    {
                        index = 4;
                        adresseL = (byte)this.reponse[2] * 256 + (byte)this.reponse[3];
                    }

                    if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                    {
                        if ((byte)this.reponse[0] != 0x05 || (byte)this.reponse[reponse.Count - 1] != 0x06)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Replies from the other types must start with the low byte of
                        // adresseCentrale shifted left by two, plus 2 (address 5 gives 0x16), and
                        // end with 0x03. C1P2FX and BioVein replies must start with 0x05 and end
                        // with 0x06.
                        Byte Begin = (byte)((byte)adresseCentrale << 2);
                        Byte ack = (byte)(Begin + 2);
                        if (((byte)this.reponse[0] != ack || (byte)this.reponse[reponse.Count - 1] != 0x03))
                        {
                            return false;
                        }
                    }

                    // The echoed address must equal the requested one, so a reply carrying another
                    // address is rejected.
                    if (adresseL != adresse)
                    {
                        return false;
                    }

                    if (this is Centrale_C1P2FXGénérique || this is Centrale_BioVein)
                    {
                        if (!this.estCrcValide())
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Checksum rule for the other types: the XOR of all bytes between the
                        // first and the last must be 0.
                        Byte checkSumCalc = 0;
                        for (int i = 1; i < reponse.Count - 1; i++)
                        {                            
                            checkSumCalc ^= byte.Parse(reponse[i].ToString());
                        }

                        if (checkSumCalc != 0x00)
                        {
                            return false;
                        }
                    }

                    // A valid reply echoes the opcode plus 2: a read with 0x00 expects 0x02, and a
                    // write with 0x0B expects 0x0D. 0xED means busy: the status becomes Occupée
                    // unless in MAJ, and the frame is sent again. Any other code fails.
                    if ((byte)this.reponse[index] == (byte)(codeOp + 2))
                    {

                        break;
                    }
                    else if ((byte)this.reponse[index] == 0xED)
                    {
                        if (this.statutCentrale != StatutCentrale.MAJ)
                        {
                            this.statutCentrale = StatutCentrale.Occupée;
                            this.DéclencherOnStatutChange();
                        }
                    }
                    else
                    {
                        return false;
                    }
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
                return false;
            }

            // Cette ligne nécessaire car la sélection de la commande d'un central data se codé sur quatre bits, l'info
            // récupérée peut être occupée par le polling du central data principal.

            if (this.statutCentrale != StatutCentrale.MotPasseIncorrect
                && this.statutCentrale != StatutCentrale.MAJ
                && this.statutCentrale != StatutCentrale.Reset
                && statutCentrale != StatutCentrale.VersionIncompatible
                && statutCentrale != StatutCentrale.EcritureFlash
                && statutCentrale != StatutCentrale.Nominal
                && statutCentrale != StatutCentrale.TypeIncompatible
                && statutCentrale != StatutCentrale.Collecte)
            {
                // A successful exchange moves the controller to Nominal from any status not
                // listed, such as Occupée, Déconnectée, RéseauIndisponible or HorsConnexion.
                statutCentrale = StatutCentrale.Nominal;
                this.DéclencherOnStatutChange();
            }
            return true;
        }

        #region Méthodes déclenchant des événements

        /// <summary>
        /// Each handler whose target is a Windows Forms control is run through Control.Invoke,
        /// synchronously on that control's thread. Other handlers, including static ones with a
        /// null target, run on the calling thread.
        /// </summary>
        protected void DéclencherOnTrameReçue()
        {
            if (this.onTrameReçue != null)
            {
                foreach (Delegate d in this.onTrameReçue.GetInvocationList())
                {
                    CentraleEventHandler ev = (CentraleEventHandler)d;
                    if (ev.Target is System.Windows.Forms.Control)
                    {
                        (ev.Target as System.Windows.Forms.Control).Invoke(ev, this);
                    }
                    else
                    {
                        ev(this);
                    }
                }
            }
        }
        /// <summary>
        /// Same per-handler dispatch for sent frames. Communiquer raises it once per attempt and
        /// ChargerLoader once per line.
        /// </summary>
        protected void DéclencherOnTrameEmise()
        {
            if (this.onTrameEmise != null)
            {
                foreach (Delegate d in this.onTrameEmise.GetInvocationList())
                {
                    CentraleEventHandler ev = (CentraleEventHandler)d;
                    if (ev.Target is System.Windows.Forms.Control)
                    {
                        (ev.Target as System.Windows.Forms.Control).Invoke(ev, this);
                    }
                    else
                    {
                        ev(this);
                    }
                }
            }
        }

        /// <summary>
        /// This raiser and the ones after it call their handlers directly on the current thread,
        /// with no marshalling.
        /// </summary>
        protected void DéclencherOnCommandeEmise()
        {
            if (this.onCommandeEmise != null)
            {
                this.onCommandeEmise(this);
            }
        }

        /// <summary>
        /// Public, unlike the other raisers. Handlers run on the calling thread.
        /// </summary>
        public void DéclencherOnStatutChange()
        {
            if (this.onStatutChange != null)
            {
                this.onStatutChange(this);
            }
        }

        protected void DéclencherOnVersionCentraleChange()
        {
            if (this.onVersionCentraleChange != null)
            {
                this.onVersionCentraleChange(this);
            }
        }

        protected void DéclencherOnNuméroSérieChange()
        {
            if (this.onNuméroSérieChange != null)
            {
                this.onNuméroSérieChange(this);
            }
        }

        protected void DéclencherOnEntêteChange()
        {
            if (this.onEntêteChange != null)
            {
                this.onEntêteChange(this);
            }
        }

        protected void DéclencherOnEvènementsReceived()
        {
            if (this.onEvènementsReceived != null)
            {
                this.onEvènementsReceived(this);
            }
        }

        protected void DéclencherOnEvènementReceiving(InfoEvènements e)
        {
            if (this.onEvènementsReceiving != null)
            {
                this.onEvènementsReceiving(this, e);
            }
        }

        protected void DéclencherOnInit()
        {
            if (OnInit != null)
            {
                this.OnInit(this);
            }
        }

        protected void DéclencherOnEvènementsJBReceived()
        {
            if (this.onEvènementsJBReceived != null)
            {
                this.onEvènementsJBReceived(this);
            }
        }

        protected void DéclencherOnEvènementJBReceiving(InfoEvènementsJB e)
        {
            if (this.onEvènementsJBReceiving != null)
            {
                this.onEvènementsJBReceiving(this, e);
            }
        }

        protected void DéclencherOnDongleDétection(int valeurDongle)
        {
            this.OnDongleDétection(valeurDongle);
        }

        /// <summary>
        /// Raised by Travailler when the dongle probe fails on a C4PlusGénérique that reports
        /// C4PlusFX4_0.
        /// </summary>
        protected void DemanderChangementTypeCentrale()
        {
            this.ChangerTypeCentrale(this);
        }

        #endregion
    }
}
