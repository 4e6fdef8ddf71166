/*
 * Runs one configured export end to end. It reads the export's settings from the Export and
 * EltExport tables and picks a file writer from TypeFichier. It then builds a timestamped output
 * path, assembles a SQL query from the EltExport arguments according to Type, and writes the query
 * result to the file. GetConfiguration must run first because it creates objDataAccess, which
 * ConstruireRequête and GetPlageHoraire both use. The query text is passed to the writer through
 * its Requete setter, and any exception in the run is caught and handed to
 * TracageErreurs.TraceErreur instead of propagating.
 */
using System;
using System.Data;

using DataAccess;

namespace Exportation
{
	public class ExportELDEVEX
	{
		private string connectionString="";
		private string providerName="";
		private DataAccess.DataAccess objDataAccess;
		/// <summary>
		/// wossrapd is appended to the connection string read from the configuration file.
		/// </summary>
		private string wossrapd = "PASSWORD_PLACEHOLDER";


		/// <summary>
		/// export is the Export key; only the first joined row supplies Adresse, Libellé, Type and
		/// TypeFichier.
		/// </summary>
		public void Exporter(int export)
		{
			try
			{
				GetConfiguration();
				string requete = "SELECT e.Export, Adresse, Libellé, Type, TypeFichier FROM Export as e, EltExport as el " +
					" WHERE e.Export=el.Export AND e.Export=" + export;
		
				DataSet dataSet = objDataAccess.GetDataSet(requete);

				// An export with no EltExport rows makes the join empty, so Rows[0] throws and the
				// catch logs it.
				DataRow dr=dataSet.Tables[0].Rows[0];
				Exportation export_ = null;
				string extension="";
                
				// Only "1" and "2" assign export_; any other TypeFichier leaves it null, so the
				// next statement throws into the catch.
				switch (dr["TypeFichier"].ToString())
				{
					case "1":
						export_ = new ExportationExcel();
						extension=".xls";
						break;
					case "2":
						export_ = new ExportationXML();
						extension=".xml";
						break;
				}

				// Slashes in the date and colons in the time are replaced by underscores so the
				// name is a valid file name, for example a time of 14:30 becomes 14_30.
				export_.CheminFichier = dr["Adresse"] + "\\" + dr["Libellé"]+"_"+DateTime.Now.ToShortDateString().Replace('/','_')+"_"+DateTime.Now.ToShortTimeString().Replace(':','_') + extension;
				// The Requete setter runs the query at once, so the path and query are both set
				// before ExporterVersFichier is called.
				export_.Requete = ConstruireRequête(export, dr["Type"]);
				export_.ExporterVersFichier();
			}
			catch (Exception e)
			{
				TracageErreurs.TraceErreur.TracerErreur(e);
			}
		}

