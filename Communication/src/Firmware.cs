/*
 * Reads a Jet database file through OLE DB. getMaxo counts the rows of table Fichier with Type 2,
 * and getChaineEtIndex returns their Chaine and Index columns ordered by Index.
 */
using System;
using System.Data.OleDb;

namespace Communication
{
    class Firmware
    {
        private String strConnexion;

        public Firmware(String fichier)
        {
            this.strConnexion = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + fichier + ";Persist Security Info=True;Jet OLEDB:Database Password=DATABASE_PASSWORD";
        }

        public int getMaxo()
        {
            OleDbConnection oleDBConnection = new OleDbConnection(this.strConnexion);
            OleDbCommand oleDBCommand = new OleDbCommand("Select Count(Index) as NB From Fichier Where Type=2", oleDBConnection);

            try
            {
                oleDBConnection.Open();
                // Returns 0 both when no rows match and when any step fails; a failure is traced
                // first.
                return Int32.Parse(oleDBCommand.ExecuteScalar().ToString());
            }
            catch (Exception e)
            {
                TracageErreurs.TraceErreur.TracerErreur(e);
                return 0;
            }
            finally
            {
                if (oleDBConnection.State == System.Data.ConnectionState.Open)
                    oleDBConnection.Close();
            }
        }

        public System.Data.DataSet getChaineEtIndex()
        {
            OleDbConnection conn = new OleDbConnection(this.strConnexion);
            OleDbDataAdapter data = new OleDbDataAdapter("Select Chaine, Index From Fichier Where Type=2 Order By Index", conn);
            System.Data.DataSet ds = new System.Data.DataSet();
            
            
            try
            {
                // Fill opens and closes the connection itself. On failure the error is traced and
                // the DataSet is returned as it stands, possibly empty.
                data.Fill(ds);
            }
            catch (Exception e)
            {
                TracageErreurs.TraceErreur.TracerErreur(e);
            }

            return ds;
        }
    }
}
