using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using TracageErreurs;

namespace DataAccess
{
    /// <summary>
    /// Gives the data access of a provider: SQL Server for "SQLSERVER" or "System.Data.SqlClient"
    /// (any case), OleDb (Access) for any other name.
    /// </summary>
    public static class DataProvider
    {
        public static DataAccess GetDataAccess(string connectionString, string providerName)
        {
            string nom = (providerName ?? "").ToUpper();
            return new DataAccess(connectionString, nom == "SQLSERVER" || nom == "SYSTEM.DATA.SQLCLIENT");
        }
    }

    /// <summary>
    /// Runs the given SQL as it is, one connection per command, so that one object may serve
    /// several threads at once.
    /// </summary>
    public class DataAccess
    {
        private readonly string connectionString;
        private readonly bool estSqlServer;

        internal DataAccess(string connectionString, bool estSqlServer)
        {
            this.connectionString = connectionString;
            this.estSqlServer = estSqlServer;
        }

        private DbConnection Connexion()
        {
            DbConnection connexion = estSqlServer ? (DbConnection)new SqlConnection(connectionString) : new OleDbConnection(connectionString);
            connexion.Open();
            return connexion;
        }

        private DbCommand Commande(DbConnection connexion, string requete)
        {
            DbCommand commande = connexion.CreateCommand();
            commande.CommandText = requete;
            return commande;
        }

        /// <summary>Rows in Tables[0]; on error the error is traced and the DataSet has no table.</summary>
        public DataSet GetDataSet(string requete)
        {
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection connexion = Connexion())
                {
                    DbDataAdapter adaptateur = estSqlServer ? (DbDataAdapter)new SqlDataAdapter() : new OleDbDataAdapter();
                    adaptateur.SelectCommand = Commande(connexion, requete);
                    adaptateur.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                TraceErreur.TracerErreur(ex, requete);
                ds = new DataSet();
            }
            return ds;
        }

        /// <summary>Rows affected; an empty text does nothing.</summary>
        public int ExecuteNonQuery(string requete)
        {
            if (requete == "") return 0;
            using (DbConnection connexion = Connexion())
                return Commande(connexion, requete).ExecuteNonQuery();
        }

        /// <summary>First column of the first row, null when there is no row.</summary>
        public object ExecuteScalar(string requete)
        {
            using (DbConnection connexion = Connexion())
                return Commande(connexion, requete).ExecuteScalar();
        }

        /// <summary>Sets one column of the row whose key is given, the value bound as a parameter.</summary>
        public int Update(string table, string colonneClé, object valeurClé, string colonne, string valeur)
        {
            using (DbConnection connexion = Connexion())
            {
                // OleDb binds its "?" markers by position, SqlClient by name.
                string v = estSqlServer ? "@valeur" : "?", k = estSqlServer ? "@cle" : "?";
                DbCommand commande = Commande(connexion, "UPDATE [" + table + "] SET [" + colonne + "] = " + v + " WHERE [" + colonneClé + "] = " + k);
                DbParameter p = commande.CreateParameter();
                p.ParameterName = "@valeur";
                p.Value = (object)valeur ?? DBNull.Value;
                commande.Parameters.Add(p);
                p = commande.CreateParameter();
                p.ParameterName = "@cle";
                p.Value = valeurClé;
                commande.Parameters.Add(p);
                return commande.ExecuteNonQuery();
            }
        }
    }
}
