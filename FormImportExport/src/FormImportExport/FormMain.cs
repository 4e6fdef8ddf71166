/*
 * Migrates an Access database file into a newly created SQL Server database. The form collects a
 * server name and an authentication mode; the migration button starts a worker thread that drops
 * and recreates the target database and runs a schema script. It then dumps each Access table to a
 * semicolon-separated file beside the Access file, reloads each of those files into SQL Server,
 * copies the extra event-type tables directly, applies a constraint script, writes a connection
 * file and deletes the CSV files. The worker and the UI share a locked message list and unlocked
 * progress counters, which a 500 ms timer reads to update the trace box and progress bar. The
 * timer closes the form once the worker suspends itself, and closing appends the trace to a file
 * and ends the process.
 */
using System;
using System.Collections;
using System.Collections.Generic; 
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo;
using System.Resources;

namespace FormImportExport
{
	public class FormMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Field separator for the CSV files. ToStringCSV writes any string containing it in
        /// byte-list form, so splitting a data line on it yields exactly one piece per header
        /// column. FromFileAscii also trims it from the end of the table-name line.
        /// </summary>
        private static char DilimitChampChar = ';';
        /// <summary>
        /// Only used to decide whether a string value must be written in byte-list form; it is
        /// never written out as a quote around text.
        /// </summary>
        private static char DelimitTextChar = '"';
        // Contient le nom des champs spéciaux à ajouter en plus lors de l'export de la table Badge
        private static string SqlBadgeSpe = "";
        // La table Badge a des colonnes en plus que celle éxistante dans SqlServerFX, lors de l'exportation
        // il faut les ajouter et à la sortie des tables AFTER_SELECT le mettre à false
        private static bool bColonneSpe = false;

        // Déclaration des variables
        private string PathFile;
        /// <summary>
        /// Shared between the worker thread, which adds to it, and the timer on the UI thread,
        /// which drains it. Every access is wrapped in lock(messages), except in the constructor,
        /// which runs before the worker exists.
        /// </summary>
        private List<string> messages = new List<string>();
        /// <summary>
        /// Copied from the controls on the UI thread in buttonMigration_Click before the worker
        /// starts, so SqlServerConnexion builds its connection string from these fields.
        /// </summary>
        string serverName = "";
        string userName = "";
        string password = "";
        /// <summary>
        /// Opened by the worker in AccessConnexion and used for the schema query, the table dumps,
        /// the Badge schema check and the event-type copy; closed in CloseBdd.
        /// </summary>
        private System.Data.OleDb.OleDbConnection connAccess;
        /// <summary>
        /// Opened in SqlServerConnexion without a database and switched to the new database by
        /// SqlCreateTables, so every later command on it runs in the migrated database.
        /// </summary>
        private System.Data.SqlClient.SqlConnection connSqlServer;
        private string BddName;
        private static string[] ListeTables;
        /// <summary>
        /// Full path of the Access file with every '%' replaced by a space. Several methods remove
        /// BddName.Length + 4 characters (leaving a trailing backslash) or + 5 characters (leaving
        /// none) from its end to get its folder.
        /// </summary>
        private static string PathAccess;
        /// <summary>
        /// Server and login part of the connection string with no database; CreateFile appends the
        /// database name to it, so it must be set by SqlServerConnexion first.
        /// </summary>
        private static string strSqlServer;
        private Mutex mutex = new Mutex();
        /// <summary>
        /// Label prefix set by FromFileAscii for the table being loaded; the timer appends the
        /// percentage to it.
        /// </summary>
        private string messageInfo = "";
        /// <summary>
        /// Row counts returned by ToFileAscii, keyed by table name (-1 when no SELECT is known).
        /// FromFileAscii looks up the name from the CSV's first line to set the progress maximum; a
        /// name that is not a key throws and lands in its outer catch.
        /// </summary>
        private Dictionary<string, int> nbLignesTables = new Dictionary<string, int>();
        /// <summary>
        /// Worker running ImportExport. The timer polls its ThreadState and closes the form when it
        /// is Suspended.
        /// </summary>
        private Thread th;

