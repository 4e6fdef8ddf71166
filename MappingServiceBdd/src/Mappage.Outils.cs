/*
 * Fills the shared byte image ImageFutureSPI from database tables read through DataProvider with
 * connectionString and providerName. It writes time-slot tables, input and output pool records,
 * reader profile words, reader type descriptors, lift card entries and validity periods. Each
 * Calcul or Chargement method writes at an address given by its caller and places each record at a
 * fixed stride from a row number, for example (n - 1) * 23 bytes per input pool, so slots with no
 * row keep whatever bytes were already there. Small helpers turn strings of binary or hex digits,
 * 5-minute step indexes and numbers into the bytes written. The class also stores and reads
 * installation parameters, raises OnOuvertureImpulsionnelle for a reader position, and runs online
 * automations that match an event.
 */
using System;
using System.Data;
using System.Runtime.CompilerServices;
using TracageErreurs;
using Exportation;
using DataAccess;

namespace MappingServiceBdd
{
	public partial class Mappage
	{
		/// <summary>
		/// Subscribers are held in the delegate field ouvertureHandler; the synchronized add and
		/// remove lock the instance so concurrent subscribe and unsubscribe calls do not lose a
		/// handler.
		/// </summary>
		public event OuvertureEventHandler OnOuvertureImpulsionnelle
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				ouvertureHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				ouvertureHandler -= value;
			}
		}

		/// <summary>
		/// Returns AdresseLecteur from the first TypeLecteurCentrale row whose key equals Lecteur,
		/// or 0 when no row matches; a non-numeric value makes int.Parse throw.
		/// </summary>
		private int GetAdresseLecteur(int Lecteur)
		{
			int Adresse = 0;
			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			DataSet ds = db.GetDataSet("Select * From TypeLecteurCentrale Where TypeLecteurCentrale = " + Lecteur);

			if (ds.Tables[0].Rows.Count > 0)
			{
				Adresse = int.Parse(ds.Tables[0].Rows[0]["AdresseLecteur"].ToString());
			}

			return Adresse;
		}

		private void OuvertureLecteur(int centrale, int position)
		{


			// Turns a 1-based position into a one-bit mask: position 1 gives 1, position 3 gives 4
			// and position 8 gives 128. Position 0 gives 0 because exp returns 0 for exponent -1.
			byte octet = (byte)exp(2, (position - 1));
			
			OuvertureEventArgs OpenArgs = new OuvertureEventArgs();
			OpenArgs.Centrale = centrale;
			// The "x02" format writes the mask as two lowercase hex digits, so position 5 (mask
			// 16) becomes "10" and position 8 becomes "80".
			OpenArgs.lecteur = octet.ToString("x02");

			// Without a handler subscribed to OnOuvertureImpulsionnelle the opening is ignored.
			if (ouvertureHandler != null)
				ouvertureHandler(this, OpenArgs);
		}

		#region Fonctions de calcul des d'adresse en mémoire

		/// <summary>
		///  Fonction qui calcule un expo avec assez de précision pour
		///  eviter les problemes d'arrondi du calcul flottant
		///  Utilisé dans le cas ou l'on ne s'intéresse qu'aux resultats entiers
		/// </summary>
		/// <param name="nb">Nombre de base</param>
		/// <param name="exposant">Puissance</param>
		/// <returns>
		///  Renvoi un nombre entier calculé avec la base puissee de l'exposant.
		/// </returns>
		public static int CalculPosExp(int nb, int exposant)
		{
			int mul = 1;
			// An exponent of 0 or below yields 0 here, not 1; exp handles 0 itself before calling
			// this method. For 2 to the 5th, the loop multiplies 1 by 2 five times and returns 32.
			if (exposant <= 0) return 0;
			for (int i = 0; i < exposant; i++)
			{
				mul *= nb;
			}			
			return mul;
		}

		/// <summary>
		///  Fonction qui calcule un expo avec assez de precision pour
		///  éviter les erreurs d'arrondi des calculs flottants.
		/// </summary>
		/// <param name="nb">Nombre de base</param>
		/// <param name="exposant">Puissance</param>
		/// <returns>
		///  Renvoi un nombre calculé avec la base puissee de l'exposant.
		/// </returns>
		public static int exp(int nb, int exposant)
		{
			// A negative exponent takes 1 divided by the positive power in integer division, so
			// the result is 0 whenever that power exceeds 1: exp(2, -1) = 1 / 2 = 0.
			if (exposant == 0) return 1;
			else if (exposant > 0)
			{
				return CalculPosExp(nb, exposant);
			}
			else
				return (1 / CalculPosExp(nb, (exposant * -1)));
		}

		#endregion

		#region chargement des modéles et qq fonctions de conversion
		/// <summary>
		/// Writes valeur into Image over [adresse, adresse + taille).
		/// </summary>
		private void InitImage(ref byte[] Image, byte valeur, int taille, int adresse)
		{
			// With taille 0 or less the loop writes nothing; the whole range must lie inside
			// Image, or indexing throws.
			for (int i = adresse; i < adresse + taille; i++)
			{
				Image[i] = valeur;
			}
		}


		/// <summary>
		/// Writes a 408-byte block for each PlageHoraire row at adresse + (PlageHoraire - 1) * 408.
		/// The block holds 8 zero bytes, eight 40-byte slot tables (Monday to Sunday, then the
		/// Feriés column), and 80 zero bytes: 8 + 320 + 80 = 408. With base 1000, range 3 starts at
		/// 1816. Range numbers absent from the table leave their block untouched.
		/// </summary>
		private void CalculPlagesHorairesC1P2FX(int adresse, int centrale)
		{

			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			DataSet ds = db.GetDataSet("SELECT * FROM PlageHoraire Order by PlageHoraire Asc");

			int ph = 0;
			int Adresse = adresse;
			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{

				string[] tabTmp = new string[] {ds.Tables[0].Rows[i]["Lundi"].ToString(),
							 ds.Tables[0].Rows[i]["Mardi"].ToString(),
							 ds.Tables[0].Rows[i]["Mercredi"].ToString(),
							 ds.Tables[0].Rows[i]["Jeudi"].ToString(),
							 ds.Tables[0].Rows[i]["Vendredi"].ToString(),
							 ds.Tables[0].Rows[i]["Samedi"].ToString(),
							 ds.Tables[0].Rows[i]["Dimanche"].ToString(),
							 ds.Tables[0].Rows[i]["Feriés"].ToString()
						   };
				ph = int.Parse(ds.Tables[0].Rows[i]["PlageHoraire"].ToString());
				// The parameter adresse is reused as the write cursor while Adresse keeps the
				// base, so each row's offset comes from the base and not from where the previous
				// row ended.
				adresse = Adresse + ((ph - 1) * 408);

				for (int j = 0; j < 8; j++)
				{
					ImageFutureSPI[adresse + j] = 0;
				}
				adresse += 8;

				for (int j = 0; j < 8; j++)
				{
					// ChargementCreneau returns its start + 40, so after eight calls the cursor
					// sits on the 80 trailing bytes cleared below.
					adresse = ChargementCreneau(adresse, tabTmp[j]);
				}

				//'envoi de 80 bytes a 0
				for (int j = 0; j < 80; j++)
				{
					ImageFutureSPI[adresse + j] = 0;
				}
			}
		}

		/// <summary>
		///  Fonction qui calcule les adresses des pool entrées sorties
		/// </summary>
		/// <param name="Centrale"></param>
		/// <param name="adresse">adresse en mémoire de chargement </param>
		private void CalculGroupeEntreesSorties(int Centrale, int adresse)
		{
			string str;

			int Adresse = adresse;

			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);

			// Input pools use 23-byte records at adresse + (PoolEntrées - 1) * 23. Each record
			// holds a flag byte, then 20 bytes from Sorties characters 12 to 111 taken in chunks
			// of 8 and 2, then 2 bytes from characters 0 to 7 and 8 to 11. Pool 3 with base 5000
			// starts at 5046. Nothing is caught here, so a short Sorties or a non-numeric field
			// throws to the caller.
			DataSet ds = db.GetDataSet("SELECT * FROM PoolEntrées WHERE Centrale = " + Centrale + " Order By PoolEntrées Asc");

			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{
				int j = 12;

				Adresse = adresse + ((int.Parse(ds.Tables[0].Rows[i]["PoolEntrées"].ToString()) - 1) * 23);

				// A null ActiveInactive falls back to the Active flag.
				if (ds.Tables[0].Rows[i]["ActiveInactive"] != DBNull.Value)
					ImageFutureSPI[Adresse] = byte.Parse(ds.Tables[0].Rows[i]["ActiveInactive"].ToString());
				else
					// Le pool est il activé?
					ImageFutureSPI[Adresse] = (byte)(bool.Parse(ds.Tables[0].Rows[i]["Active"].ToString()) ? 1 : 0);
					// Sorties activés sur presence d'entrees

				Adresse++;

				// The ten pairs read characters 12 through 111, which needs 112 characters, so
				// with a 110-character Sorties the last 2-character chunk is the appended "00".
				str = ds.Tables[0].Rows[i]["Sorties"].ToString() + "00";
				for (int e = 0; e < 10; e++)
				{
					// ConvB2DInv2 treats the leftmost character as bit 0, so "10000000" gives 1
					// and "00000001" gives 128.
					ImageFutureSPI[Adresse] = (byte)ConvB2DInv2(str.Substring(j, 8));
					j = j + 8;
					ImageFutureSPI[Adresse + 1] = (byte)ConvB2DInv2(str.Substring(j, 2));
					j = j + 2;
					Adresse = Adresse + 2;
				}
				ImageFutureSPI[Adresse] = (byte)ConvB2DInv2(str.Substring(0, 8));
				ImageFutureSPI[Adresse + 1] = (byte)ConvB2DInv2(str.Substring(8, 4));
			}

			// Output pools start 240 bytes after the base, with 21 bytes each: a zero byte, then
			// 10 pairs from Sorties characters 0 to 99. No "00" is appended there, so Sorties
			// needs at least 100 characters.
			adresse = adresse + 240;

			// PoolSorties
			DataSet dsPoolSorties = db.GetDataSet("SELECT * FROM PoolSorties WHERE Centrale = " + Centrale + " Order By PoolSorties Asc");

			for (int i = 0; i < dsPoolSorties.Tables[0].Rows.Count; i++)
			{
				int j = 0;
				Adresse = adresse + ((int.Parse(dsPoolSorties.Tables[0].Rows[i]["PoolSorties"].ToString()) - 1) * 21);
				str = dsPoolSorties.Tables[0].Rows[i]["Sorties"].ToString();
				ImageFutureSPI[Adresse] = 0;
				Adresse++;

				for (int e = 0; e < 10; e++)
				{
					ImageFutureSPI[Adresse] = (byte)ConvB2DInv2(str.Substring(j, 8));
					j = j + 8;
					ImageFutureSPI[Adresse + 1] = (byte)ConvB2DInv2(str.Substring(j, 2));
					j = j + 2;
					Adresse = Adresse + 2;
				}
			}


		}

		/// <summary>
		/// Uses the same layout as CalculGroupeEntreesSorties, but input records are 24 bytes: 20
		/// bytes from characters 22 to 121, then 3 bytes from characters 0–7, 8–15 and 16–21.
		/// Output pools start 256 bytes after the base. Any exception is traced and swallowed, so
		/// rows after the failing one keep their earlier bytes and the caller gets no signal.
		/// </summary>
		private void CalculGroupeEntreesSortiesC4Plus(int Centrale, int adresse)
		{
			string str;
			int Adresse = adresse;

			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);

			DataSet ds = db.GetDataSet("SELECT * FROM PoolEntrées WHERE Centrale = " + Centrale + " Order By PoolEntrées Asc");

			try
			{
				// PoolEntrées
				for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
				{
					// j starts at 22 because characters 0 to 21 feed the three trailing bytes
					// written after the loop.
					int j = 22;

					Adresse = adresse + ((int.Parse(ds.Tables[0].Rows[i]["PoolEntrées"].ToString()) - 1) * 24);

					if (ds.Tables[0].Rows[i]["ActiveInactive"] != DBNull.Value)
						ImageFutureSPI[Adresse] = byte.Parse(ds.Tables[0].Rows[i]["ActiveInactive"].ToString());
					else
						ImageFutureSPI[Adresse] = (byte)(bool.Parse(ds.Tables[0].Rows[i]["Active"].ToString()) ? 1 : 0);
					Adresse++;

					// Sorties

					str = ds.Tables[0].Rows[i]["Sorties"].ToString() + "00";
					for (int e = 0; e < 10; e++)
					{
						ImageFutureSPI[Adresse] = (byte)ConvB2DInv2(str.Substring(j, 8));
						j = j + 8;
						ImageFutureSPI[Adresse + 1] = (byte)ConvB2DInv2(str.Substring(j, 2));
						j = j + 2;
						Adresse = Adresse + 2;
					}
					ImageFutureSPI[Adresse] = (byte)ConvB2DInv2(str.Substring(0, 8));
					ImageFutureSPI[Adresse + 1] = (byte)ConvB2DInv2(str.Substring(8, 8));
					ImageFutureSPI[Adresse + 2] = (byte)ConvB2DInv2(str.Substring(16, 6));
				}

				adresse = adresse + 256;

				// PoolSorties
				DataSet dsPoolSorties = db.GetDataSet("SELECT * FROM PoolSorties WHERE Centrale = " + Centrale + " Order By PoolSorties Asc");

				for (int i = 0; i < dsPoolSorties.Tables[0].Rows.Count; i++)
				{
					int j = 0;
					Adresse = adresse + ((int.Parse(dsPoolSorties.Tables[0].Rows[i]["PoolSorties"].ToString()) - 1) * 21);
					str = dsPoolSorties.Tables[0].Rows[i]["Sorties"].ToString();
					ImageFutureSPI[Adresse] = 0;
					Adresse++;

					for (int e = 0; e < 10; e++)
					{
						ImageFutureSPI[Adresse] = (byte)ConvB2DInv2(str.Substring(j, 8));
						j = j + 8;
						ImageFutureSPI[Adresse + 1] = (byte)ConvB2DInv2(str.Substring(j, 2));
						j = j + 2;
						Adresse = Adresse + 2;
					}
				}
			}
			catch (Exception err)
			{
				TraceErreur.TracerErreur(err);
			}
		}


		/// <summary>
		///  Charge les infos pour initier les plages horaires sur les lecteurs
		///  en fonction des groupes autorisés
		/// </summary>
		/// <param name="adresse"></param>
		/// <param name="centrale"></param>
		private void CalculPlageGroupe(int adresse, int centrale, int Groupe)
		{
			// Writes one byte per reader, the group's PlageHoraire, at adresse + position - 1;
			// readers with position 0 or less are skipped. Result stays true only when the query
			// returns no row.
			int Lecteur = 1;
			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);

			bool Result = true;
			DataSet ds = db.GetDataSet("SELECT PlageHoraire, Lecteur.[Position] as pos " +
										" FROM GroupePlageLecteur, Lecteur WHERE Groupe = " + Groupe + "" +
											" And Lecteur.Lecteur = GroupePlageLecteur.Lecteur" +
											" And Lecteur.Centrale = " + centrale + "");


			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{
				Result = false;
				Lecteur = int.Parse(ds.Tables[0].Rows[i]["pos"].ToString()) - 1;
				if (Lecteur >= 0)
					ImageFutureSPI[adresse + Lecteur] = byte.Parse(ds.Tables[0].Rows[i]["PlageHoraire"].ToString());
			}

			// When the group has no range on any reader of this central, the first two bytes
			// become 0xff and the readers returned by the second query are set to 0.
			if (Result)
			{
				ImageFutureSPI[adresse] = 0xff;
				ImageFutureSPI[adresse + 1] = 0xff;
				DataSet dsLecteur = db.GetDataSet("SELECT Lecteur.Lecteur, Lecteur.[Position] as pos FROM Lecteur" +
												"   INNER JOIN GroupePlageLecteur ON Lecteur.Lecteur" +
												" = GroupePlageLecteur.Lecteur Where Lecteur.Centrale = " + centrale + " And" +
												" GroupePlageLecteur.Groupe = " + Groupe + "");

				for (int i = 0; i < dsLecteur.Tables[0].Rows.Count; i++)
				{
					Lecteur = int.Parse(dsLecteur.Tables[0].Rows[i]["pos"].ToString()) - 1;
					ImageFutureSPI[adresse + Lecteur] = 0;
				}
			}
		}

		
		
		
		
		
		/// <summary>
		/// Chargement du modèle ascenseur
		/// </summary>
		/// <param name="adresse"></param>
		private void CalculCarteascenseur(int adresse, int Centrale, int Groupe)
		{
			// Clears 6 bytes, which is three per reader for positions 1 and 2. For each lift card
			// row it then writes at ad + (position - 1) * 3 the low byte of the output pool number
			// and the 16-bit Tempo, high byte first; Tempo 300 gives 0x01 then 0x2C. A reader
			// unknown to CalculPLecteur yields position -1 and is skipped.
			int Position = 0;
			int ad = adresse;
			for (int i = 0; i < 6; i++)
			{
				ImageFutureSPI[ad + i] = 0;
			}

			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);

			string StrSql = "Select l.[Position] as pos,M.CarteIO as CarteIO, M.CodeSortie as Sorties, M.Lecteur as Lecteur,  P.Adresse as Adresse, P.PoolSorties as PoolSorties, M.TempoCarte as Tempo " +
					" From ModeleCarteAscenseur as M, PoolSorties as P, Lecteur as L where l.lecteur=m.lecteur and " +
					" P.PoolSorties=M.PoolSorties and P.Centrale = " + Centrale + " and M.Groupe = " + Groupe + " Order By M.Lecteur";

			DataSet ds = db.GetDataSet(StrSql);

			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{
				Position = CalculPLecteur(int.Parse(ds.Tables[0].Rows[i]["Lecteur"].ToString()), Centrale) - 1;

				if (Position >= 0)
				{
					int Adresse = int.Parse(ds.Tables[0].Rows[i]["PoolSorties"].ToString());
					ImageFutureSPI[ad + Position * 3] = (byte)Adresse;
					ImageFutureSPI[ad + (Position * 3) + 1] = (byte)(int.Parse(ds.Tables[0].Rows[i]["Tempo"].ToString()) / 256 & 0xff);
					ImageFutureSPI[ad + (Position * 3) + 2] = (byte)(int.Parse(ds.Tables[0].Rows[i]["Tempo"].ToString()) & 0xff);
				}
			}
		}

		/// <summary>
		/// Calcul la position du lecteur
		/// </summary>
		/// <param name="Lecteur"></param>
		/// <returns></returns>
		private int CalculPLecteur(int Lecteur, int Centrale)
		{
			// Returns the reader's Position within this central, or 0 when no row matches; callers
			// subtract 1, so a missing reader becomes -1.
			int ret = 0;
			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			DataSet ds = db.GetDataSet("SELECT * FROM Lecteur WHERE Centrale = " + Centrale + " and Lecteur = " + Lecteur + "");
			if (ds.Tables[0].Rows.Count > 0)
			{
				ret = int.Parse(ds.Tables[0].Rows[0]["Position"].ToString());
			}
			return ret;
		}

		#endregion


		/// <summary>
		///  Ecrire les paramètres d'installation dans la table
		///  Paramètres de la base de données
		/// </summary>
		/// <param name="Paramètre"></param>
		/// <param name="valeur"></param>
		public void EcritureParamInstall(string Paramètre, string valeur)
		{
			// Deleting before inserting keeps one row per parameter name for writes made through
			// this method. Doubled quotes keep a value containing ' inside the SQL literal, and a
			// null is written as an empty string.
			ExecuteAction("DELETE FROM Paramètre WHERE Paramètre = '" + (Paramètre ?? "").Replace("'", "''") + "'");
			ExecuteAction("INSERT INTO Paramètre(Paramètre, valeur) VALUES ('" + (Paramètre ?? "").Replace("'", "''") + "','" + (valeur ?? "").Replace("'", "''") + "')");
		}

		/// <summary>
		///  Charge les paramètres du plateau
		/// </summary>
		/// <param name="Param"></param>
		/// <param name="Défaut"></param>
		/// <returns></returns>
		public int ParamInstall(string Param, int Défaut = 0)
		{
			// Parametre is a shared field that each call overwrites, first with the default and
			// then with the stored value, so it holds the result of the latest call. A missing row
			// returns Défaut; a non-numeric valeur makes int.Parse throw.
			Parametre = Défaut;
			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			DataSet ds = db.GetDataSet("SELECT * FROM Paramètre WHERE Paramètre = '" + (Param ?? "").Replace("'", "''") + "'");

			if (ds.Tables[0].Rows.Count > 0)
			{
				Parametre = int.Parse(ds.Tables[0].Rows[0]["valeur"].ToString());
			}

			return Parametre;
		}

		#region Des fonctions de conversions..


		private int ConvB2DInv(string tmp)
		{
			int DecVal = 0;
			for (int i = 0; i < tmp.Length; i++)
			{
				// The character at index i weighs exp(2, i - 1), so the first character weighs
				// exp(2, -1) = 0, and "0110" gives 1*1 + 1*2 = 3. A character that is not a digit
				// makes int.Parse throw.
				DecVal = DecVal + (int.Parse(tmp.Substring(i, 1)) * exp(2, i - 1));
			}
			return DecVal;
		}

		private int ConvB2DInv2(string tmp)
		{
			int DecVal = 0;
			for (int i = tmp.Length - 1; i >= 0; i--)
			{
				// The character at index i weighs 2 to the power i, so the string is read least
				// significant bit first: "01" gives 2 and "1101" gives 1 + 2 + 8 = 11.
				DecVal = DecVal + (int.Parse(tmp.Substring(i, 1)) * exp(2, i));
			}
			return DecVal;
		}
		/// <summary>
		///  Charge un creneau quelconque
		///  Parmis les 8 en mémoire.
		/// </summary>
		/// <param name="Adresse">Adresse en memoire du tableau a charger</param>
		/// <param name="str">Chaine au format HEXA</param>
		private int ChargementCreneau(int Adresse, string str)
		{
			// str holds one hex digit for each 5-minute step of the day, up to 288 steps. The
			// output is a 40-byte table of up to 10 intervals, each made of 4 BCD bytes: start
			// hour, start minute, end hour, end minute. The return value is Adresse + 40 however
			// many intervals were found.
			int Bit = 0;
			int AutreBit = 0;
			int AdresseTest = Adresse;
			int[] Creneau = new int[288];
			int Intervalles = 0;

			//'si chaine vide alors range aucun crani 
			if (str == "") return Adresse + 40;

			for (int i = 0; i < str.Length; i++)
			{
				// A string longer than 288 characters overruns Creneau and throws.
				Creneau[i] = int.Parse(str.Substring(i, 1), System.Globalization.NumberStyles.HexNumber);
			}

			// Bit holds the previous step's value and starts at 0. A rise writes a start time; a
			// fall writes an end time and counts one interval. With steps 96 to 107 set, the rise
			// at 96 writes 0x08 0x00 and the fall at 108 writes 0x09 0x00, then 9 empty intervals
			// are padded.
			for (int i = 0; i < 287; i++)
			{
				AutreBit = Creneau[i];
				if (Bit < AutreBit)
				{
					ImageFutureSPI[AdresseTest++] = BinVersBCD((byte)ConvPasVersHeure(i).Hour);
					ImageFutureSPI[AdresseTest++] = BinVersBCD((byte)ConvPasVersHeure(i).Minute);
				}
				else if (Bit > AutreBit)
				{
					ImageFutureSPI[AdresseTest++] = BinVersBCD((byte)ConvPasVersHeure(i).Hour);
					ImageFutureSPI[AdresseTest++] = BinVersBCD((byte)ConvPasVersHeure(i).Minute);
					Intervalles++;
				}
				Bit = AutreBit;

				// Stopping after the tenth closed interval keeps the table within its 40 bytes.
				if (Intervalles >= 10) break;
			}

			// A slot still open after step 286 is closed at 23:59; step 287 itself is never read.
			if (Bit == 1)
			{
				ImageFutureSPI[AdresseTest++] = BinVersBCD(23);
				ImageFutureSPI[AdresseTest++] = BinVersBCD(59);
				Intervalles++;
			}

			// Each missing interval is padded with 4 zero bytes, so the table is 40 bytes long
			// when the cursor is returned.
			for (; Intervalles < 10; Intervalles++)
			{
				ImageFutureSPI[AdresseTest++] = 0;
				ImageFutureSPI[AdresseTest++] = 0;
				ImageFutureSPI[AdresseTest++] = 0;
				ImageFutureSPI[AdresseTest++] = 0;
			}

			return Adresse + 40;

		}

		private byte BinVersBCD(byte Octet)
		{
			// Packs two decimal digits into one byte: 59 gives 5*16 + 9 = 0x59. Values 0 to 99 map
			// this way.
			return (byte)((Octet / 10 * 16) + (Octet % 10));
		}

		private DateTime ConvPasVersHeure(int ToConv)
		{
			// Each step is 5 minutes: step 108 gives 9:00 and step 286 gives 23:50. Today's date
			// only carries the time, since callers read just Hour and Minute.
			int H = ToConv / 12;
			int M = (ToConv % 12) * 5;
			DateTime dt = DateTime.Now;
			return new DateTime(dt.Year, DateTime.Now.Month, DateTime.Now.Day, H, M, 0);
		}
		/// <summary>
		/// Chargement des périodes
		/// </summary>
		/// <param name="Adresse"></param>
		/// <param name="str"></param>
		/// <param name="Renouvelable"></param>
		/// <returns></returns>
		private int ChargementPeriode(int Adresse, string str, int Renouvelable)
		{
			// Writes 8 bytes: three from hex pairs in characters 0–5, then Renouvelable, then
			// three from characters 6–11, then 0xff, so str needs at least 12 hex characters.
			// Since Adresse += 1 runs before each write, start 100 fills bytes 100 to 107 and
			// returns 108.
			ImageFutureSPI[Adresse] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
			ImageFutureSPI[Adresse += 1] = byte.Parse(str.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
			ImageFutureSPI[Adresse += 1] = byte.Parse(str.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
			ImageFutureSPI[Adresse += 1] = (byte)Renouvelable;
			ImageFutureSPI[Adresse += 1] = byte.Parse(str.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
			ImageFutureSPI[Adresse += 1] = byte.Parse(str.Substring(8, 2), System.Globalization.NumberStyles.HexNumber);
			ImageFutureSPI[Adresse += 1] = byte.Parse(str.Substring(10, 2), System.Globalization.NumberStyles.HexNumber);
			ImageFutureSPI[Adresse += 1] = 0xff;
			return Adresse += 1;
		}

		private byte NombreCartesIO()
		{
			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			// Counts the IO cards in mode 0 across all centrals; byte.Parse throws if the count is
			// above 255.
			return byte.Parse(db.ExecuteScalar("Select count(CarteIO) As Nombre From CarteIO Where Mode = 0").ToString());
		}

		private int AdresseCartesEntrees(int Centrale)
		{
			int Adresse = 0;
			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			DataSet ds = db.GetDataSet("Select Adresse From CarteEntrées Where Centrale = " + Centrale + " Order By Adresse");
			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{
				// Each card address n sets bit n - 1, so addresses 1 and 3 give 1 | 4 = 5. Address
				// 0 adds nothing because exp(2, -1) is 0, and a repeated address leaves the mask
				// unchanged.
				Adresse = Adresse | exp(2, int.Parse(ds.Tables[0].Rows[i]["Adresse"].ToString()) - 1);
			}

			return Adresse;
		}
		/// <summary>
		///  TypeLecteur
		/// </summary>
		/// <param name="Lecteur">numero du lecteur</param>
		/// <param name="Adresse">Address en mémoire</param>
		private void ChargementTypeLecteur(int Centrale, int Lecteur, int Adresse)
		{
			
			// Fixed image offset for the site code and distributor bytes; these are written there
			// whatever Adresse is.
			int stdtmp = 65084;

			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);

			DataSet ds = db.GetDataSet("SELECT * FROM TypeLecteurCentrale WHERE Centrale = " + Centrale + " ORDER BY [position]");

			try
			{
				// Writes 12 consecutive bytes per reader type row in position order, so three rows
				// fill 36 bytes. A null cell or a value outside 0–255 throws into the catch, which
				// leaves earlier rows written and the fixed-offset bytes unwritten.
				for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
				{
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["NombreBit"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexBitDebutCodeSite"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexBitFinCodeSite"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexDebutCodeDistributeur"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexFinCodeDistributeur"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexBitDebutNumeroBadge"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexBitFinNumeroBadge"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["Parite"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexBitDébutParité1"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexBitFinParité1"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexBitDébutParité2"].ToString());
					ImageFutureSPI[Adresse++] = byte.Parse(ds.Tables[0].Rows[i]["IndexBitFinParité2"].ToString());
				}

				int CodesiteBio = GetCodeSite();

				// Stores a 16-bit value high byte first, so 0x1234 becomes 0x12 then 0x34; bits
				// above 16 are dropped.
				ImageFutureSPI[stdtmp] = (byte)(CodesiteBio / 256 & 0xff);
				ImageFutureSPI[stdtmp + 1] = (byte)(CodesiteBio & 0xff);

				// ParamInstall also overwrites the shared Parametre field.
				int Distributeur = ParamInstall("CodeDistributeurBioVein", 0);

				ImageFutureSPI[stdtmp + 2] = (byte)(Distributeur / 256 & 0xff);
				ImageFutureSPI[stdtmp + 3] = (byte)(Distributeur & 0xff);

			}
			catch (Exception ex)
			{
				TraceErreur.TracerErreur(ex);
			}

		}

		/// <summary>
		///  charge les profils lecteurs
		/// </summary>
		/// <param name="Lecteur"></param>
		/// <param name="adresse"></param>
		/// <param name="versionCentrale"></param>
		private void ChargementProfilsLecteur(int Lecteur, int adresse, int versionCentrale, bool EstC1P2FX)
		{
			// Builds a 16-bit flag word for each profile row: ModeAPB in the low bits, single
			// flags from 4 to 4096, GestionAccompagnateur times 512, and 32768 added to every
			// word. With ModeAPB 1, TestAPB true, TestStockPlaque true, the rest false and
			// GestionAccompagnateur 0, the word is 1 + 128 + 32768 = 0x8081.
			int Mot = 0;

			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			DataSet ds = db.GetDataSet("SELECT * FROM ProfilLecteur WHERE Lecteur = " + Lecteur + " Order By [Position]");

			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{
				Mot = int.Parse(ds.Tables[0].Rows[i]["ModeAPB"].ToString());
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestNombrePassage"].ToString())) ? 4 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["CompteNombrePassage"].ToString())) ? 8 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["AutoriseBadgeSansCode"].ToString())) ? 16 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestInterdictionGroupe"].ToString())) ? 32 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestPlageBadge"].ToString())) ? 64 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestAPB"].ToString())) ? 128 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestBadgeAlarme"].ToString())) ? 256 : 0);
				Mot = Mot + (int.Parse(ds.Tables[0].Rows[i]["GestionAccompagnateur"].ToString()) * 512);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestValiditéGroupe"].ToString())) ? 2048 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestDelaiTransit"].ToString())) ? 4096 : 0);

				// For version 34 with EstC1P2FX, TestDateValidite goes to 16384 and
				// TestStockPlaque is not read. Otherwise TestDateValidite goes to 8192, and 16384
				// is added when TestStockPlaque is false.
				if ((versionCentrale == 34) && (EstC1P2FX != false))
				{
					Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestDateValidite"].ToString())) ? 16384 : 0);
				}
				else if (EstC1P2FX)
				{
					Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestDateValidite"].ToString())) ? 8192 : 0);
					Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestStockPlaque"].ToString())) ? 0 : 16384);
				}
				else
				{	
					Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestDateValidite"].ToString())) ? 8192 : 0);
					Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestStockPlaque"].ToString())) ? 0 : 16384);
				}			


				Mot = Mot + 32768;

				// Each profile position takes 3 bytes starting 23 bytes after adresse: word high
				// byte, word low byte, PlageAccesLibre. Position 2 fills adresse + 26 to 28.
				int pos = (int.Parse(ds.Tables[0].Rows[i]["Position"].ToString()) - 1) * 3;

				ImageFutureSPI[adresse + 23 + pos] = (byte)(Mot / 256 & 0xff);
				ImageFutureSPI[adresse + 24 + pos] = (byte)(Mot & 0xff);
				ImageFutureSPI[adresse + 25 + pos] = byte.Parse(ds.Tables[0].Rows[i]["PlageAccesLibre"].ToString());

			}
		}

		/// <summary>
		/// Builds the same word as the non-version-34 path of ChargementProfilsLecteur, but the
		/// 3-byte records start at adresse + 1 instead of adresse + 23.
		/// </summary>
		private void ChargementProfilsLecteurC4PlusFX(int Lecteur, int adresse)
		{
			int Mot = 0;
			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			DataSet ds = db.GetDataSet("SELECT * FROM ProfilLecteur WHERE Lecteur = " + Lecteur + " Order By [Position]");

			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{
				Mot = int.Parse(ds.Tables[0].Rows[i]["ModeAPB"].ToString());
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestNombrePassage"].ToString())) ? 4 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["CompteNombrePassage"].ToString())) ? 8 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["AutoriseBadgeSansCode"].ToString())) ? 16 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestInterdictionGroupe"].ToString())) ? 32 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestPlageBadge"].ToString())) ? 64 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestAPB"].ToString())) ? 128 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestBadgeAlarme"].ToString())) ? 256 : 0);
				Mot = Mot + (int.Parse(ds.Tables[0].Rows[i]["GestionAccompagnateur"].ToString()) * 512);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestValiditéGroupe"].ToString())) ? 2048 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestDelaiTransit"].ToString())) ? 4096 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestDateValidite"].ToString())) ? 8192 : 0);
				Mot = Mot + ((bool.Parse(ds.Tables[0].Rows[i]["TestStockPlaque"].ToString())) ? 0 : 16384);
				Mot = Mot + 32768;

				int pos = (int.Parse(ds.Tables[0].Rows[i]["Position"].ToString()) - 1) * 3;

				ImageFutureSPI[adresse + 1 + pos] = (byte)(Mot / 256 & 0xff);
				ImageFutureSPI[adresse + 2 + pos] = (byte)(Mot & 0xff);
				ImageFutureSPI[adresse + 3 + pos] = byte.Parse(ds.Tables[0].Rows[i]["PlageAccesLibre"].ToString());

			}
		}
		/// <summary>
		///  Fonction Automatisme Online
		///  permet de lancer des fonctions télécommande à distaance
		///  en fonction d'evenements
		/// </summary> 
		/// <param name="typeEvt"></param>
		/// <param name="Lecteur"></param>
		public void AutoOnlin(int typeEvt, int Lecteur, long Badge)
		{
			// Tests every AutomatismeOnLine row against the event with TestConditionEvt. A match
			// runs ExecuteAutomatisme and then logs an event of type 42, with the automation
			// number in the Badge column and 0 for central and reader. The condition test sits
			// outside the try, so an exception there ends the loop.
			int AutomatismeOnline = 0;
			DataAccess.DataAccess db;
			db = DataProvider.GetDataAccess(connectionString, providerName);
			DataSet ds = db.GetDataSet("SELECT * FROM AutomatismeOnLine");

			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{
				AutomatismeOnline = int.Parse(ds.Tables[0].Rows[i]["AutomatismeOnLine"].ToString());

				if (TestConditionEvt(AutomatismeOnline, typeEvt, Lecteur, Badge, ds.Tables[0].Rows[i]["ChaineCondition"].ToString()) == true)
				{
					try
					{
						ExecuteAutomatisme(AutomatismeOnline, ds.Tables[0].Rows[i]["ChaineAction"].ToString(), 0, Badge);

						// Dates are written as #...# literals built from yyyy/MM/dd and the
						// current culture's "T" long time pattern.
						ExecuteAction("INSERT INTO evènement(DateEvt, Badge, Centrale, Lecteur, TypeEvènement, Heure)" +
										" VALUES (#" +
										System.DateTime.Now.ToString("yyyy/MM/dd") + " " +
										System.DateTime.Now.ToString("T") + "#," +
										ds.Tables[0].Rows[i]["AutomatismeOnLine"].ToString() +
										",0,0,42,#" +
										System.DateTime.Now.ToString("T") + "#)");
					}
					catch (Exception ex)
					{
						TraceErreur.TracerErreur(ex);
					}
					finally
					{
						// The finally block sets Execution to -1 even when the automation or its
						// logging failed.
						ExecuteAction("UPDATE AutomatismeOnLine SET Execution=-1 WHERE AutomatismeOnLine=" + ds.Tables[0].Rows[i]["AutomatismeOnLine"].ToString());
					}

				}

			}
		}
		#endregion		
	}
}
