/*
 * Shows a fixed-size window whose docked list holds one line per thread of the current process,
 * giving the thread's id and its state.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace CommunicationCentrales2
{
    /// <summary>
    /// Liste des threads du processus du service.
    /// </summary>
    public class frmListeThreads : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ListBox lstThreads;

        public frmListeThreads()
        {
            InitializeComponent();
            // This runs once, after InitializeComponent has created lstThreads, so the list is a
            // snapshot that nothing refreshes later.
            foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
            {
                lstThreads.Items.Add("Thread " + thread.Id + " : " + thread.ThreadState);
            }
        }

        #region Code généré par le Concepteur Windows Form
        private void InitializeComponent()
        {
            this.lstThreads = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // lstThreads
            // 
            this.lstThreads.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstThreads.Name = "lstThreads";
            // 
            // frmListeThreads
            // 
            this.ClientSize = new System.Drawing.Size(300, 300);
            this.Controls.Add(this.lstThreads);
            this.Name = "frmListeThreads";
            this.Text = "Liste des threads";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
