/*
 * Startup entry point: it logs the process id, then writes a one-row connection settings table to
 * connexion.xml in a fixed folder on drive C. It then calls Mappage.ResetArrêtApplication and runs
 * frmService as the message loop. Settings start from the second configured connection string and
 * hard-coded defaults. Command-line arguments then override them by position. Any exception shows
 * a message box, is traced and exits the application.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Réservations;
using MappingServiceBdd;
using System.Configuration;
using System.IO;

using TracageErreurs;
using System.Diagnostics;

namespace CommunicationCentrales2
{
    public static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                TraceErreur.TracerErreur("Démarrage du service, numéro de processus : " + Process.GetCurrentProcess().Id);

                string path = "C:" + @"\" + "eden_config" + @"\";
                // The folder must exist before WriteXml further down, or the write would throw.
                if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

                DataSet laData = new DataSet("connexion");
                DataTable laTable = new DataTable("connexion");
                laTable.Columns.Add("connectionString");
                laTable.Columns.Add("providerName");
                laTable.Columns.Add("workingDirectory");
                laTable.Columns.Add("posteActuel");
                DataRow laRow = laTable.NewRow();
                laRow.BeginEdit();
                // Any failure here is swallowed, so values assigned before the failure stay and
                // the rest stay unset unless arguments supply them.
                try
                {
                    laRow[0] = ConfigurationManager.ConnectionStrings[1].ConnectionString;
                    laRow[1] = ConfigurationManager.ConnectionStrings[1].ProviderName;
                    laRow[2] = @"D:\Develop\Win32\Senator\v5.0.11\Installations\Musee" + @"\" + "Img_cnt";
                    laRow[3] = 1;
                }
                catch { }
                // Arguments are positional, and each '%' becomes a space, so "Data%Source=x" is
                // stored as "Data Source=x".
                if (args.Length == 1)
                {
                    laRow[0] = args[0].Replace('%', ' ');
                }
                if (args.Length > 1)
                {
                    laRow[0] = args[0].Replace('%', ' ');
                    laRow[1] = args[1].Replace('%', ' ');
                }
                if (args.Length > 2)
                {
                    // "Img_cnt" is appended with no separator, so "D:\App\" gives "D:\App\Img_cnt"
                    // but "D:\App" gives "D:\AppImg_cnt".
                    laRow[2] = args[2].Replace('%', ' ') + "Img_cnt";
                }
                if (args.Length > 3)
                {
                    laRow[3] = args[3];
                }
                laRow.EndEdit();
                laTable.Rows.Add(laRow);
                laData.Tables.Add(laTable);
                // The file is rewritten on every start with the values resolved above.
                laData.WriteXml(path + "connexion.xml");

                Mappage mp = new Mappage();
                mp.ResetArrêtApplication();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);                
                frmService fs = new frmService();
                fs.Visible = false;
                Application.Run(fs);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Communication centrale n'a pas pu démarrer pour la raison suivante : " + ex.Message + "\r\n" + ex.StackTrace);
                TraceErreur.TracerErreur(ex);
                Application.Exit();
            }
        }
    }
}
