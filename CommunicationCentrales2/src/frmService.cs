/*
 * Hosts the communication service in a hidden Windows Forms form. It builds network and centrale
 * objects from the rows objMappage returns, launches each network, and then keeps the objects and
 * the database in step from background threads. Handlers attached to every centrale either call
 * objMappage at once or put the centrale, or a copy of the event, into one of the locked queues;
 * GérerEvènementsObjets empties those queues in a fixed order with a 5 ms pause between passes.
 * InstructionsBddVersCentrale polls once a second for image requests and pending commands, sets
 * request flags on the matching centrales, updates modem connection requests, and ends each pass
 * by reconciling objects with the database in MapperLesObjets. TraiterFichiersXML calls
 * Réservations.Résa.TraiterXML every second. Once QuitterApplication is set, timer1 starts
 * Quitter, which waits for idle centrales and empty queues and then kills the process.
 */
using System;
using System.Data;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using Communication;
using MappingServiceBdd;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace CommunicationCentrales2
{
    /// <summary>
    /// The form hosts the whole service. It is created minimized, hidden as soon as it is first
    /// shown, and made visible only through DemanderMotDePasse from the tray icon or its menu. The
    /// lasting work runs on the threads started in InitialiserService and on the two timers, so
    /// closing the window never stops the service; only Quitter ends the process.
    /// </summary>
    public class frmService : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds every network. FabriqueObjets fills it, and MapperLesObjets later adds or removes
        /// networks. The consumer loop, the command loop, the image thread and several handlers
        /// enumerate it to find centrales by NuméroCentrale.
        /// </summary>
        private List<Réseau> réseaux = new List<Réseau>();
        /// <summary>
        /// Queues filled by the centrale event handlers and drained one item per pass by
        /// GérerEvènementsObjets. The Centrale queues hold a centrale at most once, because the
        /// consumer reads its current values when it dequeues it. The handlers run on the networks'
        /// threads: each queue is locked on itself by its handler and by the consumer.
        /// </summary>
        private List<Centrale> CentralesOnStatutChange = new List<Centrale>();
        /// <summary>
        /// Fed by objCentrale_onCommandeEmise. The consumer writes DernierIndexCommande as it
        /// stands when the item is dequeued, so several commands emitted between two passes lead to
        /// a single UpdateCompteurCommande call.
        /// </summary>
        private List<Centrale> CentralesOnCommandeEmise = new List<Centrale>();
        /// <summary>
        /// Fed by objCentrale_onEvènementsReceived. The consumer writes NombreEvènementsBase and
        /// CompteurEvènementsBase, the two counters AjouterCentrale loads from the prochainEvt and
        /// AncienNbEvtCent columns.
        /// </summary>
        private List<Centrale> CentralesOnEvènementsReceived = new List<Centrale>();
        /// <summary>
        /// JB counterpart of the queue above. The consumer writes NombreEvènementsJBBase and
        /// CompteurEvènementsJBBase, which are loaded at creation from prochainEvtJB and
        /// AncienNbEvtCJB.
        /// </summary>
        private List<Centrale> CentralesOnEvènementsReceivedJB = new List<Centrale>();
        /// <summary>
        /// Unlike the Centrale queues, this one holds a value copy of every received event with no
        /// duplicate check. Two identical events are therefore both inserted, and events are
        /// handled in arrival order, one per pass.
        /// </summary>
        private List<Evènement> CentralesOnEvènementsReceiving = new List<Evènement>();
        /// <summary>
        /// Fingerprint events are kept the same way. Each EvènementJB copies badge, index, nature
        /// and fingerprint at enqueue time, so the consumer never reads the centrale again for
        /// them.
        /// </summary>
        private List<EvènementJB> CentralesOnEvènementsReceivingJB = new List<EvènementJB>();
        /// <summary>
        /// This is the only queue the consumer empties completely in one pass. Each item is written
        /// with whatever GetImageEntête returns at that moment.
        /// </summary>
        private List<Centrale> CentralesOnEntêteChange = new List<Centrale>();
        /// <summary>
        /// Fed by objCentrale_OnInit. Each dequeued centrale leads to one
        /// UpdateInitialisationCentrale call with its number.
        /// </summary>
        private List<Centrale> CentralesOnInit = new List<Centrale>();
        /// <summary>
        /// Fed by objCentrale_onNuméroSérieChange. The consumer writes the centrale's NuméroSérie
        /// as read at dequeue time.
        /// </summary>
        private List<Centrale> CentralesOnNuméroSérieChange = new List<Centrale>();
        /// <summary>
        /// Fed by objCentrale_onVersionCentraleChange. The consumer writes the centrale's
        /// VersionCentrale as read at dequeue time.
        /// </summary>
        private List<Centrale> CentralesOnVersionCentraleChange = new List<Centrale>();
        /// <summary>
        /// Path of the file GestionPosteClient rewrites on each two-second tick. It is built in
        /// ConfigurerPauseInterTrames and stays empty if reading either XML file there throws
        /// first.
        /// </summary>
        private string fichierMisAlheure = "";

        #region struct

        /// <summary>
        /// Being a struct, each queued item is a copy, so later changes to the event arguments
        /// cannot affect what the consumer writes.
        /// </summary>
        private struct EvènementJB
        {
            public int numéroCentrale;
            public long numéroBadge;
            public string empreinte;
            public int indexEmpreinte;
            public int nature;

            /// <summary>
            /// The parameter order (centrale, badge, index, nature, bytes) differs from the field
            /// order. The bytes become a string here with Encoding.Default, whose code page depends
            /// on platform and machine, and that string is what UpdateEmpreinte later receives.
            /// </summary>
            public EvènementJB(int numéroCentrale, long numéroBadge, int indexEmpreinte, int nature, byte[] empreinte)
            {
                this.numéroCentrale = numéroCentrale;
                this.numéroBadge = numéroBadge;
                this.empreinte = System.Text.Encoding.Default.GetString(empreinte);
                this.indexEmpreinte = indexEmpreinte;
                this.nature = nature;
            }
        }

        /// <summary>
        /// Snapshot of one received event. dateEvt and heure keep the strings from the event
        /// arguments and reach InsérerEvènements unchanged. For BioVein centrales, numéroBadge may
        /// already have been replaced by objCentrale_onEvènementsReceiving.
        /// </summary>
        private struct Evènement
        {
            public int numéroCentrale;
            public string dateEvt;
            public int lecteur;
            public int nature;
            public long numéroBadge;
            public string heure;

            public Evènement(int numéroCentrale, string dateEvt, int lecteur, int nature, long numéroBadge, string heure)
            {
                this.numéroCentrale = numéroCentrale;
                this.dateEvt = dateEvt;
                this.lecteur = lecteur;
                this.nature = nature;
                this.numéroBadge = numéroBadge;
                this.heure = heure;
            }
        }

        #endregion

        #region Attributs
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox txtMessage;
        private System.Windows.Forms.ComboBox cmbRéseau;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem controllerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem quitterToolStripMenuItem;
        private System.Windows.Forms.Button btnPause;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button btnListerThreads;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cmbPauseInterTrames;
        /// <summary>
        /// Handed from DemanderCréationImage to the ThreadCréationImage it starts. A new list is
        /// assigned on each call, and the thread keeps its own reference to the list it was started
        /// for.
        /// </summary>
        private List<int> numérosCentralesPourCréationImage;
        /// <summary>
        /// Latest DataSet from GetRéseauxEtCentrales, replaced on every MapperLesObjets pass.
        /// cmbRéseau is rebound to it by Timer1_Tick only when estListeDesRéseauxModifiée is set.
        /// </summary>
        private DataSet dsRéseauxEtCentrales;
        /// <summary>
        /// Shared by the UI, the three worker threads and the centrale handlers.
        /// ThreadCréationImage builds images with its own Mappage objects but falls back on this
        /// one in its catch.
        /// </summary>
        private Mappage objMappage;
        /// <summary>
        /// Toggled by btnPause. While true, both frame handlers skip writing to txtMessage.
        /// </summary>
        private bool estEnPause;
        /// <summary>
        /// Set on the command thread by MapperLesObjets and read then cleared on the UI thread by
        /// Timer1_Tick, so the combo box's DataSource is only changed on the UI thread.
        /// </summary>
        private bool estListeDesRéseauxModifiée = false;
        /// <summary>
        /// Set by the tray menu's Quitter item or by command 16. Timer1_Tick clears it before
        /// starting a Quitter thread, so each setting leads to one thread.
        /// </summary>
        private bool QuitterApplication = false;
        /// <summary>
        /// True only between a correct password in DemanderMotDePasse and the next close request;
        /// the frame handlers write nothing while it is false.
        /// </summary>
        private bool estContrôleurAffiché = false;
        /// <summary>
        /// Only avecpassage is compared, in the series-counting part of TraiterEvènements, against
        /// the badge's typeSérie column.
        /// </summary>
        private enum TypeSérie { Normal = 0, AvecCode = 1, avecpassage = 2 }
        /// <summary>
        /// These values are used both as a badge's StatutAPB and as a reader's modeAPB;
        /// TraiterEvènements maps reader modes onto badge statuses and remiseAPG maps badge
        /// statuses onto TrazApb values.
        /// </summary>
        private enum StatutAPBBadge { apbNeutre = 0, apbEntré = 1, apbSorti = 2, apbPasse = 3 }
        #endregion

        #region Constructeurs / Destructeurs
        /// <summary>
        /// InitializeComponent must come first because InitialiserService binds cmbRéseau. The
        /// networks are already launched and the worker threads started when
        /// ConfigurerPauseInterTrames applies the saved pause value and sets fichierMisAlheure.
        /// </summary>
        public frmService()
        {
            InitializeComponent();
            InitialiserService();
            ConfigurerPauseInterTrames();
        }

        /// <summary>
        /// The designer container owns the tray icon, its context menu and both timers, so
        /// disposing it releases them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Code généré par le Concepteur Windows Form
        /// <summary>
        /// Designer layout. timer1 calls Timer1_Tick every 2,000 ms (2 s) and timer2 calls
        /// timer2_Tick every 21,600,000 ms (6 hours); both start enabled. button1 and
        /// btnListerThreads start disabled, and the window starts minimized. Shown, FormClosing and
        /// FormClosed are wired to the handlers that hide the window, cancel closing and signal the
        /// stop.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmService));
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.cmbRéseau = new System.Windows.Forms.ComboBox();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.controllerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.quitterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.btnPause = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.button1 = new System.Windows.Forms.Button();
            this.btnListerThreads = new System.Windows.Forms.Button();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.cmbPauseInterTrames = new System.Windows.Forms.ComboBox();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtMessage
            // 
            this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessage.Location = new System.Drawing.Point(1, 32);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtMessage.Size = new System.Drawing.Size(709, 482);
            this.txtMessage.TabIndex = 1;
            // 
            // cmbRéseau
            // 
            this.cmbRéseau.FormattingEnabled = true;
            this.cmbRéseau.Location = new System.Drawing.Point(1, 5);
            this.cmbRéseau.Name = "cmbRéseau";
            this.cmbRéseau.Size = new System.Drawing.Size(175, 21);
            this.cmbRéseau.TabIndex = 4;
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon1.BalloonTipText = "Permet de contrôler \r\nl\'état de communication des centrales";
            this.notifyIcon1.BalloonTipTitle = "Senator Fx Controller";
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "Senator Fx Service Controller";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.controllerToolStripMenuItem,
            this.quitterToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(122, 48);
            // 
            // controllerToolStripMenuItem
            // 
            this.controllerToolStripMenuItem.Name = "controllerToolStripMenuItem";
            this.controllerToolStripMenuItem.Size = new System.Drawing.Size(121, 22);
            this.controllerToolStripMenuItem.Text = "Controller";
            this.controllerToolStripMenuItem.Click += new System.EventHandler(this.controllerToolStripMenuItem_Click);
            // 
            // quitterToolStripMenuItem
            // 
            this.quitterToolStripMenuItem.Name = "quitterToolStripMenuItem";
            this.quitterToolStripMenuItem.Size = new System.Drawing.Size(121, 22);
            this.quitterToolStripMenuItem.Text = "Quitter";
            this.quitterToolStripMenuItem.Click += new System.EventHandler(this.quitterToolStripMenuItem_Click);
            // 
            // btnPause
            // 
            this.btnPause.Location = new System.Drawing.Point(182, 4);
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new System.Drawing.Size(63, 22);
            this.btnPause.TabIndex = 5;
            this.btnPause.Text = "Pause";
            this.btnPause.UseVisualStyleBackColor = true;
            this.btnPause.Click += new System.EventHandler(this.btnPause_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 2000;
            this.timer1.Tick += new System.EventHandler(this.Timer1_Tick);
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.Enabled = false;
            this.button1.Location = new System.Drawing.Point(607, 4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(103, 21);
            this.button1.TabIndex = 6;
            this.button1.Text = "Afficher les objets";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // btnListerThreads
            // 
            this.btnListerThreads.Enabled = false;
            this.btnListerThreads.Location = new System.Drawing.Point(500, 4);
            this.btnListerThreads.Name = "btnListerThreads";
            this.btnListerThreads.Size = new System.Drawing.Size(101, 21);
            this.btnListerThreads.TabIndex = 7;
            this.btnListerThreads.Text = "Lister les threads";
            this.btnListerThreads.UseVisualStyleBackColor = true;
            this.btnListerThreads.Click += new System.EventHandler(this.btnListerThreads_Click);
            // 
            // timer2
            // 
            this.timer2.Enabled = true;
            this.timer2.Interval = 21600000;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(264, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Pause inter-trames :";
            // 
            // cmbPauseInterTrames
            // 
            this.cmbPauseInterTrames.FormattingEnabled = true;
            this.cmbPauseInterTrames.Items.AddRange(new object[] {
            "20",
            "40",
            "60",
            "80",
            "100",
            "150",
            "200",
            "250",
            "500",
            "1000"});
            this.cmbPauseInterTrames.Location = new System.Drawing.Point(370, 5);
            this.cmbPauseInterTrames.Name = "cmbPauseInterTrames";
            this.cmbPauseInterTrames.Size = new System.Drawing.Size(74, 21);
            this.cmbPauseInterTrames.TabIndex = 9;
            this.cmbPauseInterTrames.SelectedIndexChanged += new System.EventHandler(this.cmbPauseInterTrames_SelectedIndexChanged);
            // 
            // frmService
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(714, 526);
            this.Controls.Add(this.cmbPauseInterTrames);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnPause);
            this.Controls.Add(this.btnListerThreads);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.cmbRéseau);
            this.Controls.Add(this.txtMessage);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmService";
            this.Text = "Senator FX Service Controller";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Shown += new System.EventHandler(this.frmService_Shown);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmService_FormClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmService_FormClosing);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion


        /// <summary>
        /// Reads the saved inter-frame pause if configPIT.xml exists and stores it in the static
        /// Centrale.PauseInterTrame. It then derives the exchange file path from the
        /// workingDirectory value in connexion.xml. Both steps share one try, so any failure is
        /// traced and leaves the remaining work undone.
        /// </summary>
        private void ConfigurerPauseInterTrames()
        {
            try
            {
                string fic = @"C:\eden_config\configPIT.xml";
                DataSet ds;
                int pit;

                if (File.Exists(fic))
                {
                    ds = new DataSet();
                    ds.ReadXml(fic);
                    // Reads the first cell of the first table. A missing row or non-numeric text
                    // throws, and the shared catch then also skips the connexion.xml step.
                    pit = int.Parse(ds.Tables[0].Rows[0][0].ToString());
                    Centrale.PauseInterTrame = pit;
                }

                // There is no existence check for connexion.xml, so a missing file throws into the
                // catch and fichierMisAlheure keeps its empty value.
                string dirConn = @"C:\eden_config\";
                DataSet dsConn = new DataSet();
                dsConn.ReadXml(dirConn + "connexion.xml");
                string directory = dsConn.Tables[0].Rows[0]["workingDirectory"].ToString();
                // Drops the last seven characters of workingDirectory: X:\data\ABCDEFG becomes
                // X:\data\, and the exchange file becomes X:\data\connexion.exchange. A value
                // shorter than seven characters throws ArgumentOutOfRangeException.
                directory = directory.Substring(0, directory.Length - 7);
                fichierMisAlheure = directory + "connexion.exchange";
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }
        }

        /// <summary>
        /// Builds the objects, binds the network combo box, launches the networks and then starts
        /// three endless worker threads. FabriqueObjets must run first because the binding reads
        /// dsRéseauxEtCentrales. An exception anywhere is traced and leaves the later steps undone.
        /// </summary>
        private void InitialiserService()
        {
            try
            {
                FabriqueObjets();
                cmbRéseau.DataSource = dsRéseauxEtCentrales.Tables["Réseau"];
                cmbRéseau.DisplayMember = "Libellé";
                cmbRéseau.ValueMember = "Réseau";
                // Attached only after the DataSource is set, so the selection made by the initial
                // binding does not go through the handler.
                cmbRéseau.SelectedValueChanged += new EventHandler(cmbRéseau_SelectedValueChanged);
                // Lancer is called on every network before any worker thread starts polling.
                LancerRéseaux();
                Application.ApplicationExit += new EventHandler(Application_ApplicationExit);

                ThreadStart startInstructions = new ThreadStart(InstructionsBddVersCentrale);
                // None of the three threads sets IsBackground, so each is a foreground thread
                // whose endless loop keeps the process alive. Quitter ends them by killing the
                // process.
                Thread threadBddCentrale = new Thread(startInstructions);
                threadBddCentrale.Priority = ThreadPriority.Lowest;
                threadBddCentrale.Start();

                ThreadStart startEvenements = new ThreadStart(GérerEvènementsObjets);
                // The queue consumer runs at Normal priority while both polling threads run at
                // Lowest, which favours draining the queues when the CPU is busy.
                Thread threadGérerEvènements = new Thread(startEvenements);
                threadGérerEvènements.Priority = ThreadPriority.Normal;
                threadGérerEvènements.Start();

                ThreadStart startTraiterFichiers = new ThreadStart(TraiterFichiersXML);
                Thread threadTraiterFichiersXML = new Thread(startTraiterFichiers);
                threadTraiterFichiersXML.Priority = ThreadPriority.Lowest;
                threadTraiterFichiersXML.Start();
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }
        }

        /// <summary>
        /// Signals the stop through objMappage when the message loop ends. FormClosed does the
        /// same, and Quitter calls it followed by ResetArrêtApplication.
        /// </summary>
        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            objMappage.SetArrêtApplication();
        }

        /// <summary>
        /// Each pass creates a new Résa, subscribes the handler on that fresh object, calls
        /// TraiterXML and then sleeps for one second. Exceptions are traced and the loop goes on.
        /// </summary>
        private void TraiterFichiersXML()
        {
            while (true)
            {
                try
                {
                    Réservations.Résa objRésa = new Réservations.Résa();
                    objRésa.OnFichierXMLTraité += new EventHandler(objRésa_OnFichierXMLTraité);
                    objRésa.TraiterXML();
                    System.Threading.Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    TracageErreurs.TraceErreur.TracerErreur(ex);
                }
            }
        }

        /// <summary>
        /// Runs on the thread that raises OnFichierXMLTraité, here the TraiterFichiersXML thread.
        /// It requests image creation centrale by centrale and skips any object that is a
        /// Centrale_C1P2FXGénérique, subclasses included, since the is test also matches them.
        /// </summary>
        private void objRésa_OnFichierXMLTraité(object sender, EventArgs e)
        {
            // Passer la demande de création images à vrai sur toutes les centrales
            foreach (Réseau réseau in réseaux)
            {
                foreach (Centrale objCentrale in réseau.GetCentrales())
                {
                    if (!(objCentrale is Centrale_C1P2FXGénérique))
                    {
                        objMappage.UpdateDemandeCréationImage(objCentrale.NuméroCentrale, true);
                    }
                }
            }
        }

        /// <summary>
        /// Endless loop on its own Normal-priority thread. Each pass visits the queues in a fixed
        /// order: status, command index, serial number, version, events, event counters, JB events,
        /// JB counters, header, init. Each lock is held for the database calls on one item, so a
        /// handler adding to that queue waits meanwhile.
        /// </summary>
        private void GérerEvènementsObjets()
        {
            while (true)
            {
                try
                {
                    // Number and status are read at dequeue time. If a centrale changed status
                    // several times since the last pass, only the latest status is handled and the
                    // intermediate ones produce no event.
                    lock (CentralesOnStatutChange)
                    {
                        if (CentralesOnStatutChange.Count != 0)
                        {
                            if (CentralesOnStatutChange[0] != null)
                            {
                                int numéroCentrale = CentralesOnStatutChange[0].NuméroCentrale;
                                StatutCentrale statut = CentralesOnStatutChange[0].StatutCentrale;
                                // The item is removed before the database calls, so a status item
                                // whose calls throw is dropped rather than retried.
                                CentralesOnStatutChange.Remove(CentralesOnStatutChange[0]);
                                // statutBdd is read before the update just below, so both switches
                                // compare the previous database status with the new one.
                                StatutCentrale statutBdd = (StatutCentrale)objMappage.GetStatutCentrale(numéroCentrale);
                                if (statut != statutBdd)
                                {
                                    objMappage.UpdateStatutCentrale(numéroCentrale, (int)statut);
                                }

                                // Both strings are wrapped in # and use the T format, the current
                                // culture's long time pattern, so their exact text depends on the
                                // machine's regional settings.
                                string dateEvt = "#" + System.DateTime.Now.ToString("yyyy-MM-dd") + " " + System.DateTime.Now.ToString("T") + "#";
                                string heure = "#" + System.DateTime.Now.ToString("T") + "#";

                                // A ClientWeb status on either side produces no connection event,
                                // although the database status is still updated above.
                                if (statutBdd != StatutCentrale.ClientWeb && statut != StatutCentrale.ClientWeb)
                                {
                                    // Leaving Init or CommunicationMonoCentrale for any other
                                    // status inserts a Deconnexion event. For example, statutBdd
                                    // Init with statut Prête gives Deconnexion, while Init to
                                    // CommunicationMonoCentrale gives nothing.
                                    if (statutBdd == StatutCentrale.Init || statutBdd == StatutCentrale.CommunicationMonoCentrale)
                                    {
                                        switch (statut)
                                        {
                                            case StatutCentrale.Init:
                                            case StatutCentrale.CommunicationMonoCentrale:
                                                break;

                                            default:

                                                objMappage.InsérerEvènements(numéroCentrale, dateEvt,
                                                    0,
                                                    (int)TypeEvènement.Deconnexion,
                                                    0L,
                                                    heure);

                                                break;
                                        }
                                    }

                                    // The reverse move, from any other status into Init or
                                    // CommunicationMonoCentrale, inserts a Connexion event; for
                                    // example, statutBdd Prête with statut Init gives Connexion.
                                    // The two branches need opposite statutBdd groups, so one
                                    // change never inserts both events.
                                    switch (statutBdd)
                                    {
                                        case StatutCentrale.Init:
                                        case StatutCentrale.CommunicationMonoCentrale:
                                            break;

                                        default:

                                            if (statut == StatutCentrale.Init || statut == StatutCentrale.CommunicationMonoCentrale)
                                            {
                                                objMappage.InsérerEvènements(numéroCentrale, dateEvt,
                                                    0,
                                                    (int)TypeEvènement.Connexion,
                                                    0L,
                                                    heure);
                                            }

                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // A null entry is dropped without any database call.
                                CentralesOnStatutChange.RemoveAt(0);
                            }
                        }
                    }

                    // In this queue and the others with this shape, the update comes before
                    // Remove. An item whose call throws therefore stays at the head: the outer
                    // catch traces the error and the item is tried again on the next pass.
                    lock (CentralesOnCommandeEmise)
                    {
                        if (CentralesOnCommandeEmise.Count != 0)
                        {
                            if (CentralesOnCommandeEmise[0] != null)
                            {
                                // Writes DernierIndexCommande as read now, not as it was when the
                                // event was raised.
                                objMappage.UpdateCompteurCommande(CentralesOnCommandeEmise[0].NuméroCentrale, CentralesOnCommandeEmise[0].DernierIndexCommande);
                                CentralesOnCommandeEmise.Remove(CentralesOnCommandeEmise[0]);
                            }
                            else
                            {
                                CentralesOnCommandeEmise.RemoveAt(0);
                            }
                        }
                    }

                    lock (CentralesOnNuméroSérieChange)
                    {
                        if (CentralesOnNuméroSérieChange.Count != 0)
                        {
                            if (CentralesOnNuméroSérieChange[0] != null)
                            {
                                objMappage.UpdateNuméroSérie(CentralesOnNuméroSérieChange[0].NuméroCentrale, CentralesOnNuméroSérieChange[0].NuméroSérie);
                                CentralesOnNuméroSérieChange.Remove(CentralesOnNuméroSérieChange[0]);
                            }
                            else
                            {
                                CentralesOnNuméroSérieChange.RemoveAt(0);
                            }
                        }
                    }

                    lock (CentralesOnVersionCentraleChange)
                    {
                        if (CentralesOnVersionCentraleChange.Count != 0)
                        {
                            if (CentralesOnVersionCentraleChange[0] != null)
                            {
                                objMappage.UpdateVersionCentrale(CentralesOnVersionCentraleChange[0].NuméroCentrale, CentralesOnVersionCentraleChange[0].VersionCentrale);
                                CentralesOnVersionCentraleChange.Remove(CentralesOnVersionCentraleChange[0]);
                            }
                            else
                            {
                                CentralesOnVersionCentraleChange.RemoveAt(0);
                            }
                        }
                    }

                    // All of the event handling, TraiterEvènements included, runs while this lock
                    // is held. A centrale raising onEvènementsReceiving therefore waits in its
                    // handler until the current event is fully processed.
                    lock (CentralesOnEvènementsReceiving)
                    {
                        if (CentralesOnEvènementsReceiving.Count != 0)
                        {
                            try
                            {
                                // resultNumBadge is the value stored. For automation start or end
                                // events it becomes the index returned by GetIndexAutomatisme,
                                // while TraiterEvènements still receives the queued numéroBadge.
                                long resultNumBadge = CentralesOnEvènementsReceiving[0].numéroBadge;

                                if (CentralesOnEvènementsReceiving[0].nature == (int)TypeEvènement.DECLENCHEMENT_AUTOMATISME || CentralesOnEvènementsReceiving[0].nature == (int)TypeEvènement.FIN_AUTOMATISME)
                                {
                                    resultNumBadge = objMappage.GetIndexAutomatisme(CentralesOnEvènementsReceiving[0].numéroCentrale, CentralesOnEvènementsReceiving[0].numéroBadge);
                                }

                                objMappage.InsérerEvènements(CentralesOnEvènementsReceiving[0].numéroCentrale, CentralesOnEvènementsReceiving[0].dateEvt,
                                    CentralesOnEvènementsReceiving[0].lecteur,
                                    CentralesOnEvènementsReceiving[0].nature,
                                    resultNumBadge, CentralesOnEvènementsReceiving[0].heure);
                                // Runs only after the insert succeeds. If processing throws, the
                                // inserted event row stays and the event is not processed again.
                                TraiterEvènements(CentralesOnEvènementsReceiving[0].numéroCentrale, CentralesOnEvènementsReceiving[0].dateEvt,
                                    CentralesOnEvènementsReceiving[0].lecteur, CentralesOnEvènementsReceiving[0].nature,
                                    CentralesOnEvènementsReceiving[0].numéroBadge);
                            }
                            catch (Exception ex)
                            {
                                TracageErreurs.TraceErreur.TracerErreur(ex);
                            }
                            finally
                            {
                                // The event is removed in finally, so an event whose insert or
                                // processing throws is traced and not retried.
                                CentralesOnEvènementsReceiving.Remove(CentralesOnEvènementsReceiving[0]);
                            }
                        }
                    }

                    // Like the other Centrale queues, this writes the counters as they stand on
                    // the centrale at dequeue time, not when the event was raised.
                    lock (CentralesOnEvènementsReceived)
                    {
                        if (CentralesOnEvènementsReceived.Count != 0)
                        {
                            if (CentralesOnEvènementsReceived[0] != null)
                            {
                                objMappage.UpdateCompteursEvènements(CentralesOnEvènementsReceived[0].NuméroCentrale,
                                     CentralesOnEvènementsReceived[0].NombreEvènementsBase, CentralesOnEvènementsReceived[0].CompteurEvènementsBase);
                                CentralesOnEvènementsReceived.Remove(CentralesOnEvènementsReceived[0]);
                            }
                            else
                            {
                                CentralesOnEvènementsReceived.RemoveAt(0);
                            }
                        }
                    }

                    // Each JB event makes two calls, InsérerCommandeJB and then UpdateEmpreinte;
                    // if the first throws, the second is skipped.
                    lock (CentralesOnEvènementsReceivingJB)
                    {
                        if (CentralesOnEvènementsReceivingJB.Count != 0)
                        {
                            try
                            {
                                objMappage.InsérerCommandeJB(CentralesOnEvènementsReceivingJB[0].numéroBadge,
                                                                    CentralesOnEvènementsReceivingJB[0].indexEmpreinte, CentralesOnEvènementsReceivingJB[0].nature,
                                                                    CentralesOnEvènementsReceivingJB[0].numéroCentrale);

                                objMappage.UpdateEmpreinte(CentralesOnEvènementsReceivingJB[0].empreinte, CentralesOnEvènementsReceivingJB[0].numéroBadge,
                                                                    CentralesOnEvènementsReceivingJB[0].indexEmpreinte, CentralesOnEvènementsReceivingJB[0].nature);
                            }
                            catch (Exception ex)
                            {
                                // Errors here go only to the console, not to TracerErreur, and the
                                // item is still removed in finally.
                                System.Console.WriteLine(ex.Message);
                            }
                            finally
                            {
                                CentralesOnEvènementsReceivingJB.Remove(CentralesOnEvènementsReceivingJB[0]);
                            }
                        }
                    }

                    lock (CentralesOnEvènementsReceivedJB)
                    {
                        if (CentralesOnEvènementsReceivedJB.Count != 0)
                        {
                            if (CentralesOnEvènementsReceivedJB[0] != null)
                            {
                                objMappage.UpdateCompteursEvènementsJB(CentralesOnEvènementsReceivedJB[0].NuméroCentrale,
                                     CentralesOnEvènementsReceivedJB[0].NombreEvènementsJBBase, CentralesOnEvènementsReceivedJB[0].CompteurEvènementsJBBase);
                                CentralesOnEvènementsReceivedJB.Remove(CentralesOnEvènementsReceivedJB[0]);
                            }
                            else
                            {
                                CentralesOnEvènementsReceivedJB.RemoveAt(0);
                            }
                        }
                    }

                    lock (CentralesOnEntêteChange)
                    {
                        // A while loop rather than the single if used elsewhere, so every pending
                        // header change is written in one pass with the lock held throughout.
                        while (CentralesOnEntêteChange.Count != 0)
                        {
                            if (CentralesOnEntêteChange[0] != null)
                            {
                                objMappage.UpdateImageEntete(CentralesOnEntêteChange[0].NuméroCentrale, CentralesOnEntêteChange[0].GetImageEntête());
                                CentralesOnEntêteChange.Remove(CentralesOnEntêteChange[0]);
                            }
                            else
                            {
                                CentralesOnEntêteChange.RemoveAt(0);
                            }
                        }
                    }

                    lock (CentralesOnInit)
                    {
                        if (CentralesOnInit.Count != 0)
                        {
                            if (CentralesOnInit[0] != null)
                            {
                                objMappage.UpdateInitialisationCentrale(CentralesOnInit[0].NuméroCentrale);
                                CentralesOnInit.Remove(CentralesOnInit[0]);
                            }
                            else
                            {
                                CentralesOnInit.RemoveAt(0);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception that escapes a queue's own handling ends the pass at that
                    // point, and the queues after it wait for the next pass.
                    TracageErreurs.TraceErreur.TracerErreur(ex);
                }
                // Pause between passes. Since most queues give up one item per pass, a backlog of
                // 100 items in one queue takes at least 500 ms plus database time to clear.
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Reconciles the in-memory networks and centrales with the database. Removed networks are
        /// closed and stopped. Networks whose type changed are replaced by a new object that takes
        /// over the centrales, and a changed argument restarts communication. Centrales get
        /// refreshed addresses, are removed, or are created for new rows. All removals are applied
        /// before the new networks are added and launched.
        /// </summary>
        private void MapperLesObjets()
        {
            // Réseaux à supprimer
            List<Réseau> réseauxASupprimer = new List<Réseau>();
            // Réseaux à ajouter
            List<Réseau> réseauxAAjouter = new List<Réseau>();
            // Centrales à supprimer
            List<Centrale> centralesASupprimer = new List<Centrale>();
            // Liste des index des réseaux en mémoire
            List<int> indexExistantEnBdd = new List<int>();
            //Liste des centrales contenues dans un réseau
            List<int> centralesDansRéseau;

            // Reloaded on every call, which comes once per second at the end of
            // InstructionsBddVersCentrale.
            dsRéseauxEtCentrales = objMappage.GetRéseauxEtCentrales();
            DataTable dtRéseaux = dsRéseauxEtCentrales.Tables["Réseau"];
            DataTable dtCentrales = dsRéseauxEtCentrales.Tables["Centrale"];

            // Rows.Find throws MissingPrimaryKeyException without a primary key, so keys are set
            // on the fresh tables before any lookup.
            dtCentrales.PrimaryKey = new DataColumn[] { dtCentrales.Columns["Centrale"] };
            dtRéseaux.PrimaryKey = new DataColumn[] { dtRéseaux.Columns["Réseau"] };

            // Vérifier les réseaux
            //
            foreach (Réseau réseau in réseaux)
            {
                centralesDansRéseau = new List<int>();
                DataRow rowRéseau = dtRéseaux.Rows.Find(réseau.IndexRéseau);
                // indexExistantEnBdd receives the index of every in-memory network, whether or not
                // a row was found. The loop over dtRéseaux uses it to spot rows that have no
                // network object yet.
                indexExistantEnBdd.Add(réseau.IndexRéseau);

                // Le réseau en mémoire n'existe plus en BDD
                if (rowRéseau == null)
                {
                    réseauxASupprimer.Add(réseau);
                }
                else
                {
                    // The type is parsed from text here, so any numeric column type works, whereas
                    // FabriqueObjets casts the boxed value directly.
                    int typeRéseauBdd = int.Parse(rowRéseau["Type"].ToString());

                    // A different type needs a different Réseau object. The replacement takes over
                    // Centrales and each centrale's Réseau is repointed; the old object is then
                    // closed and stopped with the removals, and the new one is added and launched.
                    if ((int)réseau.TypeRéseau != typeRéseauBdd)
                    {
                        Réseau objNewRéseau = RéseauProvider.GetRéseau(réseau.NomRéseau, réseau.IndexRéseau, rowRéseau["Argument"].ToString(), (TypeRéseau)typeRéseauBdd);
                        objNewRéseau.Centrales = réseau.Centrales;

                        foreach (Centrale c in réseau.GetCentrales())
                        {
                            c.Réseau = objNewRéseau;
                        }

                        réseauxAAjouter.Add(objNewRéseau);
                        réseauxASupprimer.Add(réseau);
                    }
                    else
                    {
                        // Changer le libellé et l'argument si nécessaire
                        réseau.NomRéseau = rowRéseau["Libellé"].ToString();

                        // Only a changed argument restarts the link: communication is closed and
                        // every centrale of the network goes back to Init. A changed label alone
                        // is just copied.
                        if (réseau.ArgumentRéseau != rowRéseau["Argument"].ToString())
                        {
                            réseau.ArgumentRéseau = rowRéseau["Argument"].ToString();
                            réseau.FermerCommunication();

                            foreach (Centrale c in réseau.GetCentrales())
                            {
                                c.StatutCentrale = StatutCentrale.Init;
                            }
                        }
                    }
                }

                // Vérifier les centrales du réseau
                // 
                foreach (Centrale centrale in réseau.GetCentrales())
                {
                    // centralesDansRéseau lists the numbers already held by this network object,
                    // so the loop below does not create those rows again.
                    centralesDansRéseau.Add(centrale.NuméroCentrale);
                    DataRow rowCentrale = dtCentrales.Rows.Find(centrale.NuméroCentrale);
                    // Si la centrale de la liste des objets n'existe pas dans la BDD
                    if (rowCentrale != null)
                    {
                        // The address is refreshed on every pass. The (int) casts on DataRow
                        // values unbox, so the columns must hold Int32 values; other types throw
                        // InvalidCastException.
                        centrale.AdresseCentrale = (int)rowCentrale["Adresse"];
                    }
                    else
                    {
                        // Collected here and removed only after every network has been checked,
                        // through each centrale's own Réseau.
                        centralesASupprimer.Add(centrale);
                    }
                }

                // Ajouter les nouvelles centrales du réseau
                //
                foreach (DataRow rowCentrale in dtCentrales.Rows)
                {
                    // A row becomes a centrale of this network only when its Réseau column matches
                    // and its number is not already in this network's object.
                    if (!centralesDansRéseau.Contains((int)rowCentrale["Centrale"]) && réseau.IndexRéseau == (int)rowCentrale["Réseau"])
                    {
                        this.AjouterCentrale(réseau, rowCentrale);
                    }
                }
            }

            // Ajouter les nouveaux réseaux
            //
            foreach (DataRow rowRéseau in dtRéseaux.Rows)
            {
                // A row whose index has no network object becomes a new network. No centrales are
                // created for it now; on the next pass, once it is in réseaux, the loop above adds
                // its centrale rows, so they appear about a second later.
                if (!indexExistantEnBdd.Contains((int)rowRéseau["Réseau"]))
                {
                    int typeRéseau = int.Parse(rowRéseau["Type"].ToString());
                    Réseau newRéseau = RéseauProvider.GetRéseau(rowRéseau["Libellé"].ToString(), (int)rowRéseau["Réseau"], rowRéseau["Argument"].ToString(), (TypeRéseau)typeRéseau);
                    réseauxAAjouter.Add(newRéseau);
                }
            }

            // Supprimer les centrales qui ont étées supprimées de la BDD
            //
            for (int i = centralesASupprimer.Count - 1; i >= 0; i--)
            {
                centralesASupprimer[i].Réseau.SupprimerCentrale(centralesASupprimer[i]);
                centralesASupprimer[i] = null;
            }
            // Supprimer les réseaux qui ont étés supprimées de la BDD
            //
            for (int i = réseauxASupprimer.Count - 1; i >= 0; i--)
            {
                réseauxASupprimer[i].FermerCommunication();
                réseauxASupprimer[i].StopperRéseau();
                réseaux.Remove(réseauxASupprimer[i]);
                réseauxASupprimer[i] = null;
                estListeDesRéseauxModifiée = true;
            }
            // Ajouter les nouveaux réseaux
            //
            for (int i = 0; i < réseauxAAjouter.Count; i++)
            {
                réseaux.Add(réseauxAAjouter[i]);
                réseauxAAjouter[i].Lancer();
                estListeDesRéseauxModifiée = true;
            }
        }

        /// <summary>
        /// Builds the initial objects: one network per row of the Réseau table and, for each, a
        /// centrale per child row. It also subscribes the service to the two objMappage events that
        /// act on centrales.
        /// </summary>
        private void FabriqueObjets()
        {
            // Réseau.ValeurDongle is static and is reset to 0 before any network is built.
            Réseau.ValeurDongle = 0;
            objMappage = new Mappage();
            objMappage.OnOuvertureImpulsionnelle += new Mappage.OuvertureEventHandler(objMappage_OnOuvertureImpulsionnelle);
            objMappage.onAjoutSortie += new Mappage.SortieEventHandler(objMappage_onAjoutSortie);
            dsRéseauxEtCentrales = objMappage.GetRéseauxEtCentrales();
            Réseau réseau;

            // A network row that throws, for example on the direct (TypeRéseau) cast, aborts the
            // whole build, which InitialiserService then traces. A failing centrale row is traced
            // and skipped.
            foreach (DataRow rowRéseau in dsRéseauxEtCentrales.Tables["Réseau"].Rows)
            {
                réseau = RéseauProvider.GetRéseau(rowRéseau["Libellé"].ToString(), (int)rowRéseau["Réseau"],
                                                 rowRéseau["Argument"].ToString(), (TypeRéseau)rowRéseau["Type"]);
                réseaux.Add(réseau);

                // Centrales come from the relation named relationCentralesRéseaux, which must
                // exist in the DataSet from GetRéseauxEtCentrales; MapperLesObjets matches on the
                // Réseau column instead.
                foreach (DataRow rowCentrale in rowRéseau.GetChildRows("relationCentralesRéseaux"))
                {
                    try
                    {
                        AjouterCentrale(réseau, rowCentrale);
                    }
                    catch (Exception ex)
                    {
                        TracageErreurs.TraceErreur.TracerErreur(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Creates one centrale on the network from its database row. It loads the header image and
        /// the five counters, applies the offline flag, requests an image, writes Init as the
        /// database status and attaches every handler. Callers are FabriqueObjets (errors traced
        /// per centrale), MapperLesObjets (an error ends that pass) and
        /// objCentrale_ChangerTypeCentrale.
        /// </summary>
        private void AjouterCentrale(Réseau objRéseau, DataRow objLigneCent)
        {
            objRéseau.AjouterCentrale((TypeCentrale)objLigneCent["TypeCentrale"], (int)objLigneCent["Adresse"], (int)objLigneCent["Centrale"]);
            // The new centrale is taken as the last item of GetCentrales, which relies on
            // objRéseau.AjouterCentrale appending at the end.
            Centrale objCentrale = objRéseau.GetCentrale(objRéseau.GetCentrales().Count - 1);
            // The ImageActuelle text becomes bytes through Encoding.Default; a DBNull value gives
            // an empty string and so an empty array.
            objCentrale.ImageEntête = Encoding.Default.GetBytes(objLigneCent["ImageActuelle"].ToString());

            int compteur;
            // Each of the five counters falls back to 0 when its column text does not parse as an
            // int. DBNull gives an empty string, so a NULL prochainEvt yields NombreEvènementsBase
            // 0, while "17" yields 17.
            if (!int.TryParse(objLigneCent["prochainEvt"].ToString(), out compteur))
            {
                objCentrale.NombreEvènementsBase = 0;
            }
            else
            {
                objCentrale.NombreEvènementsBase = compteur;
            }

            if (!int.TryParse(objLigneCent["AncienNbEvtCent"].ToString(), out compteur))
            {
                objCentrale.CompteurEvènementsBase = 0;
            }
            else
            {
                objCentrale.CompteurEvènementsBase = compteur;
            }

            if (!int.TryParse(objLigneCent["compteurCommande"].ToString(), out compteur))
            {
                objCentrale.DernierIndexCommande = 0;
            }
            else
            {
                objCentrale.DernierIndexCommande = compteur;
            }

            if (!int.TryParse(objLigneCent["prochainEvtJB"].ToString(), out compteur))
            {
                objCentrale.NombreEvènementsJBBase = 0;
            }
            else
            {
                objCentrale.NombreEvènementsJBBase = compteur;
            }

            if (!int.TryParse(objLigneCent["AncienNbEvtCJB"].ToString(), out compteur))
            {
                objCentrale.CompteurEvènementsJBBase = 0;
            }
            else
            {
                objCentrale.CompteurEvènementsJBBase = compteur;
            }

            // bool.Parse accepts only true or false in any letter case, trimming surrounding
            // spaces. Any other text, DBNull included, throws to the caller. When true, the
            // centrale starts as ClientWeb with TravailHorsConnexion set.
            if (bool.Parse(objLigneCent["activeConnexion"].ToString()))
            {
                objCentrale.StatutCentrale = StatutCentrale.ClientWeb;
                objCentrale.TravailHorsConnexion = true;
            }

            // Every added centrale gets an image request and has Init written as its database
            // status, even when it was just set to ClientWeb in memory.
            objMappage.UpdateDemandeCréationImage(objCentrale.NuméroCentrale, true);
            objMappage.UpdateStatutCentrale(objCentrale.NuméroCentrale, (int)StatutCentrale.Init);

            // Handlers are attached from here. The queued ones (status, serial, version, header,
            // events, counters, init, command index) only record the centrale or event. The others
            // call objMappage or change the centrale on the thread that raises them.
            objCentrale.onTrameEmise += new Communication.Centrale.CentraleEventHandler(objCentrale_onTrameEmise);                  // Affichage dans le controller du service
            objCentrale.onTrameReçue += new Communication.Centrale.CentraleEventHandler(objCentrale_onTrameReçue);                  // Affichage dans le controller du service
            objCentrale.onStatutChange += new Communication.Centrale.CentraleEventHandler(objCentrale_onStatutChange);              // Modifie le statut de la centrale dans la table centrales
            objCentrale.onNuméroSérieChange += new Communication.Centrale.CentraleEventHandler(objCentrale_onNuméroSérieChange);    // Modifie le numéro de série de la centrale dans la table centrales
            objCentrale.onVersionCentraleChange += new Communication.Centrale.CentraleEventHandler(objCentrale_onVersionCentraleChange); // Modifie le numéro de version de la centrale dans la table centrales
            objCentrale.onEntêteChange += new Communication.Centrale.CentraleEventHandler(objCentrale_onEntêteChange);              // Modifie l'image entête de la centrale dans la table centrales
            objCentrale.onEvènementsReceived += new Communication.Centrale.CentraleEventHandler(objCentrale_onEvènementsReceived);  // Modifie les compteurs d'évènements de la table centrales
            objCentrale.onEvènementsReceiving += new Communication.Centrale.EvènementsEventHandler(objCentrale_onEvènementsReceiving); // Recopie les évènements dans la table Evènements
            objCentrale.onCommandeEmise += new Communication.Centrale.CentraleEventHandler(objCentrale_onCommandeEmise);              // Modifie le dernier index dans la table Centrales

            objCentrale.OnInit += new Communication.Centrale.CentraleEventHandler(objCentrale_OnInit);                                                      // Signale la fin de l'initialisation de la centrale
            objCentrale.onEvènementsJBReceived += new Communication.Centrale.CentraleEventHandler(objCentrale_onEvènementsJBReceived);                       // Modifie les compteurs d'évènements de la table centrales pour les JB
            objCentrale.onEvènementsJBReceiving += new Communication.Centrale.EvènementsJBEventHandler(objCentrale_onEvènementsJBReceiving);                  // Recopie les évènements des JB dans la table commandesOld et modifie l'empreinte dans la table badges
            objCentrale.onStatutProgrammationChange += new Communication.Centrale.ProgrammationEventHandler(objCentrale_onStatutProgrammationChange);        // Modififie le statut de programmation dans la table Centrales
            objCentrale.onProgrammationProgress += new Communication.Centrale.AvancementProgrammationEventHandler(objCentrale_onProgrammationProgress);     // Modifie le statut de programmation des centrales
            objCentrale.OnDongleDétection += new Communication.Centrale.DongleEventHandler(objCentrale_OnDongleDétection);
            objCentrale.OnTestCartes += new Communication.Centrale.TestCartesEventHandler(objCentrale_OnTestCartes);
            objCentrale.onProgrammationLecteurProgress += new Communication.Centrale.AvancementProgrammationLecteurEventHandler(objCentrale_onProgrammationLecteurProgress);
            objCentrale.OnMotDePasseIncorrect += new Communication.Centrale.MotDePasseEventHandler(objCentrale_OnMotDePasseIncorrect);
            objCentrale.onProgrammationCarteEntréeProgress += new Communication.Centrale.AvancementProgrammationCarteEntréeEventHandler(objCentrale_onProgrammationCarteEntréeProgress);
            objCentrale.onProgrammationCarteSortieProgress += new Communication.Centrale.AvancementProgrammationCarteSortieEventHandler(objCentrale_onProgrammationCarteSortieProgress);
            objCentrale.ChangerTypeCentrale += new Communication.Centrale.ChangementTypeCentraleEventHandler(objCentrale_ChangerTypeCentrale);
            objCentrale.OnLectureCompteur += new Centrale.LectureCompteurEventHandler(objCentrale_OnLectureCompteur);
            objCentrale.onApprentissageTypeLecteur += new Centrale.CentraleEventHandler(objCentrale_onApprentissageTypeLecteur);

            // Modem networks report their connection status.
            if (objRéseau.TypeRéseau == TypeRéseau.Modem)
            {
                Réseau_Modem objCom = (Réseau_Modem)objRéseau;
                objCom.onStatutConnexionChange += new Communication.Réseau_Modem.ConnexionModemEventHandler(objRéseauModem_onStatutConnexionChange);                       // Modifie le statut de connexion du modem
            }

            // Called last, once every handler above is attached.
            objCentrale.SetImagesActuelles();
        }
        /// <summary>
        /// Passes the centrale's ChaineApprentissageTypeLecteur text as it is; no centrale number
        /// goes with it.
        /// </summary>
        private void objCentrale_onApprentissageTypeLecteur(Centrale sender)
        {
            objMappage.InsérerApprentissageTypeLecteur(sender.ChaineApprentissageTypeLecteur);
        }

        /// <summary>
        /// Forwards the whole counter array together with the centrale number.
        /// </summary>
        private void objCentrale_OnLectureCompteur(Centrale sender, int[] compteurs)
        {
            objMappage.UpdateCompteursCentrale(sender.NuméroCentrale, compteurs);
        }

        /// <summary>
        /// Uses the network index and status carried by the event arguments; no centrale is
        /// involved.
        /// </summary>
        private void objRéseauModem_onStatutConnexionChange(Communication.StatutConnexionModemEventArgs e)
        {
            objMappage.UpdateStatutModem(e.Réseau, (int)e.Statut);
        }

        /// <summary>
        /// Raised by objMappage. Every centrale in any network whose number equals e.centrale
        /// receives the output, with e.centrale passed again as the first argument.
        /// </summary>
        private void objMappage_onAjoutSortie(MappingServiceBdd.SortieEventArgs e)
        {
            foreach (Réseau réseau in réseaux)
            {
                foreach (Centrale c in réseau.GetCentrales())
                {
                    if (c.NuméroCentrale == e.centrale)
                    {
                        c.AjouterSortie(e.centrale, e.sortie, e.état, e.tempo);
                    }
                }
            }
        }
        /// <summary>
        /// Raised by the shared objMappage and by the per-centrale Mappage objects of
        /// ThreadCréationImage. The matching centrale becomes its network's CentralePrioritaire and
        /// receives e.lecteur as its impulse-opening command.
        /// </summary>
        private void objMappage_OnOuvertureImpulsionnelle(object sender, OuvertureEventArgs e)
        {
            foreach (Réseau réseau in réseaux)
            {
                foreach (Centrale c in réseau.GetCentrales())
                {
                    if (c.NuméroCentrale == e.Centrale)
                    {
                        c.Réseau.CentralePrioritaire = c;
                        c.CommandeOuvertureImpulsionnelle = e.lecteur;
                    }
                }
            }
        }

        /// <summary>
        /// Calls Lancer on every network built by FabriqueObjets; networks added later are launched
        /// by MapperLesObjets.
        /// </summary>
        private void LancerRéseaux()
        {
            foreach (Réseau réseau in réseaux)
            {
                réseau.Lancer();
            }
        }

        /// <summary>
        /// Replaces a centrale with one built as C4PlusFX. The type is changed on the DataRow
        /// returned by GetCentraleById, the old object leaves its network, and AjouterCentrale
        /// builds a new one from the edited row on the same network.
        /// </summary>
        private void objCentrale_ChangerTypeCentrale(Centrale sender)
        {
            DataRow ligneCentrale = objMappage.GetCentraleById(sender.NuméroCentrale);
            ligneCentrale.BeginEdit();
            ligneCentrale["TypeCentrale"] = (int)TypeCentrale.C4PlusFX;
            ligneCentrale.EndEdit();
            // Removal comes before AjouterCentrale, so the network never holds both objects. The
            // new one gets fresh handlers, counters from the row and an image request.
            sender.Réseau.SupprimerCentrale(sender);
            this.AjouterCentrale(sender.Réseau, ligneCentrale);
            // Only clears the parameter; references held elsewhere are untouched.
            sender = null;
        }

        /// <summary>
        /// This and the programming-progress handlers below forward the centrale number, card
        /// address or reader number and the percentage unchanged.
        /// </summary>
        private void objCentrale_onProgrammationCarteSortieProgress(Centrale centrale, int adresseCarte, int pourcentage)
        {
            objMappage.UpdateAvancementProgrammationCarteSortie(centrale.NuméroCentrale, adresseCarte, pourcentage);
        }

        private void objCentrale_onProgrammationCarteEntréeProgress(Centrale centrale, int adresseCarte, int pourcentage)
        {
            objMappage.UpdateAvancementProgrammationCarteEntrée(centrale.NuméroCentrale, adresseCarte, pourcentage);
        }

        /// <summary>
        /// Reloads the centrale's password from the database after a wrong-password report.
        /// Encoding.ASCII turns any character outside 0–127 into '?'.
        /// </summary>
        private void objCentrale_OnMotDePasseIncorrect(Centrale sender)
        {
            sender.MotDePasseCentrale = System.Text.Encoding.ASCII.GetBytes(objMappage.GetMotDePasseByCentrale(sender.NuméroCentrale));
        }

        /// <summary>
        /// This event carries only a reader number and a percentage, so no centrale number is
        /// written.
        /// </summary>
        private void objCentrale_onProgrammationLecteurProgress(int lecteur, int pourcentage)
        {
            objMappage.UpdateAvancementProgrammationLecteur(lecteur, pourcentage);
        }

        private void objCentrale_OnTestCartes(Centrale sender, string resultat)
        {
            objMappage.UpdateTestCartes(sender.NuméroCentrale, resultat);
        }

        /// <summary>
        /// Dongle detection carries only a value, which is written without any centrale number.
        /// </summary>
        private void objCentrale_OnDongleDétection(int valeur)
        {
            objMappage.UpdateEtatDongle(valeur);
        }

        private void objCentrale_onProgrammationProgress(Centrale sender, int pourcentage)
        {
            objMappage.UpdateAvancementProgrammation(sender.NuméroCentrale, pourcentage);
        }

        private void objCentrale_onStatutProgrammationChange(Centrale sender, TypeProgrammation e)
        {
            objMappage.UpdateStatutProgrammation(sender.NuméroCentrale, (int)e);
        }

        /// <summary>
        /// For BioVein centrales, ZoneCommande is called at once on the raising thread, with the
        /// badge number passed both as the badge and as the last argument. Only the JB event itself
        /// is queued.
        /// </summary>
        private void objCentrale_onEvènementsJBReceiving(Centrale sender, InfoEvènementsJB e)
        {
            if (sender.TypeCentrale == TypeCentrale.BioVein)
            {
                objMappage.ZoneCommande(e.NuméroBadge, sender.NuméroCentrale, (int)Commande.ZoneCommande.ComZone, e.NuméroBadge);
            }

            lock (CentralesOnEvènementsReceivingJB)
            {
                CentralesOnEvènementsReceivingJB.Add(new EvènementJB(sender.NuméroCentrale, e.NuméroBadge, e.IndexEmpreinte, e.Nature, e.Empreinte));
            }
        }

        /// <summary>
        /// The lock makes the Contains check and the Add one step, so two raising threads cannot
        /// both add the same centrale.
        /// </summary>
        private void objCentrale_onEvènementsJBReceived(Centrale sender)
        {
            lock (CentralesOnEvènementsReceivedJB)
            {
                if (!CentralesOnEvènementsReceivedJB.Contains(sender))
                {
                    CentralesOnEvènementsReceivedJB.Add(sender);
                }
            }
        }

        private void objCentrale_OnInit(Centrale sender)
        {
            lock (CentralesOnInit)
            {
                if (!CentralesOnInit.Contains(sender))
                {
                    CentralesOnInit.Add(sender);
                }
            }
        }

        private void objCentrale_onCommandeEmise(Centrale sender)
        {
            lock (CentralesOnCommandeEmise)
            {
                if (!CentralesOnCommandeEmise.Contains(sender))
                {
                    CentralesOnCommandeEmise.Add(sender);
                }
            }
        }

        /// <summary>
        /// Runs on the raising thread. For BioVein centrales it may swap the badge number for the
        /// value returned by ExistantNuméroBadge before queuing a copy of the event.
        /// </summary>
        private void objCentrale_onEvènementsReceiving(Centrale sender, InfoEvènements e)
        {
            long numBadge = e.NuméroBadge;
            // Badge numbers -1 and 0 are never translated, nor is any badge from a non-BioVein
            // centrale.
            if (sender.TypeCentrale == TypeCentrale.BioVein && e.NuméroBadge != -1 && e.NuméroBadge != 0)
            {
                // Natures that trigger translation are every value up to 8 except 4 (negatives
                // included), 63 to 66, and 18, 20, 21, 22, 23, 30, 34, 57 and 73. For example,
                // nature 5 is translated and nature 40 keeps its badge number.
                if ((e.Nature <= 8 && e.Nature != 4) || (e.Nature >= 63 && e.Nature <= 66) || e.Nature == 18
                    || e.Nature == 73 || e.Nature == 30 || e.Nature == 34 || e.Nature == 57 || e.Nature == 23
                    || e.Nature == 21 || e.Nature == 22 || e.Nature == 20)
                {
                    // The returned value replaces the badge in the queued event, so both the
                    // insert and TraiterEvènements see it.
                    numBadge = objMappage.ExistantNuméroBadge(0, e.NuméroBadge);
                }
            }
            // Every event is queued, translated or not, with no duplicate check.
            lock (CentralesOnEvènementsReceiving)
            {
                CentralesOnEvènementsReceiving.Add(new Evènement(sender.NuméroCentrale, e.DateEvt, e.Lecteur, e.Nature, numBadge, e.Heure));
            }
        }

        private void objCentrale_onEvènementsReceived(Centrale sender)
        {
            lock (CentralesOnEvènementsReceived)
            {
                if (!CentralesOnEvènementsReceived.Contains(sender))
                {
                    CentralesOnEvènementsReceived.Add(sender);
                }
            }
        }

        /// <summary>
        /// Applies the side effects of one inserted event, in this order: reader and centrale
        /// lookups, code conversion for C4 centrales, banding into TypeEvt, the reader's APB
        /// settings, the nature 69 reset, the badge's APB status, passage counting, zone
        /// occupation, automation start and end, and AutoOnlin. Each stage has its own try, so a
        /// failure skips only that stage's remaining steps.
        /// </summary>
        private void TraiterEvènements(int centrale, string dateEv, int lecteurEv, int nature, long badge)
        {
            long TypeLect = 0;
            bool EmpreinteExigee = false;
            int typeCentrale;
            long TypeEvt;
            long NuméroLecteur = 0, ModeAPBLecteur = 0;
            bool ModeTesteCycleAPBLecteur = false;
            bool CentraleDotée = false;

            // Keeps only the low four bits: 35 (0x23) becomes 3 and 16 becomes 0.
            lecteurEv = lecteurEv & 15; // Numéro de lecteur uniquement

            // Lecture du type de centrale
            typeCentrale = objMappage.GetTypeCentraleByCentrale(centrale);
            // Empreinte exigée par lecteur
            DataSet dsLecteurEv = objMappage.GetLecteurByCentraleEtPosition(centrale, lecteurEv);
            // This line is outside any try, so a failing reader lookup leaves the method before
            // any processing. The short-circuit && keeps Rows[0] from being read when there is no
            // reader row, leaving EmpreinteExigee false.
            EmpreinteExigee = dsLecteurEv.Tables[0].Rows.Count > 0 && objMappage.EstEmpreinteExigéeByLecteur(int.Parse(dsLecteurEv.Tables[0].Rows[0]["Lecteur"].ToString()));

            try
            {
                if (typeCentrale == (int)TypeCentrale.C4PlusFX || typeCentrale == (int)TypeCentrale.C4PlusBio)
                {
                    CentraleDotée = (typeCentrale == (int)TypeCentrale.C4PlusBio);
                    // Lecture WEIR connecté sur lecteur
                    TypeLect = objMappage.GetTypeLecteurByCentrale(centrale);
                    if (!CentraleDotée)
                    {
                        CentraleDotée = (TypeLect == 20) && EmpreinteExigee;
                    }
                    //---------------mise exception pour apb-anti-passeback--
                    if (typeCentrale == (int)TypeCentrale.C4PlusFX && TypeLect == 20 && nature == 1)
                    {
                        // On a C4PlusFX whose reader type is 20, nature 1 becomes 59, which the
                        // banding below puts in TypeEvt 1 instead of 0.
                        nature = 59;
                    }

                    // C4PlusBio natures are converted before anything below uses them. 0x02
                    // becomes 1, and 0x26 becomes 0, so the later nature == 0 checks treat 0x26
                    // like 0x00.
                    if (typeCentrale == (int)TypeCentrale.C4PlusBio)
                    {
                        nature = (int)GetEvtC4PlusFromEvtC4PLUSBIO(nature);
                    }
                    //*****************************************************************
                }

                // Calcul du type d'événement
                if (nature < 40)
                {
                    // Natures are banded: below 40 gives 0, 40 to 69 gives 1, 70 to 79 gives 2,
                    // and 80 or more gives 3. For example, 59 gives 1 and 76 gives 2.
                    TypeEvt = 0; // Alarme
                }
                else
                {
                    if (nature < 70)
                    {
                        TypeEvt = 1;
                    }
                    else
                    {
                        if (nature < 80)
                        {
                            TypeEvt = 2;
                        }
                        else
                        {
                            TypeEvt = 3;
                        }
                    }
                }

                // L'évènement est un passage réussi
                if (TypeEvt <= 2)
                {
                    // Lecteur
                    DataSet ds = objMappage.GetLecteurByCentraleEtPosition(centrale, lecteurEv);

                    // The reader row is loaded only for natures below 80. Otherwise, or when no
                    // row is found, NuméroLecteur and ModeAPBLecteur stay 0 and the anti-passback
                    // and occupation blocks below do nothing.
                    if (ds.Tables[0].Rows.Count != 0)
                    {
                        // A parse failure on any of these columns jumps to the catch below,
                        // leaving the remaining values at their defaults and skipping the nature
                        // 69 step.
                        NuméroLecteur = long.Parse(ds.Tables[0].Rows[0]["Lecteur"].ToString());
                        ModeAPBLecteur = long.Parse(ds.Tables[0].Rows[0]["modeAPB"].ToString());
                        ModeTesteCycleAPBLecteur = bool.Parse(ds.Tables[0].Rows[0]["ModeTesteCycleAPB"].ToString());
                    }
                }

                // Intrusion réinitialiser le compteur d'alerte
                if (nature == 69)
                {
                    // Nature 69 passes the badge number to UpdateNiveauAlerteDansCentrale and then
                    // requests image creation through MettreAJourToutesLesCentrales.
                    objMappage.UpdateNiveauAlerteDansCentrale(badge);
                    this.MettreAJourToutesLesCentrales();
                }
            }

            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }

            bool estEtatPresenceChange = false;
            bool estCompteurModifié = false;
            int compteurAvant;
            // Read outside any try, so a failure here ends the method and every later stage is
            // skipped for this event.
            bool estApbGlobal = objMappage.ParamInstall("APBGlobal", 0) > 0;
            // Stays null unless the nature is 0 and the badge row loads. The series stage checks
            // for null; the occupation stage does not use the badge.
            DataRow ligneBadge = null;

            // Charger le badge si pas un évènement autre qu'un passage en fin de traitement
            try
            {
                if (nature == 0)
                {
                    // Rows[0] throws for an unknown badge. The catch below then leaves ligneBadge
                    // null and the badge's APB state unchanged.
                    ligneBadge = this.objMappage.GetBadgeByBadge(badge).Tables[0].Rows[0];
                }

                // The badge's APB state changes only for nature 0, on a reader with a non-zero APB
                // mode that is not in cycle-test mode, and only while the badge's StatutAPB is
                // below apbPasse (3).
                if (nature == 0 && ModeAPBLecteur != 0 && (!ModeTesteCycleAPBLecteur) && (int.Parse(ligneBadge["StatutAPB"].ToString()) < (int)StatutAPBBadge.apbPasse))
                {
                    ligneBadge.BeginEdit();
                    // Reader modes 1 and 2 are stored as they are; higher modes are lowered by 3.
                    // So mode 3 stores 0, mode 4 stores 1 (apbEntré) and mode 5 stores 2
                    // (apbSorti).
                    if (ModeAPBLecteur <= (long)StatutAPBBadge.apbSorti)
                    {
                        ligneBadge["StatutAPB"] = ModeAPBLecteur;
                    }
                    else
                    {
                        ligneBadge["StatutAPB"] = ModeAPBLecteur - (long)StatutAPBBadge.apbPasse;
                    }

                    // The reader id and the event's date string are kept on the row and reach the
                    // database only through UpdateBadge below.
                    ligneBadge["DernierLecteur"] = NuméroLecteur;
                    ligneBadge["DateDernierPassage"] = dateEv;

                    // When the badge's BadgeRAZAPB is set, RAZBadgesFromCentrale runs for this
                    // centrale with CentraleEtLecteurs. Then either the global remise runs, or a
                    // per-centrale request is queued for older centrales.
                    if (bool.Parse(ligneBadge["BadgeRAZAPB"].ToString()))
                    {
                        objMappage.RAZBadgesFromCentrale(centrale, (int)DestinataireAPB.CentraleEtLecteurs);
                        int versionCentrale = objMappage.GetVersionCentraleByCentrale(centrale);

                        if (estApbGlobal)                               //-------------remise en état du compteur anti passback              
                        {
                            // Here remiseAPG receives the raw reader mode, so a mode of 4 or 5
                            // matches neither of its cases and the requests carry TrazApb 0.
                            this.remiseAPG(ModeAPBLecteur, badge, centrale);
                        }
                        else
                        {
                            // typeCentrale <= C4PlusFX compares the enum's numeric values, so
                            // every type numbered at or below C4PlusFX qualifies when its version
                            // is below 64. The badge number is narrowed to int for the request.
                            if (typeCentrale <= (int)TypeCentrale.C4PlusFX && versionCentrale < 64)
                            {
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == centrale)
                                        {
                                            c.AjouterDemandeRemiseEnCycle(TrazApb.AsAPBCentrale, (int)badge);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    ligneBadge.EndEdit();
                    // The values written are read back from the edited row as text and parsed.
                    objMappage.UpdateBadge(badge, long.Parse(ligneBadge["StatutAPB"].ToString()), long.Parse(ligneBadge["DernierLecteur"].ToString()), ligneBadge["DateDernierPassage"].ToString());

                    // In global APB mode remiseAPG runs with the badge's stored status. After a
                    // mode 4 passage that status is 1, which gives sortantaentrant.
                    if (estApbGlobal)
                    {
                        estEtatPresenceChange = true;
                        this.remiseAPG(long.Parse(ligneBadge["StatutAPB"].ToString()), badge, centrale);
                    }
                }
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }


            // Gestion des types de séries comptés :
            // 2 = comptés avec Passage
            // Si centrale 18 ou 19 et Version centrale >= 64
            // Si centrale 22, 58 ou 49

            #region Gestion des séries avec passages

            try
            {
                // Passage counting needs a loaded badge and nature 0.
                if (ligneBadge != null && nature == 0)
                {
                    // The outer test admits an avecpassage badge on any centrale type, and any
                    // badge on C1P2FX, Genius, C4PlusFX or BioVein.
                    if ((int)ligneBadge["typeSérie"] == (int)TypeSérie.avecpassage
                        || typeCentrale == (int)TypeCentrale.C1P2FX
                        || typeCentrale == (int)TypeCentrale.Genius
                        || typeCentrale == (int)TypeCentrale.C4PlusFX
                        || typeCentrale == (int)TypeCentrale.BioVein)
                    {
                        // The inner test narrows this. C4PlusBio counts only for avecpassage
                        // badges, C4PlusFX below version 64 never counts, and types absent from
                        // this list never count.
                        if (typeCentrale == (int)TypeCentrale.C4PlusBio
                            || typeCentrale == (int)TypeCentrale.C1P2FX
                            || typeCentrale == (int)TypeCentrale.Genius
                            || (typeCentrale == (int)TypeCentrale.C4PlusFX && objMappage.GetVersionCentraleByCentrale(centrale) >= 64)
                            || typeCentrale == (int)TypeCentrale.BioVein
                            )
                        {
                            // The reader must allow passage counting; NuméroLecteur is 0 when no
                            // reader row was found.
                            if (this.objMappage.LecteurAutoriseComptagePassages(NuméroLecteur))
                            {
                                // Read before the counter changes; it decides below whether other
                                // centrales are notified through ZoneCommande.
                                bool estPlusieursCentrales = this.objMappage.ExistePlusdeUneCentraleAvecLecteurPassage();

                                ligneBadge.BeginEdit();
                                compteurAvant = int.Parse(ligneBadge["PassagesRestant"].ToString());

                                // The counter never goes below 0. A value of 3 becomes 2 and sets
                                // estCompteurModifié; a value of 0 stays 0, is still written back,
                                // and leaves estCompteurModifié false.
                                if (compteurAvant > 0)
                                {
                                    ligneBadge["PassagesRestant"] = int.Parse(ligneBadge["PassagesRestant"].ToString()) - 1;
                                }

                                ligneBadge.EndEdit();
                                this.objMappage.UpdatePassagesRestants(badge, int.Parse(ligneBadge["PassagesRestant"].ToString()));
                                estCompteurModifié = compteurAvant != int.Parse(ligneBadge["PassagesRestant"].ToString());

                                // ComBadge is sent, and an image refresh for all centrales
                                // requested at the end, only when more than one centrale has a
                                // passage reader and the counter actually changed.
                                if (estPlusieursCentrales)
                                {
                                    if (estCompteurModifié)
                                    {
                                        this.objMappage.ZoneCommande(badge, centrale, (int)Commande.ZoneCommande.ComBadge, 0);
                                        estEtatPresenceChange = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }
            #endregion

            #region Gestion des occupations / APB
            try
            {
                // Occupation changes only for nature 0 on readers with a positive APB mode.
                if (ModeAPBLecteur > 0 && nature == 0)
                {
                    DataTable tblZones = objMappage.GetZoneOccupationByLecteur(NuméroLecteur).Tables[0];

                    foreach (DataRow l in tblZones.Rows)
                    {
                        l.BeginEdit();
                        // Mode 1 adds one and mode 2 removes one for each zone tied to the reader,
                        // so Occupation 5 with mode 2 becomes 4. Other modes leave the count as it
                        // is but still write it back.
                        if (ModeAPBLecteur == (long)StatutAPBBadge.apbEntré)
                        {
                            l["Occupation"] = int.Parse(l["Occupation"].ToString()) + 1;
                        }
                        else if (ModeAPBLecteur == (long)StatutAPBBadge.apbSorti)
                        {
                            l["Occupation"] = int.Parse(l["Occupation"].ToString()) - 1;
                        }
                        l.EndEdit();
                        objMappage.UpdateOccupation(int.Parse(l["Zone"].ToString()), int.Parse(l["Occupation"].ToString()));
                    }
                }

                // BadgeEncode events are passed to UpdateEncodéFromBadge whatever the centrale
                // type.
                if (nature == (int)TypeEvènement.BadgeEncode)
                {
                    objMappage.UpdateEncodéFromBadge(badge);
                }

                // Automation start and end use the same list of centrale types, which does not
                // include C4PlusBio, and differ only in the boolean: false for start, true for
                // end. The badge passed is the queued number, not the index stored by the insert.
                if (nature == (int)TypeEvènement.DECLENCHEMENT_AUTOMATISME)
                {
                    if (typeCentrale == (int)TypeCentrale.C1P2FX
                                || typeCentrale == (int)TypeCentrale.Genius
                                || typeCentrale == (int)TypeCentrale.C4PlusFX4_0
                                || typeCentrale == (int)TypeCentrale.C4PlusFX
                                || typeCentrale == (int)TypeCentrale.BioVein)
                    {
                        objMappage.CalculAutoCentrale(badge, (int)NuméroLecteur, centrale, false, typeCentrale);
                    }
                }

                if (nature == (int)TypeEvènement.FIN_AUTOMATISME)
                {
                    if (typeCentrale == (int)TypeCentrale.C1P2FX
                                || typeCentrale == (int)TypeCentrale.Genius
                                || typeCentrale == (int)TypeCentrale.C4PlusFX4_0
                                || typeCentrale == (int)TypeCentrale.C4PlusFX
                                || typeCentrale == (int)TypeCentrale.BioVein)
                    {
                        objMappage.CalculAutoCentrale(badge, (int)NuméroLecteur, centrale, true, typeCentrale);
                    }
                }

                // Set by a global-APB badge update or by a counted passage on a multi-centrale
                // install; either one leads to a single request for all images.
                if (estEtatPresenceChange)
                {
                    this.MettreAJourToutesLesCentrales();
                }

                // Called for every event that reaches this point, with the nature as converted
                // above and NuméroLecteur narrowed to int.
                objMappage.AutoOnlin(nature, (int)NuméroLecteur, badge);
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }
            #endregion
        }


        /// <summary>
        /// Queues an APB reset request on the centrales listed by GetCentraleForRemiseAPG for this
        /// centrale and type. Status 1 maps to sortantaentrant and 2 to entrantasorti; any other
        /// value leaves valeur at TrazApb 0. Nothing is sent for a badge that estBadgeExistant does
        /// not find.
        /// </summary>
        private void remiseAPG(long StatutBdg, long Badge, int centrale)
        {
            TrazApb valeur = 0;
            int typeCentrale;
            DataTable dtblcentrales;
            DataSet centrales;
            int RefBadge;

            switch (StatutBdg)
            {
                case (long)StatutAPBBadge.apbEntré:
                    valeur = TrazApb.sortantaentrant;
                    break;
                case (long)StatutAPBBadge.apbSorti:
                    valeur = TrazApb.entrantasorti;
                    break;
            }


            if (objMappage.estBadgeExistant(Badge))
            {
                typeCentrale = objMappage.GetTypeCentraleByCentrale(centrale);

                centrales = objMappage.GetCentraleForRemiseAPG(centrale, typeCentrale);
                dtblcentrales = centrales.Tables[0];

                // RefBadge, from ExistantIndexEmpreinte, takes the place of the badge number for
                // BioVein centrales.
                RefBadge = objMappage.ExistantIndexEmpreinte(Badge);

                // Every returned row is compared with every in-memory centrale. A non-BioVein
                // centrale whose number is in the row receives the badge number, and BioVein
                // centrales receive RefBadge.
                foreach (DataRow l in dtblcentrales.Rows)
                {
                    foreach (Réseau réseau in réseaux)
                    {
                        foreach (Centrale c in réseau.GetCentrales())
                        {
                            if (c.NuméroCentrale == int.Parse(l["centrale"].ToString()) && c.TypeCentrale != TypeCentrale.BioVein)
                            {
                                c.AjouterDemandeRemiseEnCycle(valeur, Badge);
                            }
                            else if (c.TypeCentrale == TypeCentrale.BioVein)
                            {
                                c.AjouterDemandeRemiseEnCycle(valeur, RefBadge);
                            }
                        }
                    }
                }
            } 
        }

        /// <summary>
        /// Makes a single call with centrale number 0, whereas objRésa_OnFichierXMLTraité calls
        /// UpdateDemandeCréationImage once per centrale.
        /// </summary>
        private void MettreAJourToutesLesCentrales()
        {
            objMappage.UpdateDemandeCréationImage(0, true);
        }

        private void objCentrale_onEntêteChange(Centrale sender)
        {
            lock (CentralesOnEntêteChange)
            {
                if (!CentralesOnEntêteChange.Contains(sender))
                {
                    CentralesOnEntêteChange.Add(sender);
                }
            }
        }

        private void objCentrale_onVersionCentraleChange(Centrale sender)
        {
            lock (CentralesOnVersionCentraleChange)
            {
                if (!CentralesOnVersionCentraleChange.Contains(sender))
                {
                    CentralesOnVersionCentraleChange.Add(sender);
                }
            }
        }

        private void objCentrale_onNuméroSérieChange(Centrale sender)
        {
            lock (CentralesOnNuméroSérieChange)
            {
                if (!CentralesOnNuméroSérieChange.Contains(sender))
                {
                    CentralesOnNuméroSérieChange.Add(sender);
                }
            }
        }

        private void objCentrale_onStatutChange(Centrale sender)
        {
            lock (CentralesOnStatutChange)
            {
                if (!CentralesOnStatutChange.Contains(sender))
                {
                    CentralesOnStatutChange.Add(sender);
                }
            }
        }

        /// <summary>
        /// Appends received frames marked " &lt; ", only for the network selected in cmbRéseau,
        /// while not paused and while the controller is shown. SelectedValue is parsed as the
        /// network index.
        /// </summary>
        private void objCentrale_onTrameReçue(Centrale sender)
        {
            if (sender.Réseau.IndexRéseau == int.Parse(cmbRéseau.SelectedValue.ToString()) && !estEnPause && estContrôleurAffiché)
            {
                txtMessage.AppendText(DateTime.Now.ToLongTimeString() + " < " + sender.TrameReçue + "\r\n");
            }
        }

        /// <summary>
        /// Same filter as the received-frame handler, with " &gt; " marking emitted frames.
        /// </summary>
        private void objCentrale_onTrameEmise(Centrale sender)
        {
            if (sender.Réseau.IndexRéseau == int.Parse(cmbRéseau.SelectedValue.ToString()) && !estEnPause && estContrôleurAffiché)
            {
                txtMessage.AppendText(DateTime.Now.ToLongTimeString() + " > " + sender.TrameEmise + "\r\n");
            }
        }

        /// <summary>
        /// Clears the log when another network is selected, so it only ever shows frames from one
        /// network.
        /// </summary>
        private void cmbRéseau_SelectedValueChanged(object sender, EventArgs e)
        {
            txtMessage.ResetText();
        }

        /// <summary>
        /// Every close request is cancelled. The controller flag is cleared, the log emptied, and
        /// the window minimized and hidden, so the frame handlers stop writing until the password
        /// is entered again.
        /// </summary>
        private void frmService_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = true;
            this.estContrôleurAffiché = false;
            txtMessage.ResetText();
            WindowState = FormWindowState.Minimized;
            this.Hide();
        }

        private void controllerToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            DemanderMotDePasse();
        }

        /// <summary>
        /// Shows the password dialog modally. On OK, a match with the fixed expected string shows
        /// the form and turns frame logging on, and a mismatch shows an error; Cancel does nothing.
        /// </summary>
        private void DemanderMotDePasse()
        {
            frmMotdePasse pwd = new frmMotdePasse();
            if (pwd.ShowDialog() == DialogResult.OK)
            {
                if (pwd.MotDePasse == "CHANGE_ME")
                {
                    this.Show();
                    this.estContrôleurAffiché = true;
                    Focus();
                }
                else
                {
                    MessageBox.Show("Mot de passe incorrect", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Only sets the flag; Timer1_Tick starts the Quitter thread on its next tick, within about
        /// two seconds.
        /// </summary>
        private void quitterToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            this.QuitterApplication = true;
        }

        /// <summary>
        /// Sums the sizes of nine queues without taking their locks; CentralesOnStatutChange is not
        /// part of the sum.
        /// </summary>
        private bool SontListesVides()
        {
            if (CentralesOnCommandeEmise.Count + CentralesOnEntêteChange.Count + CentralesOnEvènementsReceived.Count
                + CentralesOnEvènementsReceivedJB.Count + CentralesOnEvènementsReceiving.Count + CentralesOnEvènementsReceivingJB.Count
                + CentralesOnNuméroSérieChange.Count + CentralesOnVersionCentraleChange.Count + CentralesOnInit.Count == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on its own thread, started from Timer1_Tick. Once per second it checks that no
        /// centrale is in Initialisation, Programmation or InitLecteur and that the queues are
        /// empty, then signals the stop and kills the current process.
        /// </summary>
        private void Quitter()
        {
            // Vérifier qu'une manipulation n'est pas en cours....
            while (true)
            {
                bool quitterLeService = true;
                foreach (Réseau réseau in réseaux)
                {
                    foreach (Centrale centrale in réseau.GetCentrales())
                    {
                        // The queue check sits inside the centrale loop, so with no centrales at
                        // all it is never evaluated and the service stops at once. break leaves
                        // only the inner loop, which is enough because one busy centrale keeps
                        // quitterLeService false.
                        if (centrale.StatutCentrale == StatutCentrale.Initialisation || centrale.StatutCentrale == StatutCentrale.Programmation || centrale.StatutCentrale == StatutCentrale.InitLecteur
                            || !SontListesVides())
                        {
                            quitterLeService = false;
                            break;
                        }
                    }
                }
                if (quitterLeService)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }

            // SetArrêtApplication is followed at once by ResetArrêtApplication before the process
            // ends.
            this.objMappage.SetArrêtApplication();
            this.objMappage.ResetArrêtApplication();
            TracageErreurs.TraceErreur.TracerErreur("Arrêt du service, numéro de processus : " + Process.GetCurrentProcess().Id.ToString());
            Process p = Process.GetProcessById(Process.GetCurrentProcess().Id);
            // Kill ends the process immediately, including the foreground worker threads, so the
            // ApplicationExit and FormClosed handlers do not run on this path.
            p.Kill();
        }

        /// <summary>
        /// Toggles on the button's own text. While the text is Pause, a click switches it to
        /// Démarrer and stops frame logging.
        /// </summary>
        private void btnPause_Click(object sender, System.EventArgs e)
        {
            if (btnPause.Text == "Pause")
            {
                btnPause.Text = "Démarrer";
                estEnPause = true;
            }
            else
            {
                btnPause.Text = "Pause";
                estEnPause = false;
            }
        }

        /// <summary>
        /// Runs each second from InstructionsBddVersCentrale. The first column of each request row
        /// is a centrale number, and when any request is pending a new thread is started to build
        /// the images.
        /// </summary>
        private void DemanderCréationImage()
        {
            DataSet ds = objMappage.GetDemandeCréationImage();

            List<int> numéroCentrales = new List<int>();

            foreach (DataRow ligne in ds.Tables[0].Rows)
            {
                numéroCentrales.Add(int.Parse(ligne[0].ToString()));
            }

            // A new list is assigned on every call, and the thread started below keeps its own
            // reference to it.
            this.numérosCentralesPourCréationImage = numéroCentrales;

            if (numérosCentralesPourCréationImage.Count != 0)
            {
                ThreadStart startTH_CréationImage = new ThreadStart(ThreadCréationImage);
                Thread th_CréationImage = new Thread(startTH_CréationImage);
                // A request for a centrale that is not Prête stays pending, so a new thread is
                // started every second until that centrale is handled.
                th_CréationImage.Start();
            }
        }

        /// <summary>
        /// Builds images only for requested centrales that are Prête and not already building. Each
        /// centrale's image comes from its own Mappage, and an error on one centrale is traced
        /// without stopping the others.
        /// </summary>
        private void ThreadCréationImage()
        {
            List<int> numCentrales = this.numérosCentralesPourCréationImage;

            try
            {
                foreach (Réseau r in réseaux)
                {
                    foreach (Centrale c in r.GetCentrales())
                    {
                        if (numCentrales.Contains(c.NuméroCentrale))
                        {
                            try
                            {
                                if (!c.EstCréationImangeEnCours && c.StatutCentrale == StatutCentrale.Prête)
                                {
                                    // A separate Mappage is created for each centrale's image,
                                    // with the impulse-opening handler attached as on the shared
                                    // one.
                                    Mappage objMappageTH = new Mappage();
                                    objMappageTH.OnOuvertureImpulsionnelle += new Mappage.OuvertureEventHandler(objMappage_OnOuvertureImpulsionnelle);
                                    // Marked as building before the request is cleared, so an
                                    // overlapping image thread skips this centrale.
                                    c.EstCréationImangeEnCours = true;
                                    // The request is cleared before the image is built, so the
                                    // next poll does not hand this centrale out again; the catch
                                    // clears it on failure too.
                                    objMappageTH.UpdateDemandeCréationImage(c.NuméroCentrale, false);

                                    // Each type builds its image in the per-centrale Mappage and
                                    // copies the future image into the centrale. Most types also
                                    // copy the SPI part; C4PlusFX copies the residual image
                                    // instead, and C4Plus, C4PlusEX and C4PlusIO copy only the
                                    // future image.
                                    switch (c.TypeCentrale)
                                    {
                                        case TypeCentrale.C1P2FX:
                                            objMappageTH.SetImageCentraleC1P2FX(c.NuméroCentrale);
                                            c.SetImageFutureSPI(objMappageTH.GetImageFutureSPI());
                                            c.SetImageFuture(objMappageTH.GetImageFuture());
                                            break;

                                        case TypeCentrale.Genius:
                                            objMappageTH.SetImageCentraleGenius(c.NuméroCentrale);
                                            c.SetImageFutureSPI(objMappageTH.GetImageFutureSPI());
                                            c.SetImageFuture(objMappageTH.GetImageFuture());
                                            break;

                                        case TypeCentrale.C4PlusFX:
                                            objMappageTH.SetImageCentraleC4PlusFX(c.NuméroCentrale);
                                            c.SetImageFutureRésiduelle(objMappageTH.GetImageFutureRésiduelle());
                                            c.SetImageFuture(objMappageTH.GetImageFuture());
                                            break;

                                        case TypeCentrale.C4Plus:
                                        case TypeCentrale.C4PlusEX:
                                            objMappageTH.SetImageCentraleC4Plus(c.NuméroCentrale);
                                            c.SetImageFuture(objMappageTH.GetImageFuture());
                                            break;

                                        case TypeCentrale.C4PlusIO:
                                            objMappageTH.SetImageCentraleC4PlusIO(c.NuméroCentrale);
                                            c.SetImageFuture(objMappageTH.GetImageFuture());
                                            break;

                                        case TypeCentrale.C4PlusFX4_0:
                                            objMappageTH.SetImageCentraleNewC4PLUSFX(c.NuméroCentrale);
                                            c.SetImageFutureSPI(objMappageTH.GetImageFutureSPI());
                                            c.SetImageFuture(objMappageTH.GetImageFuture());
                                            break;

                                        case TypeCentrale.BioVein:
                                            objMappageTH.SetImageCentraleBioVein(c.NuméroCentrale);
                                            c.SetImageFutureSPI(objMappageTH.GetImageFutureSPI());
                                            c.SetImageFuture(objMappageTH.GetImageFuture());
                                            break;
                                    }
                                    // Types missing from the switch still reach these lines, so
                                    // they get DemandeCréationImage set with no new image.
                                    c.DemandeCréationImage = true;
                                    c.EstCréationImangeEnCours = false;
                                    c.PrêtePourEnvoiCommandes = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failure path uses the shared objMappage and still marks the
                                // centrale as ready to send commands.
                                objMappage.UpdateDemandeCréationImage(c.NuméroCentrale, false);
                                c.EstCréationImangeEnCours = false;
                                c.PrêtePourEnvoiCommandes = true;
                                TracageErreurs.TraceErreur.TracerErreur(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread every two seconds.
        /// </summary>
        private void Timer1_Tick(object sender, EventArgs e)
        {
            // The DataSource is changed only here, on the UI thread, after MapperLesObjets has
            // flagged a change.
            if (estListeDesRéseauxModifiée)
            {
                cmbRéseau.DataSource = dsRéseauxEtCentrales.Tables["Réseau"];
                estListeDesRéseauxModifiée = false;
            }

            GestionPosteClient();

            // The flag is cleared before the thread starts, so one request gives one Quitter
            // thread.
            if (QuitterApplication)
            {
                QuitterApplication = false;
                ThreadStart startQuitter = new ThreadStart(Quitter);
                Thread thQuitter = new Thread(startQuitter);
                thQuitter.Start();
            }
        }

        /// <summary>
        /// Endless loop at Lowest priority, sleeping one second after each pass. A pass requests
        /// images, runs AutoOnlineHoraire, reloads each centrale's counters, handles one pending
        /// command and updates modem connection requests. It then reloads offline states and
        /// command lists when no initialisation command is pending, and finally calls
        /// MapperLesObjets; an exception skips the rest of that pass.
        /// </summary>
        private void InstructionsBddVersCentrale()
        {
            while (true)
            {
                try
                {
                    this.DemanderCréationImage();
                    objMappage.AutoOnlineHoraire();

                    foreach (Réseau réseau in réseaux)
                    {
                        foreach (Centrale c in réseau.GetCentrales())
                        {
                            // Each centrale's Compteurs are replaced from objMappage on every
                            // pass.
                            c.Compteurs = objMappage.GetCompteursByCentrale(c.NuméroCentrale);
                        }
                    }

                    DataSet dsCommandes = objMappage.GetCommandes();

                    // Only the first command row is handled per pass, so N pending commands need
                    // at least N passes. Most cases end with ResetCommande on that row's
                    // CompteurCom.
                    if (dsCommandes.Tables[0].Rows.Count > 0)
                    {
                        switch ((int)dsCommandes.Tables[0].Rows[0]["CodeOp"])
                        {
                            // Demande d'initialisation de la centrale
                            case 1:
                                // Code 1 sets EstInitialisationDemandée on the centrale whose
                                // number is in the Centrale column.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            c.EstInitialisationDemandée = true;
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande d'initialisation générale
                            case 2:
                                // Code 2 sets EstInitialisationDemandée on every centrale and ends
                                // with ResetInitialisationGénérale instead of ResetCommande.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        c.EstInitialisationDemandée = true;
                                    }
                                }
                                objMappage.ResetInitialisationGénérale();
                                break;

                            // Demande d'enrolement d'un badge
                            case 3:
                                // Code 3 stores the command text as the matching centrale's
                                // enrolment command and raises its enrolment flag.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            c.CommandeEnrôlement = dsCommandes.Tables[0].Rows[0]["commande"].ToString();
                                            c.DemandeEnrôlement = true;
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de programmation du lecteur et lecture du lecteur
                            case 4:
                                // Code 4 stores the reader command on the matching centrale. For
                                // reader type 102, that centrale's command list is filled from
                                // GetCommandesCBMProx3000 only when it is null or empty.
                                bool bEstLectureLecteurNormalPréRempli = false;
                                int typeLecteur = 0;

                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            c.CommandeInitialisationLecteur = dsCommandes.Tables[0].Rows[0]["commande"].ToString();

                                            // The reader type is that of the matching centrale.
                                            typeLecteur = objMappage.GetTypeLecteurCentrale(c.NuméroCentrale, (int)TypeCentrale.C1P2FX, int.Parse(dsCommandes.Tables[0].Rows[0]["commande"].ToString()), 0);

                                            // Type lecteur prêt à l'emploi avec commandes
                                            if (typeLecteur == 102)
                                            {
                                                if (c.Commandes == null || c.Commandes.Tables[0].Rows.Count == 0)
                                                {
                                                    c.Commandes = objMappage.GetCommandesCBMProx3000();
                                                    bEstLectureLecteurNormalPréRempli = true;
                                                }
                                            }
                                        }
                                    }
                                }

                                // For type 102 with a command list already present, the row is not
                                // reset and is read again on the next pass, until the centrale's
                                // Commandes is empty. Any other type, or a list filled here,
                                // resets the row.
                                if (!bEstLectureLecteurNormalPréRempli && typeLecteur == 102)
                                {
                                    break;
                                }

                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande d'ouverture impulsionnelle
                            case 5:
                                // Code 5 stores the impulse-opening command, makes the centrale
                                // its network's CentralePrioritaire and raises
                                // OuvertureImpulsionnelle.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            c.CommandeOuvertureImpulsionnelle = dsCommandes.Tables[0].Rows[0]["commande"].ToString();
                                            c.Réseau.CentralePrioritaire = c;
                                            c.OuvertureImpulsionnelle = true;
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de remise à zéro traceur APB badges
                            case 6:
                                // Code 6 raises RazAPBBadge on every centrale. BioVein centrales
                                // get the index from ExistantIndexEmpreinte; the others get the
                                // command text parsed as long.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.TypeCentrale == TypeCentrale.BioVein)
                                        {
                                            c.argumentRazAPB = objMappage.ExistantIndexEmpreinte(long.Parse(dsCommandes.Tables[0].Rows[0]["Commande"].ToString()));
                                            c.RazAPBBadge = true;
                                        }
                                        else
                                        {
                                            c.argumentRazAPB = long.Parse(dsCommandes.Tables[0].Rows[0]["Commande"].ToString());
                                            c.RazAPBBadge = true;
                                        }
                                    }
                                }

                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de remise à zéro traceur APB groupes
                            case 7:
                                // Code 7 passes the command text, parsed as int, to every centrale
                                // and raises RazAPBGroupe on each.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        c.argumentRazAPB = int.Parse(dsCommandes.Tables[0].Rows[0]["Commande"].ToString());
                                        c.RazAPBGroupe = true;
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de remise à zéro traceur APB centrale
                            case 8:
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            // For code 8 the argument is the centrale's own
                                            // number.
                                            c.argumentRazAPB = int.Parse(dsCommandes.Tables[0].Rows[0]["Centrale"].ToString());
                                            c.RazAPBCentrale = true;
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de test de cartes
                            case 10:
                                // Code 10 raises DemandeTestCartes on the matching centrale; the
                                // result comes back through objCentrale_OnTestCartes.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            c.DemandeTestCartes = true;
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de changement de mot de passe
                            case 11:
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            // Uses the same ASCII conversion as
                                            // objCentrale_OnMotDePasseIncorrect, so characters
                                            // outside 0–127 become '?'.
                                            c.MotDePasseCentrale = System.Text.Encoding.ASCII.GetBytes(dsCommandes.Tables[0].Rows[0]["Commande"].ToString());
                                            c.DemandeMiseAJourMotDePasse = true;
                                        }
                                    }
                                }

                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande d'upgrade
                            case 12:
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            // Code 12 takes the flash file returned by
                                            // GetFichierFlash for the centrale at the
                                            // Programmation step.
                                            DataRow ret = objMappage.GetFichierFlash(c.NuméroCentrale, (int)EtapesProgrammation.Programmation);
                                            c.FileToLoad = ret["fichierFlash"].ToString();

                                            // ForcerProgrammation is assigned only when
                                            // TypeProgrammation has text; otherwise the centrale
                                            // keeps its previous value.
                                            if (ret["TypeProgrammation"].ToString() != "")
                                            {
                                                c.ForcerProgrammation = int.Parse(ret["TypeProgrammation"].ToString()) == (int)TypeProgrammation.Normal;
                                            }
                                            // Both reader fields are 0 for a centrale upgrade;
                                            // code 13 sets them for a reader.
                                            c.LecteurTrait = 0;
                                            c.LecteurProgrammation = 0;
                                            c.DemandeUpgrade = true;
                                            objMappage.ResetUpgradeCentrale(c.NuméroCentrale);
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande d'upgrade de lecteur
                            case 13:
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            // For code 13 the command text is a reader number.
                                            int numCommande = int.Parse(dsCommandes.Tables[0].Rows[0]["Commande"].ToString());
                                            int numéroSérie = objMappage.GetNuméroSérieFromLecteur(numCommande);
                                            int n = 0;
                                            // The reader's type is read at the reader's position on its panel, among the
                                            // panel's readers awaiting an upgrade (64: a C4 from version 64 keeps its
                                            // reader types per position).
                                            DataRow lecteurUpgrade = objMappage.GetDemandeUpgradeLecteur(c.NuméroCentrale).Tables[0].Select("lecteur=" + numCommande)[0];
                                            // typeLecteur is the variable declared in case 4,
                                            // because all cases of a C# switch share one scope.
                                            // Select(...)[0] throws when no upgrade row has this
                                            // reader; the outer catch traces it and the command
                                            // row is not reset.
                                            typeLecteur = objMappage.GetTypeLecteurCentrale(c.NuméroCentrale, (int)c.TypeCentrale, (int)lecteurUpgrade["Position"], 64); // type du lecteur à sa position

                                            // n adds a multiple of 1,048,576 (2^20) to the serial
                                            // number: 0 times for CR_QE, 1 for CR_02, 2 for CY_01,
                                            // 3 for MC_01, 4 for MC_02 and 6 for CBM600Proximity.
                                            // Serial 1,000 on MC_01 gives 3,146,728. CYT_02,
                                            // GTP_QE and unlisted types leave n at 0.
                                            switch (typeLecteur)
                                            {
                                                case (int)TypeLecteur.CR_QE:
                                                    n = numéroSérie;
                                                    break;

                                                case (int)TypeLecteur.CR_02:
                                                    n = numéroSérie + 1048576;
                                                    break;

                                                case (int)TypeLecteur.CY_01:
                                                    n = numéroSérie + 2097152;
                                                    break;

                                                case (int)TypeLecteur.MC_01:
                                                    n = numéroSérie + 3145728;
                                                    break;

                                                case (int)TypeLecteur.MC_02:
                                                    n = numéroSérie + 4194304;
                                                    break;

                                                case (int)TypeLecteur.CBM600Proximity:
                                                    n = numéroSérie + 6291456;
                                                    break;

                                                case (int)TypeLecteur.CYT_02:
                                                    break;

                                                case (int)TypeLecteur.GTP_QE:
                                                    break;
                                            }

                                            // The reader's flash file is looked up by reader
                                            // number, and ForcerProgrammation is always assigned
                                            // here.
                                            DataRow drFF = objMappage.GetFichierFlash(numCommande, (int)EtapesProgrammation.ProgrammationLecteur);
                                            c.FileToLoadLecteur = drFF["FichierFlash"].ToString();
                                            c.ForcerProgrammation = int.Parse(drFF["TypeProgrammation"].ToString()) == (int)TypeProgrammation.Normal;
                                            c.LecteurTrait = n;
                                            c.LecteurProgrammation = numCommande;
                                            c.DemandeUpgrade = true;
                                            objMappage.ResetUpgradeLecteur(numCommande);
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de mise à jour d'une carte d'entrée
                            case 14:
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            int numCarteEntrée = int.Parse(dsCommandes.Tables[0].Rows[0]["Commande"].ToString());
                                            DataRow drUpgrade = objMappage.GetFichierFlash(c.NuméroCentrale, numCarteEntrée, (int)EtapesProgrammation.ProgrammationCarteEntrée);
                                            string fileToLoad = drUpgrade["FichierFlash"].ToString();
                                            // Input card numbers are offset by 16 to give the card
                                            // address, so card 2 becomes 18.
                                            c.adresseCarte = numCarteEntrée + 16;
                                            c.ForcerProgrammation = int.Parse(drUpgrade["TypeProgrammation"].ToString()) == (int)TypeProgrammation.Normal;
                                            c.FileToLoad = fileToLoad;
                                            c.EstCarteEntréeEnProgrammation = true;
                                            c.DemandeUpgradeIO = true;
                                            objMappage.ResetUpgradeCartesEntrées(c.NuméroCentrale, numCarteEntrée);
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de mise à jour d'une carte de sortie
                            case 15:
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            int numCarteSortie = int.Parse(dsCommandes.Tables[0].Rows[0]["Commande"].ToString());
                                            DataRow drUpgrade = objMappage.GetFichierFlash(c.NuméroCentrale, numCarteSortie, (int)EtapesProgrammation.ProgrammationCarteSortie);
                                            string fileToLoad = drUpgrade["FichierFlash"].ToString();
                                            // Output cards are offset by 32, so card 2 becomes 34;
                                            // EstCarteEntréeEnProgrammation set to false marks an
                                            // output card.
                                            c.adresseCarte = numCarteSortie + 32;
                                            c.ForcerProgrammation = int.Parse(drUpgrade["TypeProgrammation"].ToString()) == (int)TypeProgrammation.Normal;
                                            c.FileToLoad = fileToLoad;
                                            c.EstCarteEntréeEnProgrammation = false;
                                            c.DemandeUpgradeIO = true;
                                            objMappage.ResetUpgradeCartesSorties(c.NuméroCentrale, numCarteSortie);
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de fermeture de l'application
                            case 16:
                                // Code 16 acts only on the machine whose name equals the command
                                // text; any other machine leaves the row untouched.
                                if (dsCommandes.Tables[0].Rows[0]["Commande"].ToString() == Environment.MachineName)
                                {
                                    objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                    this.QuitterApplication = true;
                                }
                                break;

                            // Reset compteurs
                            case 17:
                                // Code 17 raises RelectureCompteurs on the matching centrale.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            c.RelectureCompteurs = true;
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            //changement d'heure du système
                            case 18:

                                // Code 18 raises EstHeureSystèmeChangée on every centrale.
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        c.EstHeureSystèmeChangée = true;
                                    }
                                }

                                this.objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // appel d'un automatisme
                            case 19:
                                // Code 19 runs the automation with centrale 0 and badge 0, then
                                // inserts a nature 42 event for centrale 0 with the action code in
                                // the badge field.
                                int codeAction = int.Parse(dsCommandes.Tables[0].Rows[0]["Commande"].ToString());
                                string actions = objMappage.GetChaineAction(codeAction);
                                objMappage.ExecuteAutomatisme(codeAction, actions, 0, 0L);        // Centrale bidon

                                // In a custom .NET date format, '/' stands for the culture's date
                                // separator, so this date can differ in shape from the yyyy-MM-dd
                                // text used for connection events.
                                string dateEvt = "#" + System.DateTime.Now.ToString("yyyy/MM/dd") + " " + System.DateTime.Now.ToString("T") + "#";
                                this.objMappage.InsérerEvènements(0, dateEvt, 0, 42, codeAction, "#" + System.DateTime.Now.ToString("T") + "#");
                                this.objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande d'apprentissage de type de lecteur
                            case 20:
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            string chaineCommande = dsCommandes.Tables[0].Rows[0]["commande"].ToString();
                                            // The command holds two byte values separated by a
                                            // comma, so "3,12" gives reader 3 and type 12. A
                                            // missing comma, or a value above 255, throws.
                                            c.LecteurApprentissage = byte.Parse(chaineCommande.Substring(0, chaineCommande.IndexOf(',')));
                                            c.TypeLecteurApprentissage = byte.Parse(chaineCommande.Substring(chaineCommande.IndexOf(',') + 1));
                                            c.Réseau.CentralePrioritaire = c;
                                            c.ApprentissageTypeLecteur = true;
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande de lecture de lecteur normal
                            case 21:
                                // Code 21 stores the reader command on the matching centrale and
                                // sets PrêtePourEnvoiCommandes false. The BioVein command list is
                                // loaded only when null or empty.
                                bool bEstLectureBioVeinPréRempli = false;

                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            c.CommandeInitialisationLecteur = dsCommandes.Tables[0].Rows[0]["commande"].ToString();
                                            c.PrêtePourEnvoiCommandes = false;

                                            if (c.Commandes == null || c.Commandes.Tables[0].Rows.Count == 0)
                                            {
                                                c.Commandes = objMappage.GetCommandesBioVein();
                                                bEstLectureBioVeinPréRempli = true;
                                            }
                                        }
                                    }
                                }

                                // When no list was loaded here, including when no centrale has
                                // that number, the row stays and is handled again on the next
                                // pass.
                                if (!bEstLectureBioVeinPréRempli)
                                {
                                    break;
                                }

                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;

                            // Demande d'enrolement BioVein
                            case 22:
                                foreach (Réseau réseau in réseaux)
                                {
                                    foreach (Centrale c in réseau.GetCentrales())
                                    {
                                        if (c.NuméroCentrale == (int)dsCommandes.Tables[0].Rows[0]["Centrale"])
                                        {
                                            c.CommandeEnrôlement = dsCommandes.Tables[0].Rows[0]["commande"].ToString();
                                            // Code 22 raises DemandeEnrôlementBioVein on BioVein
                                            // centrales and DemandeEnrôlement on the others.
                                            if (c.TypeCentrale == TypeCentrale.BioVein)
                                            {
                                                c.DemandeEnrôlementBioVein = true;
                                            }
                                            else
                                            {
                                                c.DemandeEnrôlement = true;
                                            }
                                        }
                                    }
                                }
                                objMappage.ResetCommande((int)dsCommandes.Tables[0].Rows[0]["CompteurCom"]);
                                break;
                        }
                    }

                    // Only modem networks are polled for connection requests; the as cast gives
                    // null for the others.
                    foreach (Réseau r in réseaux)
                    {
                        Réseau_Modem m = r as Réseau_Modem;

                        if (m != null)
                        {
                            // The three values come back through ref arguments, which C# allows
                            // only for fields, so these are fields of Réseau.
                            bool DemandeConnection = objMappage.GetDemandeConnexionModem(r.IndexRéseau, ref r.DoitCollecterEvènements, ref r.DoitParamétrerCentrale,
                                                                                        ref r.DoitDéconnecterAprèsParamétrage);
                            // Connection and disconnection requests are always set as opposites.
                            if (DemandeConnection)
                            {
                                m.DemandeConnexion = true;
                                m.DemandeDéconnexion = false;
                            }
                            else
                            {
                                m.DemandeConnexion = false;
                                m.DemandeDéconnexion = true;
                            }
                        }
                    }

                    // En l'absence d'une commande d'initialisation, recharger les commandes depuis la bdd
                    //
                    if (!objMappage.EstCommandeInitialisationPrésente())
                    {
                        // Runs only when no initialisation command is pending.
                        foreach (Réseau réseau in réseaux)
                        {
                            foreach (Centrale c in réseau.GetCentrales())
                            {
                                // TravailHorsConnexion is reloaded on each pass, and a ClientWeb
                                // centrale that is no longer offline goes back to Init.
                                c.TravailHorsConnexion = objMappage.EstHorsConnexion(c.NuméroCentrale);

                                if (c.StatutCentrale == StatutCentrale.ClientWeb && !c.TravailHorsConnexion)
                                {
                                    c.StatutCentrale = StatutCentrale.Init;
                                }

                                if (c.Commandes == null)
                                {
                                    DataTable tbl = new DataTable();
                                    c.Commandes = new DataSet();
                                    c.Commandes.Tables.Add(tbl);
                                    // After a centrale gets an empty DataSet, this break leaves
                                    // the inner loop, so that network's remaining centrales are
                                    // checked on a later pass.
                                    break;
                                }

                                if (c.Commandes.Tables[0].Rows.Count == 0)
                                {
                                    // Command lists are reloaded only when empty, and only for
                                    // Centrale_C1P2FXGénérique centrales that are working (Init or
                                    // CommunicationMonoCentrale).
                                    if (c is Centrale_C1P2FXGénérique && (c.StatutCentrale == StatutCentrale.Init || c.StatutCentrale == StatutCentrale.CommunicationMonoCentrale))
                                    {
                                        // The list is fetched with the centrale's current version
                                        // and type.
                                        c.Commandes = objMappage.GetListeCommandes(c.NuméroCentrale, c.VersionCentrale, (int)c.TypeCentrale);
                                    }
                                }
                            }
                        }
                    }

                    // Reconciliation runs last and is skipped for the pass if anything above
                    // threw.
                    this.MapperLesObjets();
                }
                catch (Exception ex)
                {
                    TracageErreurs.TraceErreur.TracerErreur(ex);
                }

                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Signals the stop through objMappage, as Application_ApplicationExit does.
        /// </summary>
        private void frmService_FormClosed(object sender, FormClosedEventArgs e)
        {
            objMappage.SetArrêtApplication();
        }

        /// <summary>
        /// Converts a C4EX event code through the GetConversionC4Plus table. With no table row,
        /// SORTIE_ACTIVEE gives SORTIE_ACTIVEE2 and any other code gives itself; the fixed
        /// overrides below then apply.
        /// </summary>
        private long GetEvtC4PlusFromEvtC4EX(long TypeEvtToGet)
        {
            long Res;
            DataSet ds = this.objMappage.GetConversionC4Plus(TypeEvtToGet);

            if (ds.Tables[0].Rows.Count != 0)
            {
                Res = long.Parse(ds.Tables[0].Rows[0]["C4Plus"].ToString());
            }
            else if (TypeEvtToGet == (long)TypeEvènement.SORTIE_ACTIVEE)
            {
                Res = (long)TypeEvènement.SORTIE_ACTIVEE2;
            }
            else
            {
                Res = TypeEvtToGet;
            }

            // A battery-mains code that the table maps to DEFAUT_SECTEUR becomes DEFAUT_BATTERIE.
            if (TypeEvtToGet == (long)TypeEvènement.DEFAUT_TENSION_BATTERIE_RESEAU && Res == (long)TypeEvènement.DEFAUT_SECTEUR)
            {
                Res = (long)TypeEvènement.DEFAUT_BATTERIE;
            }
            if (TypeEvtToGet == (long)TypeEvènement.DBChange)   // Evt c4ex DBCHANGE 37
            {
                Res = (long)TypeEvènement.DECONNEXION;           // Evt c4p DECONNECTION
            }
            // From here TypeEvtToGet holds the converted code, so the last check tests the output:
            // any code that converts to CommandeEnAttente ends as SORTIE_ACTIVEE2.
            TypeEvtToGet = Res;
            if (TypeEvtToGet == (long)TypeEvènement.CommandeEnAttente)  // Evt c4ex COMMANDE EN ATTENTE 42
            {
                Res = (long)TypeEvènement.SORTIE_ACTIVEE2;               // Evt c4p SORTIE_ACTIVE2
            }

            return Res;
        }

        /// <summary>
        /// Fixed table from C4PlusBio codes to C4Plus codes; unlisted codes come back unchanged.
        /// Some inputs share a result: 0x00 and 0x26 both give 0, and 0x13 and 0x37 both give 55.
        /// For example, 0x0A (10) gives 18.
        /// </summary>
        private long GetEvtC4PlusFromEvtC4PLUSBIO(long TypeEvtToGet)
        {
            long Res = TypeEvtToGet;

            switch (TypeEvtToGet)
            {
                case 0x00:
                    Res = 0;
                    break;
                case 0x01:
                    Res = 59;
                    break;
                case 0x02:
                    Res = 1;
                    break;
                case 0x03:
                    Res = 2;
                    break;
                case 0x04:
                    Res = 3;
                    break;
                case 0x08:
                    Res = 7;
                    break;
                case 0x09:
                    Res = 8;
                    break;
                case 0x0A:
                    Res = 18;
                    break;
                case 0x0E:
                    Res = 30;
                    break;
                case 0x0F:
                    Res = 31;
                    break;
                case 0x10:
                    Res = 57;
                    break;
                case 0x11:
                    Res = 34;
                    break;
                case 0x12:
                    Res = 35;
                    break;
                case 0x13:
                    Res = 55;
                    break;
                case 0x14:
                    Res = 9;
                    break;
                case 0x15:
                    Res = 10;
                    break;
                case 0x16:
                    Res = 11;
                    break;
                case 0x17:
                    Res = 12;
                    break;
                case 0x18:
                    Res = 13;
                    break;
                case 0x19:
                    Res = 14;
                    break;
                case 0x1A:
                    Res = 15;
                    break;
                case 0x1B:
                    Res = 16;
                    break;
                case 0x1C:
                    Res = 17;
                    break;
                case 0x1D:
                    Res = 19;
                    break;
                case 0x1E:
                    Res = 21;
                    break;
                case 0x1F:
                    Res = 22;
                    break;
                case 0x20:
                    Res = 23;
                    break;
                case 0x22:
                    Res = 29;
                    break;
                case 0x23:
                    Res = 32;
                    break;
                case 0x24:
                    Res = 36;
                    break;
                case 0x25:
                    Res = 33;
                    break;
                case 0x26:
                    Res = 0;
                    break;
                case 0x34:
                    Res = 38;
                    break;
                case 0x35:
                    Res = 39;
                    break;
                case 0x36:
                    Res = 54;
                    break;
                case 0x37:
                    Res = 55;
                    break;
                case 0x4C:
                    Res = 76;
                    break;
            }

            return Res;
        }//doit retourner un numérique pour renvoyer à la sp d'insertion d'évts

        /// <summary>
        /// Lists each network's name, type and argument, with its centrales' type and address, in
        /// one message box; the button starts disabled.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            string objets = "";

            foreach (Réseau r in réseaux)
            {
                objets += "Reseau : " + r.NomRéseau + " type : " + r.TypeRéseau + " argument : " + r.ArgumentRéseau + "\r\n";

                foreach (Centrale c in r.GetCentrales())
                {
                    objets += "\tCentrale " + c.TypeCentrale + " d'adresse : " + c.AdresseCentrale + "\r\n";
                }
                objets += "\r\n";
            }
            MessageBox.Show(objets);
        }

        /// <summary>
        /// Hidden on first show, so the service starts with only the tray icon visible.
        /// </summary>
        private void frmService_Shown(object sender, EventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Double-clicking the tray icon asks for the same password as the Controller menu entry.
        /// </summary>
        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            DemanderMotDePasse();
        }

        /// <summary>
        /// Opens frmListeThreads modally; its button starts disabled.
        /// </summary>
        private void btnListerThreads_Click(object sender, System.EventArgs e)
        {
            frmListeThreads f = new frmListeThreads();
            f.ShowDialog();
        }

        /// <summary>
        /// Runs every six hours. The window is made visible, its state is toggled twice so that it
        /// ends as it began, and the previous visibility is restored.
        /// </summary>
        private void timer2_Tick(object sender, System.EventArgs e)
        {
            bool affich = this.Visible;                                         //Afficher le programme s'il n'était pas affiché
            this.Visible = true;                                                //Afficher le programme s'il n'était pas affiché

            if (WindowState == FormWindowState.Minimized)                      //Rendre la fenêtre affichée
            {                                                                   //Rendre la fenêtre affichée
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Minimized;
            }
            else
            {
                WindowState = FormWindowState.Minimized;
                WindowState = FormWindowState.Normal;
            }

            this.Visible = affich;                                              //Cacher le programme à la fin de cette étape.
        }

        /// <summary>
        /// Runs every two seconds from Timer1_Tick. A non-empty exchange file is deleted and one
        /// line with the current time is appended, so after a successful delete the file holds a
        /// single line. For a missing file, Length throws, the error is ignored, and StreamWriter
        /// then creates the file.
        /// </summary>
        private void GestionPosteClient()
        {
            try
            {
                FileInfo fileInfo = new FileInfo(fichierMisAlheure);

                if (fileInfo.Length > 0)
                {
                    fileInfo.Delete();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Opens in append mode, and DateTime.Now is written in the current culture's
                // default format. Write errors appear in a message box on every failing tick.
                StreamWriter stream = new StreamWriter(fichierMisAlheure, true);
                stream.WriteLine("EtatConnection=" + System.DateTime.Now);
                stream.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        /// <summary>
        /// Applies the selected value at once and saves it as the single cell of configPIT.xml,
        /// which ConfigurerPauseInterTrames reads back at the next start; selecting 150 sets a
        /// pause of 150. With no selection, Items[-1] throws and the error is shown in a message
        /// box.
        /// </summary>
        private void cmbPauseInterTrames_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                Communication.Centrale.PauseInterTrame = int.Parse(cmbPauseInterTrames.Items[cmbPauseInterTrames.SelectedIndex].ToString());
                DataSet ds = new DataSet();
                ds.Tables.Add(new DataTable());
                ds.Tables[0].Columns.Add("PauseInterTrames");

                ds.Tables[0].Rows.Add(ds.Tables[0].NewRow());
                ds.Tables[0].Rows[0].BeginEdit();
                ds.Tables[0].Rows[0][0] = Communication.Centrale.PauseInterTrame;
                ds.Tables[0].Rows[0].EndEdit();

                ds.WriteXml(@"C:\eden_config\configPIT.xml");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
