using System;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

namespace FormImportExport
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Both the database path and the language code are required; a path alone still shows
            // the error.
            if (args.Length > 1)
            {
                // A non-numeric second argument throws a FormatException here, before any window
                // opens.
                int cul = int.Parse(args[1]);

                if (cul == 1032)
                {
                    cul = 1043;
                }

                // Only the UI culture gets the swapped code; the form below still receives
                // the unswapped args[1].
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(cul);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FormMain(args[0], int.Parse(args[1])));
            }
            else
            {
                MessageBox.Show("Vous devez passer le chemin de la base de données Access en argument", "Import/Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
