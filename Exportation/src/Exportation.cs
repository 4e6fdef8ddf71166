/*
 * Base class for file exports that opens its own data access from connexion.xml in the
 * constructor. The Requete setter runs the query into objDataSet, and CheminFichier sets the
 * target path. ExporterVersFichier checks the query, the result and the path, then calls the
 * subclass's SauvegarderFichier.
 */
using System;
using System.Data;
namespace Exportation
{
	public abstract class Exportation
	{
		private string connectionString;
		private string providerName;
		private string wossrapd = "PASSWORD_PLACEHOLDER";

		protected string cheminFichier = "";
		protected string requete = "";
		protected DataAccess.DataAccess objDataAccess;
		protected DataSet objDataSet;

		public Exportation()
		{
			string InstallationDir = "C:\\eden_config\\";

			DataSet objConnexion = new DataSet();
			objConnexion.Namespace = "Export";
			objConnexion.ReadXml(InstallationDir + "connexion.xml");

			connectionString = objConnexion.Tables[0].Rows[0]["connectionString"].ToString() + wossrapd;
			providerName = objConnexion.Tables[0].Rows[0]["providerName"].ToString();

			objDataAccess = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
		}

		public string CheminFichier
		{
			set 
			{ 
				cheminFichier = value; 
			}
		}

		public string Requete
		{
			set 
			{ 
				requete = value;
				// Setting the query executes it immediately and replaces any earlier result.
				objDataSet = objDataAccess.GetDataSet(requete);
			}
		}

		public void ExporterVersFichier()
		{
			if (requete == "")
				throw new Exception("La requête d'exportation n'a pas été défini");
			// Because requete is checked first, objDataSet is only read once Requete has been set.
			if (objDataSet.Tables.Count == 0)
				throw new Exception("La requête d'exportation n'a pas fonctionnée.");
			if (cheminFichier == "")
				throw new Exception("Le fichier de destination n'est pas défini");
			this.SauvegarderFichier();
		}

		protected abstract void SauvegarderFichier();
	}
}