		/// <summary>
		/// Reads the export's Ressource/Argument pairs and builds one of three query shapes chosen
		/// by type; an unrecognised type returns an empty string.
		/// </summary>
		private string ConstruireRequête(int export, object type)
		{
			string chaineRequête = "";

			string requeteElt = "SELECT Ressource, Argument FROM EltExport WHERE Export=" + export;
			string[] badges = null;
			DataTable eltRequetes = objDataAccess.GetDataSet(requeteElt).Tables[0];

			switch (type.ToString())
			{
				// Type 1: Ressource 1 holds zone ids and Ressource 2 holds group ids, both
				// separated by semicolons; one SELECT is built per zone.
				case "1":
					string[] zones = null;
					foreach (DataRow dr in eltRequetes.Rows)
					{
						switch (dr["Ressource"].ToString())
						{
							case "1":
								zones = dr["Argument"].ToString().Split(';');
								break;
							case "2":
								badges = dr["Argument"].ToString().Split(';');
								break;
						}
					}
					for (int i = 0; i < zones.Length; i++)
					{
						string zone = zones[i];
						chaineRequête += "SELECT z.[zone], b.Badge, b.Nom, b.Prénom, g.Libellé" +
							" FROM groupe as g, badge as b, [zone] as z, zonelecteur as zl, lecteur as l" +
							" WHERE z.[zone]=zl.[zone] AND zl.lecteur=l.lecteur AND l.ModeAPB=1" +
							" AND l.lecteur=b.DernierLecteur AND b.groupe=g.groupe ";
						// Group ids {3,7} produce "AND (g.groupe=3 OR g.groupe=7 ) ".
						for (int j = 0; j < badges.Length; j++)
						{
							if (j == 0)
								chaineRequête += "AND (g.groupe=" + badges[j] + " ";
							else
								chaineRequête += "OR g.groupe=" + badges[j] + " ";
							if (j == badges.Length - 1)
								chaineRequête += ") ";
						}
						chaineRequête += " AND z.[zone]=" + zone;
						// UNION is inserted only between zones, so two zones give two SELECTs
						// joined by one UNION.
						if (i != zones.Length - 1)
							chaineRequête += " UNION ";
					}
					break;
				
				// Type 2: Ressource 1 is the ChampRequete key, 3 the sort column, and 4 the
				// direction, where "0" means ASC and any other value DESC.
				case "2":
					string requete = "";
					string ordre = "";
					string tri = "";
					string diretion = "";
					string champTri = "";
					foreach (DataRow dr in eltRequetes.Rows)
					{
						switch (dr["Ressource"].ToString())
						{
							case "1":
								requete=dr["Argument"].ToString();
								break;
							case "2":
								ordre = dr["Argument"].ToString();
								break;
							case "3":
								tri = dr["Argument"].ToString();
								break;
							case "4":
								diretion = (dr["Argument"].ToString() == "0") ? "ASC" : "DESC";
								break;
						}
					}
					// ORDER BY is added only when a sort column is given; a direction with no
					// column has no effect.
					if (tri != "")
						champTri = " ORDER BY " + tri + " " + diretion;
 
					string requeteChamps = "SELECT Champ, Affiché, Filtre FROM ChampRequete WHERE Requete=" + requete;
					DataTable champsRequete = objDataAccess.GetDataSet(requeteChamps).Tables[0];
					string champs = "";
					string filtre = "";
					foreach (DataRow dr in champsRequete.Rows)
					{
						// Carriage returns and trailing tabs and newlines are removed from Filtre,
						// and the cleaned value is written back into the row before it is split.
						if (dr["Filtre"].ToString() != "")
						{
							dr.BeginEdit();
							dr["Filtre"] = dr["Filtre"].ToString().Replace("\r", "");
							dr["Filtre"] = dr["Filtre"].ToString().TrimEnd('\t');
							dr["Filtre"] = dr["Filtre"].ToString().TrimEnd('\n');
							
							dr.EndEdit();
							switch (dr["champ"].ToString())
							{
								case "Evènement.TypeEvènement":
								case "Evènement.Centrale":
								case "Evènement.Lecteur":
								case "Evènement.Badge":
								case "Badge.TypeSérie":
								case "Badge.Statut":
								case "Badge.StatutAPB":
								case "Badge.Badge":
								case "Badge.Code":
								case "Badge.Groupe":
								case "Badge.PassagesRestant":
								case "Badge.CompteurPassage":
								case "Badge.PlageAccès":
								
									// Values are tab-separated, or newline-separated when there is
									// no tab; "2\t5" on Badge.Statut gives " AND ([Badge.Statut]=2
									// OR [Badge.Statut]=5)".
									string[] val = dr["Filtre"].ToString().Split('\t');
									if (val.Length == 1)
										val = dr["Filtre"].ToString().Split('\n');
									for (int j=0; j<val.Length; j++)
									{
										if (j==0)
											filtre +=" AND ([" + dr["champ"] + "]=" + val[j];
										else
											filtre +=" OR [" + dr["champ"] + "]=" + val[j];
										if (j == val.Length - 1)
											filtre += ")";
									}
									break;

								case "Badge.Nom":
								case "Badge.Prénom":
									// Text fields use the same OR grouping, but each value is
									// quoted with its single quotes doubled.
									string[] val1 = dr["Filtre"].ToString().Split('\t');
									if (val1.Length == 1)
										val1 = dr["Filtre"].ToString().Split('\n');
									for (int j=0; j<val1.Length; j++)
									{
										if (j==0)
											filtre +=" AND ([" + dr["champ"] + "]='" + val1[j].Replace("'", "''") + "'";
										else
											filtre +=" OR [" + dr["champ"] + "]='" + val1[j].Replace("'", "''") + "'";
										if (j == val1.Length - 1)
											filtre += ")";
									}
									break;

								case "Badge.DateCréeation":
								case "Badge.DébutValidité":
								case "Badge.FinValidité":
									// Date fields take a single value and test equality with a
									// literal between # delimiters.
									filtre +=" AND [" + dr["champ"] + "]=#" + dr["Filtre"] + "#";
									break;

								case "Evènement.DateEvt":
									// The event date filter is "from\tto"; an empty side leaves
									// that bound open, and each bound is reformatted as
									// yyyy/MM/dd.
									string[] val2 = dr["Filtre"].ToString().Split('\t');
									if (val2[0] != "")
										filtre +=" AND [" + dr["champ"].ToString() + "]>=#" + 
											DateTime.Parse(val2[0]).ToString("yyyy/MM/dd") + "# ";
									if (val2[1] != "")
										filtre +=" AND [" + dr["champ"].ToString() + "]<=#" + 
											DateTime.Parse(val2[1]).ToString("yyyy/MM/dd") + "# ";
									break;

								case "Evènement.Heure":
									// The hour filter follows the same from/to rule, with times
									// formatted by the current culture's long time pattern "T".
									string[] val3 = dr["Filtre"].ToString().Split('\t');
									if (val3[0] != "")
										filtre +=" AND [" + dr["champ"].ToString() + "]>=#" + 
											DateTime.Parse(val3[0]).ToString("T") + "# ";
									if (val3[1] != "")
										filtre +=" AND [" + dr["champ"].ToString() + "]<=#" + 
											DateTime.Parse(val3[1]).ToString("T") + "# ";
									break;
							}
						}
						// Displayed key columns are replaced by the Libellé column of the
						// referenced table, so the export shows labels instead of ids.
						if (Boolean.Parse(dr["Affiché"].ToString()))
						{
							dr.BeginEdit();
							switch (dr["Champ"].ToString())
							{
								case "Badge.Groupe":
									dr["Champ"] = "Groupe.Libellé";
									break;
								case "Evènement.Lecteur":
									dr["Champ"] = "Lecteur.Libellé";
									break;
								case "Evènement.Centrale":
									dr["Champ"] = "Centrale.Libellé";
									break;
								case "Evènement.TypeEvènement":
									dr["Champ"] = "TypeEvènement.Libellé";
									break;
							}
							dr.EndEdit();
							champs += "[" + dr["champ"] + "], " ;
						}
					}
					// Removes the trailing ", "; at least one displayed field is needed, or
					// Substring gets a negative length.
					champs = champs.Substring(0, champs.Length-2);	

					string table="";
					// The FROM clause depends on whether Badge or Evènement names appear in the
					// fields or filters: both give the full join, one gives its own tables, and
					// neither adds no FROM at all.
					if ((champs.Contains("Badge.") || filtre.Contains("Badge.")) && (champs.Contains("Evènement.") || filtre.Contains("Evènement.")))
					{
						table=" FROM Badge, Evènement, Lecteur, Groupe, Centrale, TypeEvènement" +
							" WHERE Badge.Badge=Evènement.Badge AND Badge.Groupe=Groupe.Groupe AND Evènement.Lecteur=Lecteur.Lecteur" +
							" AND Evènement.Centrale=Centrale.Centrale AND TypeEvènement.TypeEvènement=Evènement.TypeEvènement ";
					}
					else if (champs.Contains("Badge.")  || filtre.Contains("Badge."))
					{
						table=" FROM Badge, Groupe WHERE Badge.Groupe=Groupe.Groupe ";
					}
					else if (champs.Contains("Evènement.")  || filtre.Contains("Evènement."))
					{
						table=" FROM Evènement, Lecteur, centrale, TypeEvènement " +
							" WHERE Evènement.Lecteur=Lecteur.Lecteur AND Evènement.Centrale=Centrale.Centrale" +
							" AND TypeEvènement.TypeEvènement=Evènement.TypeEvènement ";
					}
					
					chaineRequête = "SELECT " + champs + table + filtre + champTri;
					break;

				// Type 3: Ressource 1 holds reader ids, 2 group ids, 3 a row count for TOP, and 4
				// a number of hours to look back.
				case "3":
					string[] lecteurs = null;
					string filtreLecteur = "";
					string filtreGroupe ="";
					string nombreItem = "";
					string filtreDateTime = "";

					foreach (DataRow dr in eltRequetes.Rows)
					{
						switch (dr["Ressource"].ToString())
						{
							case "1":
								lecteurs = dr["Argument"].ToString().Split(';');
								break;
							case "2":
								badges = dr["Argument"].ToString().Split(';');
								break;
							case "3":
								nombreItem = "TOP " + dr["Argument"].ToString()+ " ";
								break;
							case "4":
								DateTime date = DateTime.Now;
								// A "-" is prefixed to the argument so that "24" moves the start
								// 24 hours before now.
								date = date.AddHours(double.Parse("-" + dr["Argument"].ToString()));
								filtreDateTime = " AND ev.DateEvt >= #" + date.ToString("yyyy/MM/dd") + " " + date.ToString("T") +"# ";
								break;
						}
					}
					for (int j = 0; j < lecteurs.Length; j++)
					{
						if (j == 0)
						{
							filtreLecteur += " AND (";
							filtreLecteur += "l.lecteur=" + lecteurs[j] + " ";
						}
						else
						{
							filtreLecteur += "OR l.lecteur=" + lecteurs[j] + " ";
						}
						if (j == lecteurs.Length - 1)
						{
							filtreLecteur += ")";
						}
					}
					for (int j = 0; j < badges.Length; j++)
					{
						if (j == 0)
						{
							filtreGroupe += " AND (";
							filtreGroupe += "g.groupe=" + badges[j] + " ";
						}
						else
						{
							filtreGroupe += "OR g.groupe=" + badges[j] + " ";
						}
						if (j == badges.Length - 1)
						{
							filtreGroupe += ")";
						}
					}
					// Group, reader and time filters are appended to the fixed join, and the
					// newest events come first.
					chaineRequête = chaineRequête +
						"SELECT " + nombreItem + " ev.DateEvt as [Date_Evènement], ev.Badge, b.Nom, b.Prénom, c.Libellé as Centrale, l.Libellé as Lecteur, t.Libellé as Nature FROM Badge as b, Groupe as g, Evènement as ev, Centrale as c, lecteur as l, TypeEvènement as t WHERE ev.Badge=b.Badge AND ev.centrale=c.Centrale AND g.Groupe = b.Groupe AND t.TypeEvènement=ev.TypeEvènement AND ev.Lecteur = l.lecteur " + filtreGroupe + filtreLecteur + filtreDateTime +" ORDER BY ev.DateEvt DESC";
					break;
			}
			return chaineRequête;
		}

		/// <summary>
		/// Returns the Libellé of the given PlageHoraire row as text.
		/// </summary>
		private string GetPlageHoraire(int plageHoraire)
		{
			string requete = "SELECT Libellé FROM PlageHoraire WHERE PlageHoraire=" + plageHoraire;
			return objDataAccess.ExecuteScalar(requete).ToString();
		}

		/// <summary>
		/// Builds objDataAccess from the first row of connexion.xml in a fixed directory.
		/// </summary>
		private void GetConfiguration()
		{
			string InstallationDir = "C:\\eden_config\\";

			DataSet objConnexion = new DataSet();
			objConnexion.ReadXml(InstallationDir + "connexion.xml");

			connectionString = objConnexion.Tables[0].Rows[0]["connectionString"].ToString() + wossrapd;
			providerName = objConnexion.Tables[0].Rows[0]["providerName"].ToString();

			objDataAccess = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
		}
	}
}
