/*
 * Looks for a SQL Server installer in a given folder and offers to start it. The constructor
 * searches once, keeps the first match in fichierInstallation and shows it in labelInfo, or
 * disables Installer when nothing is found. The Installer button then starts that file as a
 * separate process and closes the form, while Fermer only cancels.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace FormImportExport
{
    /// <summary>
    /// Lance le programme d'installation de SQL Server livré dans le dossier du programme
    /// </summary>
    public class FormInstallSqlServer : System.Windows.Forms.Form
    {
        // Programmes d'installation cherchés, dans l'ordre
        private static string[] ModèlesInstallation = { "SQLEXPR*.exe", "setup.exe" };

        /// <summary>
        /// Holds the full path found by TrouverInstallation, or an empty string when none was
        /// found. buttonInstaller stays enabled only when this is not empty.
        /// </summary>
        private string fichierInstallation = "";

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.Button buttonInstaller;
        private System.Windows.Forms.Button buttonFermer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form
        private void InitializeComponent()
        {
            this.labelInfo = new System.Windows.Forms.Label();
            this.buttonInstaller = new System.Windows.Forms.Button();
            this.buttonFermer = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelInfo
            // 
            this.labelInfo.Location = new System.Drawing.Point(12, 12);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(400, 60);
            this.labelInfo.TabIndex = 0;
            // 
            // buttonInstaller
            // 
            this.buttonInstaller.Location = new System.Drawing.Point(226, 84);
            this.buttonInstaller.Name = "buttonInstaller";
            this.buttonInstaller.Size = new System.Drawing.Size(90, 23);
            this.buttonInstaller.TabIndex = 1;
            this.buttonInstaller.Text = "Installer";
            this.buttonInstaller.UseVisualStyleBackColor = true;
            this.buttonInstaller.Click += new System.EventHandler(this.buttonInstaller_Click);
            // 
            // buttonFermer
            // 
            this.buttonFermer.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonFermer.Location = new System.Drawing.Point(322, 84);
            this.buttonFermer.Name = "buttonFermer";
            this.buttonFermer.Size = new System.Drawing.Size(90, 23);
            this.buttonFermer.TabIndex = 2;
            this.buttonFermer.Text = "Fermer";
            this.buttonFermer.UseVisualStyleBackColor = true;
            // 
            // FormInstallSqlServer
            // 
            this.AcceptButton = this.buttonInstaller;
            this.CancelButton = this.buttonFermer;
            this.ClientSize = new System.Drawing.Size(424, 119);
            this.Controls.Add(this.buttonFermer);
            this.Controls.Add(this.buttonInstaller);
            this.Controls.Add(this.labelInfo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormInstallSqlServer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Installation de SQL Server";
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// dossier : dossier du programme, où se trouve le programme d'installation de SQL Server
        /// </summary>
        public FormInstallSqlServer(string dossier)
        {
            InitializeComponent();
            // Dossier vide quand le chemin du programme n'a pas de barre oblique inverse (FormMain_Load)
            if (dossier == "")
            {
                dossier = Application.StartupPath;
            }
            fichierInstallation = TrouverInstallation(dossier);
            if (fichierInstallation == "")
            {
                labelInfo.Text = "Aucun programme d'installation de SQL Server n'a été trouvé dans le dossier " + dossier;
                buttonInstaller.Enabled = false;
            }
            else
            {
                labelInfo.Text = "Programme d'installation de SQL Server : " + fichierInstallation;
            }
        } // FormInstallSqlServer

        private static string TrouverInstallation(string dossier)
        {
            try
            {
                // Patterns are tried in array order, and the first pattern with any match wins.
                // With both SQLEXPR_x64.exe and setup.exe present, the SQLEXPR file is returned
                // whatever their names' sort order.
                foreach (string modèle in ModèlesInstallation)
                {
                    string[] fichiers = Directory.GetFiles(dossier, modèle);
                    if (fichiers.Length > 0)
                    {
                        return fichiers[0];
                    }
                }
            }
            catch (Exception)
            {
            }
            // This is also reached when the folder is missing or unreadable, because the catch
            // swallows the exception, so callers only ever see an empty string.
            return "";
        } // Fin TrouverInstallation()

        #region Event Handler
        private void buttonInstaller_Click(object sender, EventArgs e)
        {
            // If the process cannot be started, the form stays open and shows the error, leaving
            // the user free to retry or close.
            try
            {
                Process.Start(fichierInstallation);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossible de lancer l'installation de SQL Server : " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        } // Fin buttonInstaller_Click
        #endregion
    }
}
