/*
 * Prompts for a password in a fixed dialog whose text box masks its input. Enter and Escape act as
 * OK and Annuler, and each button sets the DialogResult the caller checks before reading
 * MotDePasse.
 */
using System;
using System.Windows.Forms;

namespace CommunicationCentrales2
{
    /// <summary>
    /// Demande le mot de passe d'accès au contrôleur du service.
    /// </summary>
    public class frmMotdePasse : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtMotDePasse;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnAnnuler;

        public frmMotdePasse()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Le texte saisi.
        /// </summary>
        public string MotDePasse
        {
            // Returns the box's current text as typed, or an empty string if nothing was entered.
            get { return txtMotDePasse.Text; }
        }

        #region Code généré par le Concepteur Windows Form
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.txtMotDePasse = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnAnnuler = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "Mot de passe :";
            // 
            // txtMotDePasse
            // 
            this.txtMotDePasse.Location = new System.Drawing.Point(100, 12);
            this.txtMotDePasse.Name = "txtMotDePasse";
            this.txtMotDePasse.Size = new System.Drawing.Size(150, 20);
            this.txtMotDePasse.TabIndex = 0;
            this.txtMotDePasse.UseSystemPasswordChar = true;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(94, 45);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            // 
            // btnAnnuler
            // 
            this.btnAnnuler.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnAnnuler.Location = new System.Drawing.Point(175, 45);
            this.btnAnnuler.Name = "btnAnnuler";
            this.btnAnnuler.Size = new System.Drawing.Size(75, 23);
            this.btnAnnuler.TabIndex = 2;
            this.btnAnnuler.Text = "Annuler";
            // 
            // frmMotdePasse
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnAnnuler;
            this.ClientSize = new System.Drawing.Size(262, 80);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtMotDePasse);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnAnnuler);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMotdePasse";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Mot de passe";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