        /// <summary>
        /// Rows added so far in the current table. The worker writes it and the timer reads it
        /// without a lock; int reads and writes are atomic, so the timer sees a complete value.
        /// </summary>
        private int progressionImportExport; 
        /// <summary>
        /// Row count of the table being loaded, used as the progress bar maximum; zero until the
        /// first CSV is read.
        /// </summary>
        private int maximum; 
        private string serveurSélectionné = "";
        private int langue;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox comboServeur;
        private System.Windows.Forms.Button buttonMigration;
        private System.Windows.Forms.RadioButton radioButtonSQLSERVER;
        private System.Windows.Forms.RadioButton radioButtonWin;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxName;
        private System.Windows.Forms.TextBox textBoxMPD;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button buttonActualiser;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem installationDeSQLServerToolStripMenuItem;
        private System.Windows.Forms.RadioButton radioButtonSenatorFx;
        private System.Windows.Forms.Timer timerImportExport;
        private System.Windows.Forms.TextBox textBoxTrace;
        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.ProgressBar progressBarInfo;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
        /// <summary>
        /// Resource manager used outside InitializeComponent for every localized message the worker
        /// and handlers produce; the designer code creates its own local one.
        /// </summary>
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
        /// <summary>
        /// Disposes the designer container, which owns the timer, then the form's own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form
        /// <summary>
        /// Designer layout: text and positions come from resources. It wires the combo box events
        /// that enable the migration button and track the server name, the timer's 500 ms tick that
        /// drives progress and trace, and the Load and FormClosed handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.comboServeur = new System.Windows.Forms.ComboBox();
            this.buttonMigration = new System.Windows.Forms.Button();
            this.radioButtonSQLSERVER = new System.Windows.Forms.RadioButton();
            this.radioButtonWin = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.textBoxName = new System.Windows.Forms.TextBox();
            this.textBoxMPD = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonActualiser = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.installationDeSQLServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.radioButtonSenatorFx = new System.Windows.Forms.RadioButton();
            this.timerImportExport = new System.Windows.Forms.Timer(this.components);
            this.textBoxTrace = new System.Windows.Forms.TextBox();
            this.labelInfo = new System.Windows.Forms.Label();
            this.progressBarInfo = new System.Windows.Forms.ProgressBar();
            this.groupBox1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // comboServeur
            // 
            this.comboServeur.AccessibleDescription = null;
            this.comboServeur.AccessibleName = null;
            resources.ApplyResources(this.comboServeur, "comboServeur");
            this.comboServeur.BackgroundImage = null;
            this.comboServeur.Font = null;
            this.comboServeur.FormattingEnabled = true;
            this.comboServeur.Name = "comboServeur";
            this.comboServeur.SelectedIndexChanged += new System.EventHandler(this.comboServeur_SelectedIndexChanged);
            this.comboServeur.TextChanged += new System.EventHandler(this.comboServeur_TextChanged);
            // 
            // buttonMigration
            // 
            this.buttonMigration.AccessibleDescription = null;
            this.buttonMigration.AccessibleName = null;
            resources.ApplyResources(this.buttonMigration, "buttonMigration");
            this.buttonMigration.BackgroundImage = null;
            this.buttonMigration.Font = null;
            this.buttonMigration.Name = "buttonMigration";
            this.buttonMigration.UseVisualStyleBackColor = true;
            this.buttonMigration.Click += new System.EventHandler(this.buttonMigration_Click);
            // 
            // radioButtonSQLSERVER
            // 
            this.radioButtonSQLSERVER.AccessibleDescription = null;
            this.radioButtonSQLSERVER.AccessibleName = null;
            resources.ApplyResources(this.radioButtonSQLSERVER, "radioButtonSQLSERVER");
            this.radioButtonSQLSERVER.BackgroundImage = null;
            this.radioButtonSQLSERVER.Font = null;
            this.radioButtonSQLSERVER.Name = "radioButtonSQLSERVER";
            this.radioButtonSQLSERVER.UseVisualStyleBackColor = true;
            this.radioButtonSQLSERVER.CheckedChanged += new System.EventHandler(this.radioButtonSQLSERVER_CheckedChanged);
            // 
            // radioButtonWin
            // 
            this.radioButtonWin.AccessibleDescription = null;
            this.radioButtonWin.AccessibleName = null;
            resources.ApplyResources(this.radioButtonWin, "radioButtonWin");
            this.radioButtonWin.BackgroundImage = null;
            this.radioButtonWin.Checked = true;
            this.radioButtonWin.Font = null;
            this.radioButtonWin.Name = "radioButtonWin";
            this.radioButtonWin.TabStop = true;
            this.radioButtonWin.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.AccessibleDescription = null;
            this.groupBox1.AccessibleName = null;
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.BackgroundImage = null;
            this.groupBox1.Controls.Add(this.textBoxName);
            this.groupBox1.Controls.Add(this.textBoxMPD);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Font = null;
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // textBoxName
            // 
            this.textBoxName.AccessibleDescription = null;
            this.textBoxName.AccessibleName = null;
            resources.ApplyResources(this.textBoxName, "textBoxName");
            this.textBoxName.BackgroundImage = null;
            this.textBoxName.Font = null;
            this.textBoxName.Name = "textBoxName";
            // 
            // textBoxMPD
            // 
            this.textBoxMPD.AccessibleDescription = null;
            this.textBoxMPD.AccessibleName = null;
            resources.ApplyResources(this.textBoxMPD, "textBoxMPD");
            this.textBoxMPD.BackgroundImage = null;
            this.textBoxMPD.Font = null;
            this.textBoxMPD.Name = "textBoxMPD";
            // 
            // label2
            // 
            this.label2.AccessibleDescription = null;
            this.label2.AccessibleName = null;
            resources.ApplyResources(this.label2, "label2");
            this.label2.Font = null;
            this.label2.Name = "label2";
            // 
            // label1
            // 
            this.label1.AccessibleDescription = null;
            this.label1.AccessibleName = null;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Font = null;
            this.label1.Name = "label1";
            // 
            // label3
            // 
            this.label3.AccessibleDescription = null;
            this.label3.AccessibleName = null;
            resources.ApplyResources(this.label3, "label3");
            this.label3.Font = null;
            this.label3.Name = "label3";
            // 
            // buttonActualiser
            // 
            this.buttonActualiser.AccessibleDescription = null;
            this.buttonActualiser.AccessibleName = null;
            resources.ApplyResources(this.buttonActualiser, "buttonActualiser");
            this.buttonActualiser.BackgroundImage = null;
            this.buttonActualiser.Font = null;
            this.buttonActualiser.Name = "buttonActualiser";
            this.buttonActualiser.UseVisualStyleBackColor = true;
            this.buttonActualiser.Click += new System.EventHandler(this.buttonActualiser_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.AccessibleDescription = null;
            this.menuStrip1.AccessibleName = null;
            resources.ApplyResources(this.menuStrip1, "menuStrip1");
            this.menuStrip1.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.menuStrip1.BackgroundImage = null;
            this.menuStrip1.Font = null;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.installationDeSQLServerToolStripMenuItem,
            this.toolStripMenuItem1});
            this.menuStrip1.Name = "menuStrip1";
            // 
            // installationDeSQLServerToolStripMenuItem
            // 
            this.installationDeSQLServerToolStripMenuItem.AccessibleDescription = null;
            this.installationDeSQLServerToolStripMenuItem.AccessibleName = null;
            resources.ApplyResources(this.installationDeSQLServerToolStripMenuItem, "installationDeSQLServerToolStripMenuItem");
            this.installationDeSQLServerToolStripMenuItem.BackgroundImage = null;
            this.installationDeSQLServerToolStripMenuItem.Name = "installationDeSQLServerToolStripMenuItem";
            this.installationDeSQLServerToolStripMenuItem.ShortcutKeyDisplayString = null;
            this.installationDeSQLServerToolStripMenuItem.Click += new System.EventHandler(this.installationDeSQLServerToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.AccessibleDescription = null;
            this.toolStripMenuItem1.AccessibleName = null;
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            this.toolStripMenuItem1.BackgroundImage = null;
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.ShortcutKeyDisplayString = null;
            this.toolStripMenuItem1.Click += new System.EventHandler(this.toolStripMenuItem1_Click);
            // 
            // radioButtonSenatorFx
            // 
            this.radioButtonSenatorFx.AccessibleDescription = null;
            this.radioButtonSenatorFx.AccessibleName = null;
            resources.ApplyResources(this.radioButtonSenatorFx, "radioButtonSenatorFx");
            this.radioButtonSenatorFx.BackgroundImage = null;
            this.radioButtonSenatorFx.Font = null;
            this.radioButtonSenatorFx.Name = "radioButtonSenatorFx";
            this.radioButtonSenatorFx.UseVisualStyleBackColor = true;
            this.radioButtonSenatorFx.CheckedChanged += new System.EventHandler(this.radioButtonSenatorFx_CheckedChanged);
            // 
            // timerImportExport
            // 
            this.timerImportExport.Interval = 500;
            this.timerImportExport.Tick += new System.EventHandler(this.timerImportExport_Tick);
            // 
            // textBoxTrace
            // 
            this.textBoxTrace.AccessibleDescription = null;
            this.textBoxTrace.AccessibleName = null;
            resources.ApplyResources(this.textBoxTrace, "textBoxTrace");
            this.textBoxTrace.BackColor = System.Drawing.SystemColors.Info;
            this.textBoxTrace.BackgroundImage = null;
            this.textBoxTrace.Font = null;
            this.textBoxTrace.Name = "textBoxTrace";
            // 
            // labelInfo
            // 
            this.labelInfo.AccessibleDescription = null;
            this.labelInfo.AccessibleName = null;
            resources.ApplyResources(this.labelInfo, "labelInfo");
            this.labelInfo.Font = null;
            this.labelInfo.Name = "labelInfo";
            // 
            // progressBarInfo
            // 
            this.progressBarInfo.AccessibleDescription = null;
            this.progressBarInfo.AccessibleName = null;
            resources.ApplyResources(this.progressBarInfo, "progressBarInfo");
            this.progressBarInfo.BackgroundImage = null;
            this.progressBarInfo.Font = null;
            this.progressBarInfo.Name = "progressBarInfo";
            // 
            // FormMain
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.progressBarInfo);
            this.Controls.Add(this.textBoxTrace);
            this.Controls.Add(this.radioButtonSenatorFx);
            this.Controls.Add(this.buttonActualiser);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.radioButtonWin);
            this.Controls.Add(this.radioButtonSQLSERVER);
            this.Controls.Add(this.buttonMigration);
            this.Controls.Add(this.comboServeur);
            this.Controls.Add(this.menuStrip1);
            this.Font = null;
            this.Icon = null;
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormMain";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMain_FormClosed);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// str is the Access file path with '%' standing for spaces. Example: "C:\Data\My%Base.dbs"
        /// gives PathAccess "C:\Data\My Base.dbs" and BddName "My Base". Any failure is queued in
        /// messages, which only appears once the timer starts on a migration click.
        /// </summary>
        public FormMain(string str,int langue)
        {
            try
            {
                InitializeComponent();
                this.langue = langue;
                PathAccess = str.Replace("%", " ");
                string[] lstpath = str.Split('\\');
                // Takes the last path segment and removes every ".dbs" in it. The folder
                // computations elsewhere remove BddName.Length + 4 characters, which matches only
                // when the file ends in that four-character extension and the name has no other
                // ".dbs".
                BddName = lstpath[lstpath.Length - 1].Replace(".dbs", "").Replace("%", " ");

            }
            catch (Exception ex)
            {
                messages.Add(resources.GetString("string2") + ex.ToString());
            }

        } // FormMain


        #region SqlServerConnect
        /// <summary>
        /// Protège un nom (base, table, colonne) placé entre crochets dans une requête
        /// </summary>
        private static string EscapeSqlName(string name)
        {
            // A null name stays null; concatenated into the SQL text it reads as an empty string.
            if (name == null)
            {
                return null;
            }
            // Doubling the closing bracket keeps the name as one bracketed identifier: "a]b"
            // becomes "a]]b", written as [a]]b].
            return name.Replace("]", "]]");
        } // Fin EscapeSqlName()

        /// <summary>
        /// Opens the SQL Server connection with the chosen authentication: the first radio button
        /// uses the typed login, the second uses a fixed "sa" login, anything else uses Windows
        /// integrated security. No database is named, so the connection starts in the login's
        /// default database. Returns false after logging the error, which ends the migration.
        /// </summary>
        private bool SqlServerConnexion()
        {
            try
            {
                lock (messages) messages.Add(resources.GetString("string29") + PathAccess);
                if (radioButtonSQLSERVER.Checked == true)
                {
                    strSqlServer = "Server=" + serverName + ";User ID=" + userName + ";Password=" + password + ";";
                }
                else if (radioButtonSenatorFx.Checked == true)
                {
                    strSqlServer = "Server=" + serverName + ";User ID=sa;Password=PASSWORD_PLACEHOLDER;";
                }
                else
                {
                    strSqlServer = "Server=" + serverName + ";Integrated Security=SSPI;";
                }
                // This connection stays open and is reused by every later SQL step until CloseBdd.
                connSqlServer = new System.Data.SqlClient.SqlConnection(strSqlServer);
                connSqlServer.Open();
                return true;
            }
            catch (Exception ex)
            {
                lock (messages) messages.Add(resources.GetString("string6") + ex.Message);
            }
            return false;
        } //SqlServerConnexion

        /// <summary>
        /// Opens the Access file through the Jet 4.0 OLE DB provider with a database password and
        /// keeps the connection open in connAccess for the rest of the run. Returns false after
        /// logging, which ends the migration.
        /// </summary>
        private bool AccessConnexion()
        {
            try
            {
                connAccess = new System.Data.OleDb.OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; Data Source= " + PathAccess +
                ";Persist Security Info=False;Jet OLEDB:Database Password=PASSWORD_PLACEHOLDER; ");
                connAccess.Open();
                return true;
            }
            catch (Exception ex)
            {
                lock (messages) messages.Add(resources.GetString("string7") + ex.Message);
            }
            return false;
        } // Fin AccesSConnect()

        /// <summary>
        /// Drops the target database if it can. Every error, including the database not existing,
        /// is ignored so a first migration goes on; the message is logged only after a successful
        /// drop.
        /// </summary>
        private void SqlFindBdd(string bddname)
        {
            try
            {
                string sqlText = "DROP DATABASE [" + EscapeSqlName(bddname) + "]";
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlText, connSqlServer);
                command.ExecuteNonQuery();
                lock (messages) messages.Add(resources.GetString("string8") + bddname + resources.GetString("string9"));
            }
            catch (Exception)
            {
            }
        } // Fin SqlFindBdd()

        /// <summary>
        /// Creates the empty target database. A failure here, for example when the drop above
        /// failed because the database was in use, logs a message and ends the migration.
        /// </summary>
        private bool SqlCreateBdd(string bddname)
        {
            try
            {
                string sqlText = "CREATE DATABASE [" + EscapeSqlName(bddname) + "]";
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlText, connSqlServer);
                command.ExecuteNonQuery();
                lock (messages) messages.Add(resources.GetString("string31") + bddname);
                return true;
            }
            catch (Exception)
            {
                lock (messages) messages.Add(resources.GetString("string10"));
            }
            return false;
        } // Fin SqlCreateBdd()

        /// <summary>
        /// Loads the schema script from the executable's folder, prefixes a USE of the new database
        /// and switches the connection to it. Every occurrence of the text "GO" is removed so the
        /// whole script is sent as one command. Returns false on a missing file, a failed switch or
        /// a script error, which ends the migration.
        /// </summary>
        private bool SqlCreateTables(string bddname)
        {
            string filename = "";
            try
            {
                filename = PathFile + "SenatorFx.sql";
                StreamReader f = new StreamReader(filename, Encoding.UTF7);
                string sqlText;
                sqlText = "USE [" + EscapeSqlName(bddname) + "]";
                sqlText += f.ReadToEnd();
                // After this call every command on connSqlServer, including FromFileAscii's DELETE
                // and adapter updates and the ALTER and CREATE TABLE statements, runs in the new
                // database; the check below ends the run if the switch did not take.
                connSqlServer.ChangeDatabase(bddname);
                if (connSqlServer.Database != bddname)
                {
                    return false;
                }
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlText.Replace("GO", ""), connSqlServer);
                command.ExecuteNonQuery();
                return true;
            }
            catch (FileNotFoundException)
            {
                lock (messages) messages.Add(resources.GetString("string11") + filename);
            }
            catch (Exception ex)
            {
                lock (messages) messages.Add(resources.GetString("string12") + ex.Message);
            }
            return false;
        } // Fin SqlCreateTables()

        /// <summary>
        /// Procédure permettant de fermer toutes les connexions
        /// </summary>
        private void CloseBdd()
        {
            // Each connection is closed only when open. Both must already exist, which
            // ImportExport guarantees by calling this after both connections opened.
            if (connAccess.State == ConnectionState.Open)
            {
                connAccess.Close();
            }
            if (connSqlServer.State == ConnectionState.Open)
            {
                connSqlServer.Close();
            }
        }

        /// <summary>
        /// Fills the server combo box from SMO's list of visible SQL Server instances (false means
        /// the search is not limited to the local machine), so the call can take a while. Named
        /// instances are shown as "server\instance", duplicates are dropped, and the first entry is
        /// selected, which sets serverName through SelectedIndexChanged.
        /// </summary>
        private void GetServer()
        {
            comboServeur.Items.Clear();
            System.Data.DataTable servers = SmoApplication.EnumAvailableSqlServers(false);
            foreach (DataRow row in servers.Rows)
            {
                string server = row["Server"].ToString();
                // A default instance has an empty or DBNull Instance (DBNull's ToString is empty),
                // so only the server name is used. Example: Server "SRV1" with Instance
                // "SQLEXPRESS" gives "SRV1\SQLEXPRESS".
                if (row["Instance"] != null && row["Instance"].ToString().Length > 0)
                {
                    server += "\\" + row["Instance"].ToString();
                }

                // IndexOf finds an equal string already in the list, so an instance reported twice
                // appears once.
                if (comboServeur.Items.IndexOf(server) < 0)
                {
                    comboServeur.Items.Add(server);
                }
            }

            if (comboServeur.Items.Count > 0)
            {
                comboServeur.SelectedIndex = 0;
            } 
        } // Fin GetServer()

        /// <summary>
        /// Runs on the worker thread at the start of ImportExport. A server name is always
        /// required; a user name only for typed SQL Server authentication. The password is not
        /// checked and may be empty.
        /// </summary>
        private bool VerifData()
        {
            if (serverName == "")
            {
                lock (messages) messages.Add(resources.GetString("string13"));
                comboServeur.Focus();
                return false;
            }
            if (radioButtonSQLSERVER.Checked == true && textBoxName.Text == "")
            {
                lock (messages) messages.Add(resources.GetString("string14"));
                textBoxName.Focus();
                return false;
            }

            return true;
        } // Fin VerifData()

        /// <summary>
        /// Lists the Access tables whose schema type is "TABLE", which leaves out views and system
        /// tables, in the order the provider returns them.
        /// </summary>
        public string[] GetTables()
        {
            ArrayList arlist = new ArrayList();

            DataTable dt = connAccess.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,
                new object[] { null, null, null, "TABLE" });

            for (int i = 0; i < dt.Rows.Count; i++)
                arlist.Add(dt.Rows[i]["TABLE_NAME"].ToString());

            return (string[])arlist.ToArray(typeof(string));
        } // Fin GetTables()

        /// <summary>
        /// Transforme une table d'une base Access en fichier plat ASCII
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        private int ToFileAscii(string table)
        {
            // Returns the number of data rows written, or -1 when FindSelect knows no query for
            // the table. The file layout is: table name, then semicolon-separated column names,
            // then one line per row. Exceptions other than the -1 case are not caught here and
            // reach ImportExport's outer catch, which stops the whole migration.
            OleDbDataReader reader = null;
            StreamWriter text = null;
            int nbLignes = 0; 

            try
            {
                // Removes the database file name and its four-character extension from the path.
                // Example: PathAccess "C:\Data\Base.dbs", BddName "Base": 8 characters removed
                // gives "C:\Data\", so the file is "C:\Data\Badge.csv".
                int length = BddName.Length + 4;
                string filename = PathAccess.Remove(PathAccess.Length - length, length) + table + ".csv";
                // Written in the system ANSI code page; FromFileAscii reads with the same
                // encoding, so characters survive the round trip.
                text = new StreamWriter(filename, false, Encoding.Default);
                string sqlselect;

                // On the second Badge pass SqlBadgeSpe lists the extra columns added by
                // AddColumnInSqlServer, so those columns are exported too.
                if ((SqlBadgeSpe != "") && (table == "Badge"))
                {
                    sqlselect = SqlBadgeSpe;
                }
                else
                {
                    sqlselect = FindSelect(table);
                }

                // The file was already created above, so an unknown table leaves an empty CSV;
                // FromFileAscii later reports it as having no header and adds no rows.
                if (sqlselect == null)
                {
                    return -1;
                }

                // The query names columns explicitly, so an Access table missing one of them makes
                // ExecuteReader throw and the migration stop.
                OleDbCommand selectCommand = new OleDbCommand(sqlselect, connAccess);
                reader = selectCommand.ExecuteReader();

                // The first line carries the table name; FromFileAscii uses it, not the file name,
                // to choose the target table.
                text.WriteLine(table);

                int i; // compteur
                StringBuilder sb = new StringBuilder();

                // Ecriture de l'entête
                for (i = 0; i < reader.FieldCount; i++)
                {
                    // A separator goes before every name except the first, so n columns give n - 1
                    // separators.
                    if (sb.Length > 0)
                        sb.Append(DilimitChampChar);
                    sb.Append(reader.GetName(i));
                }
                text.WriteLine(sb);

                // Ecriture des lignes
                string ligne;
                while (reader.Read())
                {
                    // This count becomes the progress maximum when the same table is loaded back.
                    nbLignes++; 
                    ligne = ToStringCSV(reader);
                    text.WriteLine(ligne);
                }
            }
            finally
            {
                // Fermeture dans tous les cas
                if (text != null)
                    text.Close();
                if (reader != null)
                    reader.Close();
            }
            return nbLignes;
        } // Fin ToFileAscii()


        /// <summary>
        /// Builds one CSV line from the current row. Strings containing ';', '"' or a line feed,
        /// and all byte arrays, are written as "TAB:" followed by each byte and "||". Example:
        /// "a;b" becomes bytes 97, 59, 98 and is written "TAB:97||59||98||", which contains no
        /// separator. FromFileAscii decodes this form for string columns.
        /// </summary>
        private string ToStringCSV(OleDbDataReader reader)
        {
            StringBuilder result = new StringBuilder(512);

            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (result.Length > 0)
                    result.Append(DilimitChampChar);

                object o = reader.GetValue(i);
                if (o is string)
                {
                    string val = o as string;
                    // Only these characters would break the line-by-line, semicolon-split reading
                    // on import, so only such values take the byte form.
                    if (val.IndexOfAny(new char[] { DilimitChampChar, DelimitTextChar, '\n' }) >= 0)
                    {
                        byte[] bt;
                        bt = Encoding.Default.GetBytes(val);
                        bt.ToString();
                        string listeOctets = "TAB:";
                        foreach (byte b in bt)
                            listeOctets += b + "||";
                        result.Append(listeOctets);
                    }
                    else
                    {
                        // on remplace les retours à la ligne par des \n
                        result.Append(val.Replace("\r", "").Replace("\n", "\\n"));
                    }
                }
                else if (o is byte[])
                {
                    // les octets sont écrits comme les textes spéciaux, en liste d'octets
                    string listeOctets = "TAB:";
                    foreach (byte b in (byte[])o)
                        listeOctets += b + "||";
                    result.Append(listeOctets);
                }
                else
                {
                    // Numbers, dates and booleans use ToString under the worker thread's culture;
                    // FromFileAscii parses them with Convert on the same thread, so both sides use
                    // the same format. A DBNull value gives an empty field.
                    result.Append(o.ToString());
                }
            }

            return result.ToString();
        } // Fin ToStringCSV()     



        /// <summary>
        /// Transfer tous les elements d'une table SqlServer se trouvant dans un fichier csv en entré
        /// Le TableName du fichier csv doit être le même que dans SqlServer
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private int FromFileAscii(string filename, ref string table, out ArrayList erreurs)
        {
            // Loads one CSV into the SQL Server table named on its first line and returns the rows
            // added to the DataSet, or 0 on a structural error or a failed Update. The resolved
            // table name goes back through table, and per-line problems go into erreurs without
            // stopping the load.
            erreurs = new ArrayList();
            int nb = 0;
            int nlFichier = 0;

            SqlDataReader reader = null;
            StreamReader text = null;

            try
            {
                text = new StreamReader(filename, Encoding.Default);

                // L'entête obligatoire se trouve à la première ligne et ne contient que le nom de la table
                string str = text.ReadLine();
                if (str == null)
                {
                    erreurs.Add(resources.GetString("string15") + table + resources.GetString("string16"));
                    return 0;
                }
                // Trailing separators are tolerated on the name line; the name must also be a key
                // in nbLignesTables or the lookup throws and the method returns 0.
                table = str.TrimEnd(DilimitChampChar);
                maximum = nbLignesTables[table];
                nlFichier++;

                str = text.ReadLine();
                if (str == null)
                {
                    erreurs.Add(resources.GetString("string15") + table + resources.GetString("string17"));
                    return 0;
                }
                nlFichier++;
                // La deuxième ligne contient les noms des colonnes
                string[] columns = str.Split(DilimitChampChar);

                // Empties the target table first, so rows already created by the schema script or
                // an earlier pass are not duplicated.
                SqlCommand delete = new SqlCommand("DELETE FROM [" + EscapeSqlName(table) + "]", connSqlServer);
                reader = delete.ExecuteReader(); // Utilisé afin de ne pas récupérer d'exeption (NullReferenceException)
                reader.Close();

                string sqlselect = "";
                if ((SqlBadgeSpe != "") && (table == "Badge"))
                {
                    sqlselect = SqlBadgeSpe;
                }
                else
                {
                    sqlselect = FindSelect(table);
                }

                // The same column list used for the Access export is run against SQL Server, so
                // every listed column must exist in both databases.
                SqlDataAdapter sqladapt = new SqlDataAdapter(sqlselect, connSqlServer);
                DataSet ds = new DataSet();
                // FillSchema retourne une table avec les colonnes et les contraintes
                DataTable[] tableds = sqladapt.FillSchema(ds, SchemaType.Source, table);
                if (tableds.Length != 1)
                {
                    erreurs.Add(resources.GetString("string15") + table + resources.GetString("string18"));
                    return 0;
                }
                // The builder attaches itself to the adapter and supplies the INSERT commands that
                // Update uses; it needs the single-table SELECT and the key information loaded
                // above.
                new SqlCommandBuilder(sqladapt);

                // First Badge pass only: the fixed Badge query lists 51 columns. If the Access
                // Badge table has more, the missing columns are added to SQL Server, SqlBadgeSpe
                // is built and the flag set, and no rows are loaded; ImportExport exports and
                // loads Badge again afterwards.
                if ((table == "Badge") && (SqlBadgeSpe == ""))
                {
                    // Il faut verifier si le nombre de colonne est supérieur à 52, sinon rajouter les colonnes se trouvant dans le fichier csv

                    // Va chercher le schéma de la table Badge dans la base Access
                    OleDbDataAdapter AcsAdapter = new OleDbDataAdapter("SELECT * FROM Badge", connAccess);
                    DataSet AcsDs = new DataSet();
                    DataTable[] acsTableds = AcsAdapter.FillSchema(AcsDs, SchemaType.Source, "Badge");
                    if (acsTableds.Length != 1)
                    {
                        erreurs.Add(resources.GetString("string19"));
                        return 0;
                    }

                    // Example: an Access Badge table with 53 columns, two of them outside the
                    // fixed list, gets those two added as nvarchar(255) columns, and the second
                    // pass selects all 53.
                    if (acsTableds[0].Columns.Count > 51)
                    {
                        AddColumnInSqlServer(columns, acsTableds);
                        bColonneSpe = true;
                        if (text != null)
                            text.Close();
                        if (reader != null)
                            reader.Close();

                        return 0;
                    }
                }

                // Récupération du type des colonnes de la table
                Type[] types = new Type[columns.Length];
                // Types are matched by exact column name; a header name missing from the SQL
                // Server table gets a null type, and every data line touching it then fails into
                // the per-line catch.
                for (int i = 0; i < columns.Length; i++)
                {
                    types[i] = GetTypeByColumName(columns[i], tableds[0]);
                }

                while ((str = text.ReadLine()) != null)
                {
                    nlFichier++;
                    try
                    {
                        string[] objects = str.Split(DilimitChampChar);
                        // A line whose field count differs from the header is reported and
                        // skipped. Since strings with separators are in byte form, only malformed
                        // lines split differently.
                        if (objects.Length != columns.Length)
                        {
                            erreurs.Add(resources.GetString("string15") + table + resources.GetString("string26"));
                            continue;
                        }
                        DataRow rowtoadd = ds.Tables[0].NewRow();
                        for (int i = 0; i < columns.Length; i++)
                        {
                            if (types[i] == Type.GetType("System.String"))
                            {
                                if (objects[i].StartsWith("TAB:"))
                                {
                                    // Decoding example: "TAB:97||59||98||" becomes "97|59|98|",
                                    // splits into four parts with an empty last one, so Length - 1
                                    // gives three bytes and the value "a;b".
                                    string liste = objects[i].Replace("TAB:", "");
                                    liste = liste.Replace("||", "|");
                                    string[] valeurs = liste.Split('|');
                                    byte[] bt;
                                    bt = new byte[valeurs.Length - 1];

                                    try
                                    {
                                        for (int j = 0; j < valeurs.Length - 1; j++)
                                        {
                                            bt[j] = Convert.ToByte(valeurs[j]);
                                        }
                                        rowtoadd[columns[i]] = Encoding.Default.GetString(bt);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A bad byte list is logged and the column is left at its
                                        // new-row default; the row is still added.
                                        lock (messages) messages.Add(ex.ToString());
                                    }
                                }
                                else
                                {
                                    // non traité
                                    rowtoadd[columns[i]] = objects[i];
                                }
                            }


                            else if (objects[i].Length == 0)
                            {
                                // For an empty field this test is true for every type except
                                // DateTime, so numbers and booleans get 0 and only DateTime
                                // columns get DBNull.
                                if ((types[i] != Type.GetType("System.DateTime")) || (types[i] == Type.GetType("System.Boolean")))
                                {
                                    rowtoadd[columns[i]] = 0;
                                }
                                else
                                    rowtoadd[columns[i]] = System.DBNull.Value;
                            }
                            else
                            {
                                if (types[i] == Type.GetType("System.Int32"))
                                {
                                    rowtoadd[columns[i]] = Convert.ToInt32(objects[i]);
                                }
                                else if (types[i] == Type.GetType("System.Int64"))
                                {
                                    rowtoadd[columns[i]] = Convert.ToInt64(objects[i]);
                                }
                                else if (types[i] == Type.GetType("System.Int16"))
                                {
                                    rowtoadd[columns[i]] = Convert.ToInt16(objects[i]);
                                }
                                else if (types[i] == Type.GetType("System.Double"))
                                {
                                    rowtoadd[columns[i]] = Convert.ToDouble(objects[i]);
                                }
                                else if (types[i] == Type.GetType("System.Boolean"))
                                {
                                    rowtoadd[columns[i]] = Convert.ToBoolean(objects[i]);
                                }
                                else if (types[i] == Type.GetType("System.DateTime"))
                                {
                                    rowtoadd[columns[i]] = Convert.ToDateTime(objects[i]);
                                }
                                else
                                {
                                    // A type with no parse branch, such as decimal or byte, is
                                    // reported but the row is still added with that column at its
                                    // new-row default.
                                    erreurs.Add(resources.GetString("string15") + table + resources.GetString("string30") + types[i].ToString());
                                }
                            }
                        }
                        messageInfo = resources.GetString("string27") + table + resources.GetString("string28");
                        ds.Tables[0].Rows.Add(rowtoadd);
                        nb ++;

                        // Read by the timer to move the progress bar.
                        progressionImportExport = nb; 

                    }
                    catch (Exception ex)
                    {
                        erreurs.Add(resources.GetString("string15") + table + " " + nlFichier + ": " + ex.Message);
                    }
                }
                // All rows go to SQL Server in one Update call. An exception there falls to the
                // outer catch, so the method reports 0 even if some rows were already inserted.
                sqladapt.Update(ds.Tables[0]);
            }
            catch (Exception ex)
            {
                erreurs.Add(ex.Message);
                return 0;
            }

            finally
            {
                // Fermeture dans tous les cas
                if (text != null)
                    text.Close();
                if (reader != null)
                    reader.Close();
            }
            return nb;
        } // Fin FromFileAscii()

        /// <summary>
        /// Retourne le type d'une cellule d'une table
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        private Type GetTypeByColumName(string columnName, DataTable table)
        {
            // Exact, case-sensitive comparison; returns null when the column is absent.
            foreach (DataColumn column in table.Columns)
            {
                if (column.ColumnName == columnName)
                {
                    return column.DataType;
                }
            }
            return null;
        } // Fin GetTypeByColumName()

        /// <summary>
        /// retourne le select pour une table donnée
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private string FindSelect(string tableName)
        {
            // Holds the fixed column list for every table that is migrated. A table not listed
            // here returns null, so ToFileAscii writes an empty file and the table stays empty
            // unless AjouterTableTypeEvènements copies it. The same query is run against SQL
            // Server on import, so each list must match both schemas.
            string sqlselect = null;

            switch (tableName)
            {
                case "Activité":
                    sqlselect = "SELECT [Activité],[ClefObjet],[Libellé],[Plan],[X],[Y],[TypeActivité],[Etat] " +
                    "FROM [Activité]";
                    break;
                case "AutoCommande":
                    sqlselect = "SELECT [CompteurAuto],[typeCommande],[IndexAuto],[Centrale],[Etat],[NumAuto],[Commande] " +
                        "FROM [AutoCommande]";
                    break;
                case "Automatisme":
                    sqlselect = "SELECT [Automatisme],[Centrale],[IndexCentrale],[Libellé],[Evt1],[Ressource1],[Evt2],[Ressource2],[Opération],[CodeAction],[RessourceAction] "
                        + ",[TempoAction],[Chaine] ,[ChaineAction],[Société],[Affiche],[ChaineAction2],[DésactiveAuto],[ChaineCAction2],[Ressource3],[Ressource4],[Evt3],[Evt4],[EtatAuto] " +
                        "FROM [Automatisme]";
                    break;
                case "AutomatismeOnLine":
                    sqlselect = "SELECT [AutomatismeOnLine],[Libellé],[ChaineCondition],[ChaineAction],[Execution],[Société],[Affiche],[ChaineActionContraire],[ConsigneAction],[ConsigneCAction] " +
                        "FROM [AutomatismeOnLine]";
                    break;
                // The 51 columns listed here are the baseline that FromFileAscii compares with the
                // Access Badge column count, and AddColumnInSqlServer repeats the same list.
                case "Badge":
                    sqlselect = "SELECT [Série],[IndexSérie],[TypeSérie],[Badge],[Statut],[Groupe],[PlageAccès],[DébutHValidité],[DébutValidité],[FinHValidité] "
                        + ",[FinValidité],[StatutAPB],[ActivationAlarme],[Nom],[Prénom],[Supprimé],[Code],[Société],[DernierLecteur],[PassagesRestant],[Empreinte1] ,[Empreinte2] "
                        + ",[DoigtEmpreinte1],[DoigtEmpreinte2],[NuméroSérie],[Attribué],[Encodé],[EmpreinteAlarme],[Adresse],[CodeEmpreinte] ,[AdresseEmp1],[AdresseEmp2],[RazApb] "
                        + ",[BadgeRazApb],[DateDernierPassage],[NonAffiche],[codeSeul],[EmpreinteC1P2FX],[ModifBadge],[Accompagnateur],[PlageHoraireCarteC1P2FX],[IndicePerte],[NuméroSérieBadgeFX] "
                        + ",[DateCréeation],[DateModification],[NomAcrée],[NomAModifier],[CompteurPassage],[ActiveAffichage],[ImmatBadge],[IndexBadgeBio]"
                        + "FROM [Badge]";
                    break;
                case "BadgeCentrale":
                    sqlselect = "SELECT [Compteur],[Badge],[Centrale],[Empreinte],[CodeOriginal],[NouveauCode],[IndexEmpreinte] " +
                        "FROM [BadgeCentrale]";
                    break;
                case "BadgeLecteur":
                    sqlselect = "SELECT [Badge],[Lecteur],[PlageHoraire] " +
                        "FROM [BadgeLecteur]";
                    break;
                case "Caméra":
                    sqlselect = "SELECT [Caméra],[Libellé],[URL],[Société] " +
                        "FROM [Caméra]";
                    break;
                case "CameraDM":
                    sqlselect = "SELECT [CameraDM],[Lecteur],[Numéro],[DVIP],[Libellé],[Société],[TypeMicros] " +
                        "FROM [CameraDM]";
                    break;
                case "CarteEntrées":
                    sqlselect = "SELECT [CarteEntrées],[Libellé],[Adresse],[Centrale],[E1],[E2],[E3],[E4],[E5],[E6],[E7],[E8],[E9],[E10],[Société],[FichierFlash],[ratio] " +
                        "FROM [CarteEntrées]";
                    break;
                case "CarteIO":
                    sqlselect = "SELECT [CarteIO],[Libellé],[Mode],[Centrale],[Adresse],[Lecteur],[R1],[R2],[R3],[R4],[R5],[R6],[R7],[R8],[R9],[R10],[Société],[FichierFlash],[ratio] " +
                        "FROM [CarteIO]";
                    break;
                case "Centrale":
                    sqlselect = "SELECT [Centrale],[Libellé],[Réseau],[Adresse],[TypeCentrale],[Version],[NuméroSérie],[APB],[ATB],[TypeLecteur],[ProchainEvt] "
                        + ",[ImageActuelle],[Modif],[MotPasse],[EffractionBoitier],[TestAlimentation],[NombreBit],[IndexBitDebutCodeSite],[IndexBitFinCodeSite] "
                        + ",[IndexBitDebutNumeroBadge],[IndexBitFinNumeroBadge],[Parite],[IndexBitParite1],[IndexBitParite2],[PrefixeAuto],[IndexDebutCodeDistributeur] "
                        + ",[IndexFinCodeDistributeur],[IndexBitDébutParité1],[IndexBitFinParité1],[IndexBitDébutParité2],[IndexBitFinParité2],[FichierFlash] "
                        + ",[ModeGestionMémoire],[EstUnLecteur],[DélaiMessageClignotant],[NombreMessageClignotant],[VitesseMessageDefilant],[ImageSPI],[ModifSPI] "
                        + ",[RazApb],[DélaiTransit],[PlageFonctionnementSas],[TempoSas],[ModeHeureEteHiver],[NumLecteur1],[NumLecteur2],[TypeRacoord] "
                        + ",[prochainEvtJB],[CompteurCommande],[IndexBitDebutBitSpeciaux],[IndexBitFinBitSpeciaux],[TypeBitSpeciaux],[NuméroSérieBioFX] "
                        + ",[NiveauAlerte],[CompteurEmpreinte],[TempoSECUR],[TempoSENS],[AdresseLecteur],[MessageLecteur],[AncienNbEvtCent],[AncienNbEvtCJB] "
                        + ",[EtatCentrale],[activeConnexion],[TempoSENS2],[NbreEnrolement],[AdresseImmat],[AdresseInterface],[EstUnLecteurNPP],[NumLecteur3] "
                        + ",[NumLecteur4],[DureValidationBadge],[ratio],[TESTCartes],[AttendImage],[DemandeCréationImage],[CapacitéMémoireDépassée] "
                        + ",[DemandeUpgrade],[TypeProgrammation],[StatutProgrammation],[RessourceC4PlusFx],[SortiesCollecteur],[CodeRefus],[BuzzerBioVein] " +
                        "FROM [Centrale]";
                    break;
                case "CentraleBadge":
                    sqlselect = "SELECT [Centrale],[Badge],[Slot1],[Slot2] " +
                        "FROM [CentraleBadge]";
                    break;
                case "CentraleCodeSite":
                    sqlselect = "SELECT [Centrale],[CodeSite] " +
                        "FROM [CentraleCodeSite]";
                    break;
                case "ChampRequete":
                    sqlselect = "SELECT [Requete],[Champ],[Affiché],[Filtre] " +
                        "FROM [ChampRequete]";
                    break;
                case "CommandeActivité":
                    sqlselect = "SELECT [Activité],[Commande],[Libellé],[Image],[Message] " +
                        "FROM [CommandeActivité]";
                    break;
                case "CommandeCentrale":
                    sqlselect = "SELECT [IndexCommande],[typeCommande],[Badge],[NombreBadge],[IndexBadge],[Centrale],[Commande] " +
                        "FROM [CommandeCentrale]";
                    break;
                case "CommandeCom":
                    sqlselect = "SELECT [CompteurCom],[CodeOp],[Centrale],[Commande] " +
                        "FROM [CommandeCom]";
                    break;
                case "Compteur":
                    sqlselect = "SELECT [Compteur],[Libellé],[Centrale],[Valeurs],[Position],[Société],[Modifier] " +
                        "FROM [Compteur]";
                    break;
                case "CompteurGlobal":
                    sqlselect = "SELECT [CompteurGlobal],[Libellé],[Valeur],[Société] " +
                        "FROM [CompteurGlobal]";
                    break;
                case "ConfigurationXML":
                    sqlselect = " SELECT [ConfigurationXML],[TraiterXML],[fréquence],[dossierXML],[controleDate],[controleCRC],[noeudPrincipal],[CodeBadge] " +
                        " ,[dateDébutValidité],[dateFinValidité],[nom],[Prénom],[groupe],[action],[valeurChampModification],[valeurChampAjout] ,[valeurChampSuppression],[valeurChampValidation],[écraserBadgesExistants],[insérerChampsInfos]" +
                        " FROM [ConfigurationXML]";
                    break;
                case "Consigne":
                    sqlselect = "SELECT [Consigne],[Libellé],[Société],[Texte] " +
                        "FROM [Consigne]";
                    break;
                case "ConversionEvt":
                    sqlselect = "SELECT [C4Plus],[C4PlusEX],[C1P2FX] " +
                        "FROM [ConversionEvt]";
                    break;
                case "Creneau":
                    sqlselect = "SELECT [Creneau],[Plage],[Lecteur],[Lundi],[Mardi],[Mercredi],[Jeudi],[Vendredi],[Samedi],[Dimanche],[Feriés],[Libellé],[Type],[CreneauPère] " +
                        "FROM [Creneau]";
                    break;
                case "DelaiTransit":
                    sqlselect = "SELECT [Lecteur1],[Lecteur2],[Delai] " +
                        "FROM [DelaiTransit]";
                    break;
                case "Droit":
                    sqlselect = "SELECT [Droit],[Libellé] " +
                        "FROM [Droit]";
                    break;
                case "DroitProfil":
                    sqlselect = "SELECT [Droit],[Profil] " +
                        "FROM [DroitProfil]";
                    break;
                case "EltEmail":
                    sqlselect = "SELECT [Email],[Type],[Ressource],[Argument] " +
                        "FROM [EltEmail]";
                    break;
                case "EltExport":
                    sqlselect = "SELECT [Export],[Type],[Ressource],[Argument] " +
                        "FROM [EltExport]";
                    break;
                case "Email":
                    sqlselect = "SELECT [Email],[Adresse],[Objet],[Libellé],[Texte],[FichierJoint],[Société] " +
                        "FROM [Email]";
                    break;
                case "EmpreintesBadges":
                    sqlselect = "SELECT [Empreintes],[IndexEmpriente],[Centrale],[Badge] " +
                        "FROM [EmpreintesBadges]";
                    break;
                case "EmpreintesCentrale":
                    sqlselect = "SELECT [IndexEmpreinte],[Centrale],[Slot1],[Slot2],[IndxBadge],[EmpreinteC1P2FX],[EmpreinteC1P2FX2] " +
                        "FROM [EmpreintesCentrale]";
                    break;
                case "EmpreintesSuppression":
                    sqlselect = "SELECT [NuméroEmpreinte],[Slot],[Centrale] " +
                        "FROM [EmpreintesSuppression]";
                    break;
                case "Enregistreur":
                    sqlselect = "SELECT [Enregistreur],[Libellé],[Adresse],[Utilisateur],[MotPasse],[NombreCamera],[DVIP],[TypeMicros] " +
                        "FROM [Enregistreur]";
                    break;
                case "EtatActivité":
                    sqlselect = "SELECT [Activité],[Etat],[Libellé],[Image],[Message],[Clignotant],[Consigne],[Couleur] " +
                        "FROM [EtatActivité]";
                    break;
                case "Evènement":
                    sqlselect = "SELECT [Compteur],[DateEvt],[Badge],[Centrale],[Lecteur],[TypeEvènement],[Acquitté],[Heure],[PorteurNom],[PorteurPrenom],[ProfilBadge],[TypeTechnique] " +
                        "FROM [Evènement]";
                    break;
                case "Export":
                    sqlselect = "SELECT [Export],[Adresse],[typeFichier],[Libellé],[Société] " +
                        "FROM [Export]";
                    break;
                case "Férié":
                    sqlselect = "SELECT [Date],[Renouvelable],[Au] " +
                        "FROM [Férié]";
                    break;
                case "Groupe":
                    sqlselect = "SELECT [Groupe],[Libellé],[Interdit],[Société],[RazApb],[Interdittrasite],[Maximum],[Compteur],[MaxCompteur] " +
                        "FROM [Groupe]";
                    break;
                case "GroupeCarteIO":
                    sqlselect = "SELECT [Groupe],[CarteIO],[Lecteur],[CodeSortie],[Tempo],[PoolSorties] " +
                        "FROM [GroupeCarteIO]";
                    break;
                case "GroupePlage":
                    sqlselect = "SELECT [Groupe],[Creneau],[Lecteur] " +
                        "FROM [GroupePlage]";
                    break;
                case "GroupePlageLecteur":
                    sqlselect = "SELECT [Lecteur],[Groupe],[PlageHoraire] " +
                        "FROM [GroupePlageLecteur]";
                    break;
                case "Journal":
                    sqlselect = "SELECT [Compteur],[DateOpé],[Utilisateur],[Action] " +
                        "FROM [Journal]";
                    break;
                case "JournalDBord":
                    sqlselect = "SELECT [CompteurJB],[DateEvtJB],[NuméroEvènement],[Centrale],[TypeEvènement],[Badge],[Lecteur] " +
                        "FROM [JournalDBord]";
                    break;
                case "JoursSpéciaux":
                    sqlselect = "SELECT [ListeJoursSpéciaux],[Date],[Au],[Renouvelable] " +
                        "FROM [JoursSpéciaux]";
                    break;
                case "Lecteur":
                    sqlselect = "SELECT [Lecteur],[Centrale],[Position],[Libellé],[ModeAPB],[PlageAccèsLibre] "
                        + ",[PlageCode],[RessCG],[TempoCG],[RessBP],[RessCP] "
                        + ",[TempoCP],[RessDV],[RessVP],[RessPB],[TempoPB],[RessAA],[TempoAA],[Télécommande],[TempoCarteIO],[EstUnClavier],[RessourceDigicode] "
                        + ",[AutoriserBadgeSansCode],[AutoriseComptage],[ReagitPassage],[Société],[ExigeEmpreinte],[PlageEmpreinte],[AutoriseSansEmpreinte] "
                        + ",[ControleCG],[DélaiSaisie],[DélaiBlocage],[NombreEssais],[Code],[VolumeBuzzer],[Eclairage],[EffractionLecteur],[DélaiSaisieTouche] "
                        + ",[TestGroupe],[EntryProx],[PlageClavierIntegrer],[TestPlage],[PlageCode2],[NuméroSérieBioFX] "
                        + ",[FichierFlash],[CodeSérie] ,[TempoSENS],[TempoSECUR],[PlageAccompagnateur],[TempoAccompagnateur],[CodeCommun],[EmprientSeule] "
                        + ",[TempoSENS2],[NbreEnrolement] "
                        + ",[ExigeRaccordement],[EstUnLecteurNPP],[DelaiCodeNPP],[ValidationBadge],[ModeTesteCycleAPB],[StatutProgrammation],[ratio],[SortiesCollecteur],[CodeRefus],[BuzzerBioVein] " +
                        "FROM [Lecteur]";
                    break;
                case "LecteurGroupe":
                    sqlselect = "SELECT [Lecteur],[Groupe] " +
                        "FROM [LecteurGroupe]";
                    break;
                case "ListeAffichable":
                    sqlselect = "SELECT [Liste],[Libellé],[Docking],[Affiche],[Société]" +
                        "FROM [ListeAffichable]";
                    break;
                case "ListeJoursSpéciaux":
                    sqlselect = "SELECT [ListeJoursSpéciaux],[Libellé],[Priorité],[Société] " +
                        "FROM [ListeJoursSpéciaux]";
                    break;
                case "ListeJoursSpéciauxCreneau":
                    sqlselect = "SELECT [ListeJoursSpéciaux],[Creneau],[Jour] " +
                        "FROM [ListeJoursSpéciauxCreneau]";
                    break;
                case "ListeJoursSpéciauxPlageAutom":
                    sqlselect = "SELECT [ListeJoursSpéciaux],[PlageAutom],[Jour] " +
                        "FROM [ListeJoursSpéciauxPlageAutom]";
                    break;
                case "ListeType":
                    sqlselect = "SELECT [Liste],[TypeEvènement],[Lecteurs],[Centrales],[Badges],[Groupes],[Message],[Couleur],[Libellé],[Zones]" +
                        "FROM [ListeType]";
                    break;
                case "Message":
                    sqlselect = "SELECT [Message],[Centrale],[Ligne1],[Ligne2],[Objet] " +
                        "FROM [Message]";
                    break;
                case "MessageC1P2FX":
                    sqlselect = "SELECT [Message],[Centrale],[Ligne1],[Ligne2],[Objet] " +
                        "FROM [MessageC1P2FX]";
                    break;
                case "Modèle":
                    sqlselect = "SELECT [Modèle],[Fichier],[Société] "
                        + ",[Libellé],[VersionModele],[EtatPaysage] " +
                        "FROM [Modèle]";
                    break;
                case "ModeleCarteAscenseur":
                    sqlselect = "SELECT [ModeleCarteAscenseur],[Libellé],[CarteIO],[CodeSortie],[Société],[Groupe],[Lecteur],[TempoCarte],[Centrale],[PoolSorties] " +
                        "FROM [ModeleCarteAscenseur]";
                    break;
                case "Paramètre":
                    sqlselect = "SELECT [Paramètre] "
                        + ",[Valeur],[ModeEnrole],[ModeLecteur] " +
                        "FROM [Paramètre]";
                    break;
                case "Plage":
                    sqlselect = "SELECT [Plage],[Libellé],[Type],[AssociationGroupe],[Société] " +
                        "FROM [Plage]";
                    break;
                case "PlageAutom":
                    sqlselect = "SELECT [PlageAutom],[Libellé],[Type],[Lundi],[Mardi],[Mercredi],[Jeudi],[Vendredi],[Samedi],[Dimanche],[Feriés],[Société] " +
                        "FROM [PlageAutom]";
                    break;
                case "PlageHoraire":
                    sqlselect = "SELECT [PlageHoraire],[Lundi],[Mardi],[Mercredi],[Jeudi],[Vendredi],[Samedi],[Dimanche],[Feriés],[Libellé],[Type],[Société] " +
                        "FROM [PlageHoraire]";
                    break;
                case "Plan":
                    sqlselect = "SELECT [Plan],[Libellé],[Image] " +
                        "FROM [Plan]";
                    break;
                case "PoolEntrées":
                    sqlselect = "SELECT [PoolEntrées],[Centrale],[Libellé],[Sorties] "
                        + ",[Active],[Société],[EtatEntrées],[Adresse],[ActiveInactive] " +
                        "FROM [PoolEntrées]";
                    break;
                case "PoolSorties":
                    sqlselect = "SELECT [PoolSorties],[Centrale],[Libellé],[Sorties],[Société],[Active],[Adresse],[Lecteur] " +
                        "FROM [PoolSorties]";
                    break;
                case "Poste":
                    sqlselect = "SELECT [Poste],[Libellé],[Attribué] " +
                        "FROM [Poste]";
                    break;
                case "Profil":
                    sqlselect = "SELECT [Profil],[Libellé],[Société] " +
                        "FROM [Profil]";
                    break;
                case "ProfilBadge":
                    sqlselect = "SELECT [ProfilBadge],[Badge],[Groupe],[Statut],[Plage],[IndexProfil],[Selecteur],[DateDébut],[DateFin],[Accompagnateur],[NiveauSecurite] "
                        + ",[PlageHoraires],[PlageLecteur],[NiveauSecuriteMin],[AccompagnateurProfil] " +
                        "FROM [ProfilBadge]";
                    break;
                case "ProfilBadgeLecteur":
                    sqlselect = "SELECT [ProfilBadge],[Lecteur],[PlageHoraire],[Badge],[IndexProfil] " +
                        "FROM [ProfilBadgeLecteur]";
                    break;
                case "ProfilLecteur":
                    sqlselect = "SELECT [ProfilLecteur],[Libellé],[Lecteur],[Position],[ModeAPB],[PlageAccesLibre],[TestNombrePassage],[CompteNombrePassage],[TestInterdictionGroupe] "
                        + " ,[TestPlageBadge],[TestAPB],[GestionAccompagnateur],[TestValiditéGroupe],[TestBadgeAlarme],[AutoriseBadgeSansCode],[TestDelaiTransit] "
                        + ",[TestStockPlaque],[TestDateValidite] " +
                        "FROM [ProfilLecteur]";
                    break;
                case "Requete":
                    sqlselect = "SELECT [Requete],[Libellé],[Société] " +
                        "FROM [Requete]";
                    break;
                case "Réseau":
                    sqlselect = "SELECT [Réseau],[Libellé],[Type],[Argument],[Poste],[Période],[DateConnexion],[DemandeConnexion],[StatutModem],[DroitCollecteDistante],[EtatDG],[ParamsModem] " +
                        "FROM [Réseau]";
                    break;
                case "Société":
                    sqlselect = "SELECT [NumSociété],[Libellé],[Société] " +
                        "FROM [Société]";
                    break;
                case "tabVersion":
                    sqlselect = "SELECT [tabVersion],[VersionActuel],[Versiontelecharge] " +
                        "FROM [tabVersion]";
                    break;
                case "TypeEvènement":
                    sqlselect = "SELECT [TypeEvènement],[Libellé],[Listage],[Couleur],[Message],[Supervision],[Acquittement],[Conservation],[Consigne],[InfoBulle] " +
                        "FROM [TypeEvènement]";
                    break;
                case "TypeEvènementA0A":
                    sqlselect = "SELECT [TypeEvènement],[Libellé],[Listage],[Couleur],[Message],[Supervision],[Acquittement],[Conservation],[Consigne],[InfoBulle] " +
                        "FROM [TypeEvènementA0A]";
                    break;
                case "TypeEvènementC1P":
                    sqlselect = "SELECT [TypeEvènement],[Libellé],[Listage],[Couleur],[Message],[Supervision],[Acquittement],[Conservation],[Consigne],[InfoBulle] " +
                        "FROM [TypeEvènementC1P]";
                    break;
                case "TypeLecteurCentrale":
                    sqlselect = "SELECT [TypeLecteurCentrale],[TypeLecteur],[Position],[Centrale],[TypeCentrale],[Decimal],[NombreBit],[IndexBitDebutCodeSite] "
                        + ",[IndexBitFinCodeSite] ,[IndexBitDebutNumeroBadge],[IndexBitFinNumeroBadge],[Parite],[IndexBitParite1],[IndexBitParite2],[IndexDebutCodeDistributeur],[IndexFinCodeDistributeur] "
                        + ",[IndexBitDébutParité1],[IndexBitFinParité1],[IndexBitDébutParité2],[IndexBitFinParité2],[NumLecteur1],[NumLecteur2],[ModeInitLecteur1],[ModeInitLecteur2] "
                        + ",[IndexBitDebutBitSpeciaux],[IndexBitFinBitSpeciaux],[TypeBitSpeciaux],[NuméroSérieBioFX],[TempoSECUR],[TempoSENS],[AdresseLecteur],[MessageLecteur],[LecteurEnroleur] "
                        + ",[TempoSENS2],[NbreEnrolement],[AdresseImmat],[AdresseInterface],[NumLecteur3],[NumLecteur4],[DureValidationBadge],[SortiesCollecteur],[CodeRefus],[BuzzerBioVein] " +
                        "FROM [TypeLecteurCentrale]";
                    break;
                case "Utilisateur":
                    sqlselect = "SELECT [Utilisateur],[Nom],[Prénom],[MotPasse],[Profil],[Mémo],[Défaut],[Bouton1],[Bouton2],[Bouton3],[Fond],[Mode],[DoigtEmpreinte],[Empreinte] "
                        + ",[Protection] " +
                        "FROM [Utilisateur]";
                    break;
                case "Version":
                    sqlselect = "SELECT [Version] " +
                        "FROM [Version]";
                    break;
                case "Zone":
                    sqlselect = "SELECT [Zone],[Libellé],[Société],[Occupation]" +
                        "FROM [Zone]";
                    break;
                case "ZoneLecteur":
                    sqlselect = "SELECT [Zone],[Lecteur]" +
                        "FROM [ZoneLecteur]";
                    break;
            }
            return sqlselect;
        } // Fin FindSelect()

        /// <summary>
        /// Ajoute à la table Badge les champs absents du fichier csv.
        /// Ajoute ces champs à la requete SqlBadgeSpe.
        /// Le champ ajouté est de type nvarchar(255) NULL
        /// </summary>
        /// <param name="columnCSV">Nom des champs issu du fichier csv</param>
        /// <param name="tables">Schéma de la table Badge importée</param>
        private void AddColumnInSqlServer(string[] columnCSV, DataTable[] tables)
        {
            // Rebuilds the 51-column Badge list without the FROM clause so extra columns can be
            // appended before it is closed.
            SqlBadgeSpe = "SELECT [Série],[IndexSérie],[TypeSérie],[Badge],[Statut],[Groupe],[PlageAccès],[DébutHValidité],[DébutValidité],[FinHValidité] "
                        + ",[FinValidité],[StatutAPB],[ActivationAlarme],[Nom],[Prénom],[Supprimé],[Code],[Société],[DernierLecteur],[PassagesRestant],[Empreinte1] ,[Empreinte2] "
                        + ",[DoigtEmpreinte1],[DoigtEmpreinte2],[NuméroSérie],[Attribué],[Encodé],[EmpreinteAlarme],[Adresse],[CodeEmpreinte] ,[AdresseEmp1],[AdresseEmp2],[RazApb] "
                        + ",[BadgeRazApb],[DateDernierPassage],[NonAffiche],[codeSeul],[EmpreinteC1P2FX],[ModifBadge],[Accompagnateur],[PlageHoraireCarteC1P2FX],[IndicePerte],[NuméroSérieBadgeFX] "
                        + ",[DateCréeation],[DateModification],[NomAcrée],[NomAModifier],[CompteurPassage],[ActiveAffichage],[ImmatBadge],[IndexBadgeBio]";
            bool found = false;
            // For each Access Badge column, looks for the same name in the CSV header ignoring
            // case; a column not found is appended to the query and added to the SQL Server Badge
            // table as nvarchar(255) NULL.
            foreach (DataColumn column in tables[0].Columns)
            {
                string colName = column.ColumnName;
                foreach (string name in columnCSV)
                {
                    if (colName.ToUpper() == name.ToUpper())
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    try
                    {
                        // On rajoute les champs à la requete SqlBadgeSpe
                        SqlBadgeSpe = SqlBadgeSpe + " , [" + colName + "]";
                        // On crée le nouveau champ
                        string sqlText = " ALTER TABLE Badge ADD  [" + EscapeSqlName(colName) + "] [nvarchar](255) NULL ";
                        System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlText, connSqlServer);
                        command.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                }
                // Reset for the next Access column, so each one is searched independently.
                found = false;
            }
            SqlBadgeSpe += "FROM [Badge]";
        } // Fin AddColumnInSqlServer()

        /// <summary>
        /// Runs a script from the executable's folder in the migrated database: a USE is prefixed
        /// and every "GO" text removed, as in SqlCreateTables. Errors are logged and false
        /// returned; ImportExport ignores the result, so a failure does not stop the remaining
        /// steps.
        /// </summary>
        private bool SqlAddConstrainte(string filename)
        {
            try
            {
                string sqlText;
                string file = PathFile + filename;
                StreamReader f = new StreamReader(file, Encoding.UTF7);
                sqlText = "USE [" + EscapeSqlName(BddName) + "]";
                sqlText += f.ReadToEnd();
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlText.Replace("GO", ""), connSqlServer);
                command.ExecuteNonQuery();
                return true;
            }
            catch (FileNotFoundException)
            {
                lock (messages) messages.Add(resources.GetString("string11") + filename);
            }
            catch (Exception ex)
            {
                lock (messages) messages.Add(resources.GetString("string15") + " SqlAddConstrainte: " + ex.Message);
            }
            return false;
        } // Fin SqlAddConstrainte

        /// <summary>
        /// Création du fichier qui sera crypté et qui contiendra la chaine de connexion à la 
        /// nouvelle base de donnée.
        /// </summary>
        private void CreateFile()
        {
            // Writes "<BddName>.ini" in the Access file's folder containing strSqlServer followed
            // by "Initial catalog=<BddName>", with 5 added to every byte. Example: 'S' (83)
            // becomes 'X' (88); byte arithmetic wraps, so 253 becomes 2. Needs strSqlServer from
            // SqlServerConnexion.
            int length = BddName.Length + 4;
            string filename = PathAccess.Remove(PathAccess.Length - length, length) + BddName + ".ini";
            StreamWriter stream = new StreamWriter(filename, false, Encoding.Default);

            string str = strSqlServer + "Initial catalog=" + BddName;
            byte[] bt;
            bt = Encoding.Default.GetBytes(str);
            for (int i = 0; i < bt.Length; i++)
            {
                bt[i] += 5;
            }
            str = Encoding.Default.GetString(bt);
            stream.WriteLine(str);
            stream.Close();
        } // Fin CreateFile()

        /// <summary>
        /// Procedure permettant de supprimer tous les fichiers csv
        /// </summary>
        private void DeleteFileCsv()
        {
            // Removing name + 5 characters also drops the backslash: "C:\Data\Base.dbs" with
            // "Base" loses 9 characters and gives "C:\Data". Every file there ending in ".csv"
            // (case-sensitive) is deleted, whichever step wrote it.
            int length = BddName.Length + 5;
            string path = PathAccess.Remove(PathAccess.Length - length, length);
            string[] filename = Directory.GetFiles(path);
            foreach (string file in filename)
            {
                // On récupère uniquement les fichiers csv
                if (file.EndsWith(".csv"))
                {
                    File.Delete(file);
                }
            }
        } // Fin DeleteFileCsv()
        #endregion

        #region Event Handler
        /// <summary>
        /// Credential boxes are editable only for typed SQL Server authentication; leaving that
        /// mode clears and disables them.
        /// </summary>
        private void radioButtonSQLSERVER_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonSQLSERVER.Checked == true)
            {
                  textBoxName.Enabled = true;
                  textBoxMPD.Enabled = true;
            }
            else
            {
                textBoxMPD.Text = "";
                textBoxName.Text = "";
                textBoxName.Enabled = false;
                textBoxMPD.Enabled = false; 
            }

        } // Fin radioButtonSQLSERVER_CheckedChanged

        private void FormMain_Load(object sender, EventArgs e)
        {
            // Folder of the executable with its trailing backslash, for example "C:\App\" for
            // "C:\App\Tool.exe"; the schema and constraint scripts, the install dialog and the
            // help PDF are all looked up there.
            PathFile = Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf("\\") + 1);
            // Ends every running process with the given name when the form loads, before any
            // migration starts.
            for (int i = 0; i < Process.GetProcessesByName("SenatorFX").Length; i++)
            {
                Process.GetProcessesByName("SenatorFX")[i].Kill();
            }
        } // Fin FormMain_Load

        /// <summary>
        /// Starts the timer before the worker so progress and messages show at once. The server and
        /// credentials are copied from the controls here, and the UI culture is copied so the
        /// worker's resource strings use the same language.
        /// </summary>
        private void buttonMigration_Click(object sender, EventArgs e)
        {
            // Modification du pointeur de souris
            this.Cursor = Cursors.WaitCursor; 
            timerImportExport.Enabled = true;
            timerImportExport.Start(); 
            serverName = comboServeur.Text;
            userName = textBoxName.Text;
            password = textBoxMPD.Text;

            th = new Thread(new ThreadStart(ImportExport));
            th.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            th.Start();

        } // Fin buttonMigration_Click()

        /// <summary>
        /// Worker thread body. The order matters: checks, both connections, drop and create of the
        /// database, schema (which switches the connection), export of every table, import of every
        /// CSV, extra event tables, second Badge pass, constraints, then close, connection file and
        /// cleanup. On an early return or exception the thread simply ends without suspending, so
        /// the timer keeps the form open with the logged reason.
        /// </summary>
        private void ImportExport()
        {
            try
            {
                if (VerifData() == false)
                {
                    return;
                }
                if (SqlServerConnexion() == false)
                {
                    return;
                }
                if (AccessConnexion() == false)
                {
                    return;
                }
                SqlFindBdd(BddName);
                if (SqlCreateBdd(BddName) == false)
                {
                    return;
                }
                if (SqlCreateTables(BddName) == false)
                {
                    return;
                }
                lock (messages) messages.Add(resources.GetString("string3"));
                lock (messages) messages.Add("********************************************************************************");
                // Every Access table is dumped before any is loaded, so the Badge schema check in
                // FromFileAscii can still query the open Access connection.
                ListeTables = GetTables();
                foreach (string file in ListeTables)
                {
                    nbLignesTables[file] = ToFileAscii(file);
                }
                int length = BddName.Length + 5;
                string path = PathAccess.Remove(PathAccess.Length - length, length);
                string[] filename = Directory.GetFiles(path);
                // Loads every CSV in the Access file's folder in directory order; the table comes
                // from each file's first line, not from its file name.
                foreach (string file in filename)
                {
                    // On récupère uniquement les fichiers csv
                    if (file.EndsWith(".csv"))
                    {
                        string table = "";
                        ArrayList erreurs;
                        int nbLignes = FromFileAscii(file, ref table, out erreurs);
                        lock (messages) messages.Add(resources.GetString("string4") + table + " ( " + nbLignes + resources.GetString("string5") + " )");
                        foreach (string error in erreurs)
                        {
                            lock (messages) messages.Add(resources.GetString("string20") + table + " ( " + error + ")");
                        }
                        lock (messages) messages.Add("********************************************************************************");
                    }
                }
                // Modification pour ajouter les tables TypeEvènement à la base de donnée
                AjouterTableTypeEvènements();

                // Set during the first Badge load when extra columns were added. Badge is exported
                // again with the extended query and reloaded; the first-pass check is skipped
                // because SqlBadgeSpe is no longer empty.
                if (bColonneSpe == true)
                {
                    nbLignesTables["Badge"] = ToFileAscii("Badge");
                    string t = "";
                    ArrayList erreurs;

                    // The folder computed with the +5 length has no trailing backslash, hence the
                    // leading one in the file name.
                    int nbLignes = FromFileAscii(PathAccess.Remove(PathAccess.Length - length, length) + "\\Badge.csv", ref t, out erreurs);
                    lock (messages) messages.Add(resources.GetString("string21") + nbLignes + resources.GetString("string22"));
                    bColonneSpe = false;
                }
                lock (messages) messages.Add("********************************************************************************");
                lock (messages) messages.Add(resources.GetString("string23"));
                // Ajout de la constraintes
                SqlAddConstrainte("Constrainte.sql");
                // Fin
                CloseBdd();
                CreateFile();
                DeleteFileCsv();
                lock (messages) messages.Add(resources.GetString("string24"));
               // Suspending is the completion signal: the timer closes the form only when it sees
               // this state.
               th.Suspend(); 
            }
            catch (Exception ex)
            {
                lock (messages) messages.Add(ex.ToString());
            }
        } // Fin ImportExport

        /// <summary>
        /// Enumeration can block the UI for a while, so the wait cursor is shown around it.
        /// </summary>
        private void buttonActualiser_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            GetServer();
            this.Cursor = Cursors.Arrow;
        } // Fin buttonActualiser_Click

        private void installationDeSQLServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FormInstallSqlServer f = new FormInstallSqlServer(PathFile);
            f.ShowDialog();
        } // Fin installationDeSQLServerToolStripMenuItem_Click

        /// <summary>
        /// Fills the credential boxes for display in the fixed-login mode; SqlServerConnexion
        /// builds that mode's connection string from its own values, not from these boxes.
        /// </summary>
        private void radioButtonSenatorFx_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonSenatorFx.Checked == true)
            {
                textBoxName.Text = "sa";
                textBoxMPD.Text = "PASSWORD_PLACEHOLDER";
            }
            else
            {
                textBoxName.Text = "";
                textBoxMPD.Text = "";
            }
        } // Fin radioButtonSenatorFx_CheckedChanged

        /// <summary>
        /// Appends the trace box to TraceMigration.txt in the Access file's folder and tells the
        /// user whether it worked. The finally block always ends the process, including a worker
        /// that is still running. If the file was never opened, the Close error is ignored.
        /// </summary>
        private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            StreamWriter fichier = null;
            try
            {
                string filename;
                int length = BddName.Length + 4;
                filename = PathAccess.Remove(PathAccess.Length - length, length) + "TraceMigration.txt";
                // Ouverture du fichier en écriture (ajout)
                fichier = new StreamWriter(filename, true, Encoding.Default);
                foreach (string str in textBoxTrace.Lines)
                {
                    fichier.WriteLine(str);
                }
                System.Windows.Forms.MessageBox.Show(resources.GetString("string1"));
            }
            catch (Exception ex)
            {
                lock (messages) messages.Add(ex.ToString());
                System.Windows.Forms.MessageBox.Show(resources.GetString("string25"));
            }
            finally
            {
                try
                {
                    fichier.Close();
                }
                catch
                {
                }
                Process.GetCurrentProcess().Kill();
            }
        } // Fin FormMain_FormClosed

        /// <summary>
        /// Runs every 500 ms on the UI thread. Example: 150 of 600 rows gives 150 / 600 × 100 =
        /// 25%. When maximum is 0 the label is left alone; an out-of-range value such as a Value
        /// above Maximum or a maximum of -1 throws and is ignored by the empty catch.
        /// </summary>
        private void timerImportExport_Tick(object sender, EventArgs e)
        {
            // A chaque tic on modifie la barre de progression en fonction des données passées

            labelInfo.Visible = true;
            progressBarInfo.Visible = true;
            //Modification de la barre de progression
            try
            {
                if (maximum != 0)
                {
                    int percent = (int)(((float)progressionImportExport / (float)maximum) * 100);
                    labelInfo.Text = messageInfo + " " + percent + "%";
                }
                progressBarInfo.Maximum = maximum; 
                progressBarInfo.Value = progressionImportExport;


            }
            catch
            {
            }

            // on recupère le tableau des message et on le vide
            String[] messg;
            // The messages are copied and the list cleared under the same lock, so a message added
            // by the worker lands either in this batch or the next, never lost.
            lock (messages)
            {
                messg = new String[messages.ToArray().Length];
                Array.Copy(messages.ToArray(), messg, messages.ToArray().Length);
                messages.Clear();
            }
            if (messg.Length > 0)
            {
                // Mise à jour du textbox
                foreach (string str in messg)
                {
                    textBoxTrace.AppendText((DateTime.Now.ToString() + " : " + str + "\r\n"));
                }
            }

            // The worker suspends itself only after finishing every step; Close then triggers
            // FormClosed, which writes the trace and ends the process.
            if (th.ThreadState == System.Threading.ThreadState.Suspended)
            {
                timerImportExport.Enabled = false;
                this.Cursor = Cursors.Arrow;
                Close();
            }
        } // Fin timerImportExport_Tick


        /// <summary>
        /// Opens the help PDF from the executable's folder through the program associated with that
        /// file type.
        /// </summary>
        private void toolStripMenuItem1_Click(object sender, EventArgs e)
        {
            string notedappli = PathFile + "Note d'application MigrationToSQLServerx.pdf";
            ProcessStartInfo p = new ProcessStartInfo(notedappli, "");
            Process.Start(p);
        }

        /// <summary>
        /// Migration can start only when a server name is present, typed or selected.
        /// </summary>
        private void comboServeur_TextChanged(object sender, EventArgs e)
        {
            if (comboServeur.Text == "")
            {
                buttonMigration.Enabled = false; 
            }
            else
            {
                buttonMigration.Enabled = true; 
            }
        }

        private void comboServeur_SelectedIndexChanged(object sender, EventArgs e)
        {
           // Tracks list selections; buttonMigration_Click reads comboServeur.Text again, so a
           // typed name is used too.
           serverName = comboServeur.Text; 
        }
        #endregion

        /// <summary>
        /// Copies Access tables whose names start with "TypeEvènement", except the three that
        /// FindSelect covers. The others get no SELECT there, so the CSV pass left them empty; here
        /// each is created in SQL Server with the fixed column layout and filled row by row.
        /// Example: with "TypeEvènement" and "TypeEvènementX" only the second is copied.
        /// </summary>
        private void AjouterTableTypeEvènements()
        {
            //Ajouté cette méthode pour importé les tables restantes pas exportées dans Senator9000fx
            
            string[] listable = GetTables();
            string sqlText = "";

            for(int i = 0 ; i < listable.Length ; i++)
            {
                // Exact name comparisons exclude the three tables already migrated through the CSV
                // pass.
                if(listable[i].StartsWith("TypeEvènement") && listable[i].CompareTo("TypeEvènement") != 0
                    && listable[i].CompareTo("TypeEvènementA0A") != 0 
                    && listable[i].CompareTo("TypeEvènementC1P") != 0)
                {
                    try
                    {
                        // Création de la table d'abord
                        sqlText = "CREATE TABLE [dbo].[" + EscapeSqlName(listable[i]) + "]([TypeEvènement] [int] NOT NULL DEFAULT ((0)),[Libellé] [nvarchar](50) NULL,[Listage] [bit] NOT NULL DEFAULT ((0)),[Couleur] [int] NULL DEFAULT ((0)),[Message] [nvarchar](255) NULL,[Supervision] [bit] NOT NULL DEFAULT ((0)),[Acquittement] [bit] NOT NULL DEFAULT ((0)),[Conservation] [int] NOT NULL DEFAULT ((0)),[Consigne] [nvarchar](255) NULL,[InfoBulle] [bit] NOT NULL DEFAULT ((0)),CONSTRAINT [aaaaa" + EscapeSqlName(listable[i]) + "_PK] PRIMARY KEY NONCLUSTERED ([TypeEvènement] ASC)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY]";
                        System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sqlText, connSqlServer);
                        command.ExecuteNonQuery();

                        lock (messages) messages.Add("La table : " + listable[i] + " a été ajouté.");

                        // Ajoute ensuite les lignes
                        sqlText = "SELECT * FROM [" + listable[i] + "]";
                        OleDbCommand selectslt = new OleDbCommand(sqlText, connAccess);
                        // Reads all columns from Access; the INSERT below takes the ten it needs
                        // by name.
                        OleDbDataReader reader = selectslt.ExecuteReader();


                        while (reader.Read())
                        {
                            try
                            {
                                // Création de la requête permettant d'ajouter les elements suivant le type
                                sqlText = "INSERT INTO [" + EscapeSqlName(listable[i]) + "]([TypeEvènement], [Libellé], [Listage], [Couleur], [Message], [Supervision], [Acquittement], [Conservation], [Consigne], [InfoBulle]) VALUES (@TypeEvènement, @Libellé, @Listage, @Couleur, @Message, @Supervision, @Acquittement, @Conservation, @Consigne, @InfoBulle)";

                                // Each row is inserted on its own; a failing row, such as a
                                // duplicate primary key or a DBNull in a field cast to int or
                                // bool, is logged and the loop goes on.
                                SqlCommand sqlcommandsqlsvr = new SqlCommand(sqlText, connSqlServer);
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("TypeEvènement", (int)reader["TypeEvènement"]));
                                // ToString turns a DBNull into an empty string, so empty text
                                // columns arrive as "" rather than NULL.
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("Libellé", reader["Libellé"].ToString()));
                                // Access booleans are sent as 1 or 0 for the bit columns.
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("Listage", ((bool)reader["Listage"]) ? 1 : 0));
                                // Passed as the raw value, so a DBNull becomes SQL NULL, which the
                                // column allows.
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("Couleur", reader["Couleur"]));
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("Message", reader["Message"].ToString()));
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("Supervision", ((bool)reader["Supervision"]) ? 1 : 0));
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("Acquittement", ((bool)reader["Acquittement"]) ? 1 : 0));
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("Conservation", (int)reader["Conservation"]));
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("Consigne", reader["Consigne"].ToString()));
                                sqlcommandsqlsvr.Parameters.Add(new SqlParameter("InfoBulle", ((bool)reader["InfoBulle"]) ? 1 : 0));
                                sqlcommandsqlsvr.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                lock (messages) messages.Add(e.Message);
                            }
                        }
                        reader.Close(); // Fermeture du lecteur.
                    }
                    catch (Exception e)
                    {
                        lock (messages) messages.Add(e.Message); 
                    }
                }
            }            
        }
    }
} // Fin FormImportExport
