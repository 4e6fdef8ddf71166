/*
 * Evaluates automation conditions stored as byte strings and runs the matching byte-encoded action
 * lists against the access-control database. Both condition testers split a string into fixed-size
 * records (9 bytes when the length is a multiple of 9, otherwise 11). Each record has a type byte,
 * a 16-bit profil and multi-byte equipement and condition values. The result of each term is
 * folded into one boolean through CalculOpération, using the most recent operator byte.
 * AutoOnlineHoraire reads every AutomatismeOnLine row, tests it with TestConditionHeure and calls
 * ExecuteAutomatisme with either the action or the contrary action, using the Execution column as
 * a latch so each transition runs once. ExecuteAutomatisme writes updates and queued AutoCommande
 * rows, raises the output and opening events, and can call itself for chained automations.
 */
using System;
using System.Data;
using System.Runtime.CompilerServices;

namespace MappingServiceBdd
{
	public partial class Mappage
	{
		#region Events

        //évènement commande sortie
        public event Mappage.SortieEventHandler onAjoutSortie
        {
            // MethodImplOptions.Synchronized on an instance accessor locks the Mappage instance,
            // so concurrent subscriptions and removals, which each replace the delegate held in
            // sortieHandler, cannot overwrite one another.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.sortieHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.sortieHandler -= value;
            }
        }
        #endregion

        /// <summary>
        /// Returns the value of an event-triggered condition for the given event type, reader and
        /// badge. Each term is evaluated by an Etat...Correspondant or TestPlageActivite helper.
        /// The first term sets ret and each following one is combined with it. Any exception,
        /// including an index past the end of the byte array or an invalid date, is traced and
        /// yields false.
        /// </summary>
        private bool TestConditionEvt(int IndexAuto, int typeEvt, int Lecteur, long Badge, string ChaineCondition)
		{
			bool ret = false;
			// Nothing in this method sets b_Vide, so the final test depends on ExistePositif
			// alone.
			bool b_Vide = false;
			bool premierOperande = true;
			int profil = 0;
			long equipement = 0;
			long condition = 0;
			int operation = 0;
			// Set only by Vide (1 and 129), AUTO (16) and event (193) terms; a condition made only
			// of other term types returns false.
			bool ExistePositif = false;
			byte[] nuplet = System.Text.Encoding.Default.GetBytes(ChaineCondition);
			try
			{
				for(int i=0; i < nuplet.Length; i++)
				{
					// The record layout is chosen from the whole string length. A multiple of 9
					// means 9-byte records with a 24-bit big-endian equipement (bytes 3-5) and
					// condition (bytes 6-8). Otherwise records take 11 bytes with a 32-bit
					// equipement (bytes 3-6). Fields are decoded before the type byte is checked,
					// so they are also read at operator bytes.
					if(nuplet.Length % 9 == 0)
					{
	                    // profil is big-endian in bytes 1 and 2: bytes 0x01, 0x02 give 2 + 1*256 =
	                    // 258.
	                    profil = nuplet[i+2] + nuplet[i+1] * 256;
						equipement = nuplet[i+5] + nuplet[i+4] * 256 + nuplet[i+3]*65536;
						condition = nuplet[i+8] + nuplet[i+7] * 256 + nuplet[i+6]*65536;
					}
					else
					{
						profil = nuplet[i+2] + nuplet[i+1] * 256;
						// The multiplication by 16777216 overflows int when the byte is 128 or
						// more; masking with the uint literal 0xFFFFFFFF widens to long and keeps
						// the 32-bit unsigned value, so byte 0x80 gives 2147483648 rather than a
						// negative number.
						equipement = (nuplet[i+6] & 0xFF) + ((nuplet[i+5] * 256) & 0xFFFF) + ((nuplet[i+4] * 65536) & 0xFFFFFF) + ((nuplet[i+3] * 16777216) & 0xFFFFFFFF);
						// A 10-byte string holds a record whose condition has only three bytes
						// (7-9); longer strings read a 32-bit condition from bytes 7-10.
						if(nuplet.Length >= 11)
							condition = (nuplet[i+10] & 0xFF) + ((nuplet[i+9] * 256) & 0xFFFF) + ((nuplet[i+8] * 65536) & 0xFFFFFF) + ((nuplet[i+7] * 16777216) & 0xFFFFFFFF);
						else if(nuplet.Length == 10)
							condition = nuplet[i+9] + nuplet[i+8] * 256 + nuplet[i+7]*65536;
					}

					// Bytes 61, 62 and 63 are single-byte operators: they are stored for the next
					// term and the loop advances by one byte, while terms skip their whole record.
					if(nuplet[i] == 61 || nuplet[i] == 62|| nuplet[i] == 63)
					{
						operation = nuplet[i];
					}
					else
					{
						switch(nuplet[i])
						{
							case 1:		//"Vide"
							case 129://Vide Inversée
								ExistePositif = true;
								// The first term initialises ret; later terms combine with it
								// using the last operator seen, which is still 0 if none came
								// before.
								if(premierOperande)
									ret = EtatEvtCorrespondant(typeEvt,Lecteur,Badge,nuplet[i],profil,equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatEvtCorrespondant(typeEvt,Lecteur,Badge,nuplet[i],profil,equipement,condition));
								break;
							case 2:		//PlageActivite
								if(premierOperande)
									ret = TestPlageActivite(equipement,condition);
								else
									ret = CalculOpération(operation,ret,TestPlageActivite(equipement,condition));
								break;
							case 3:		//Badge
								if(premierOperande)
									ret = EtatBadgeCorrespondant(equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatBadgeCorrespondant(equipement,condition));
								break;
							case 4:		//Groupe
								if(premierOperande)
									ret = EtatGroupeCorrespondant(equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatGroupeCorrespondant(equipement,condition));
								break;
							case 5:		//Compteur
								if(premierOperande)
									ret = EtatCompteurCorrespondant(profil,condition,equipement);
								else
									ret = CalculOpération(operation,ret,EtatCompteurCorrespondant(profil,condition,equipement));
								break;
							case 6:		//Zone
								if(premierOperande)
									ret = EtatZoneCorrespondant(profil,equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatZoneCorrespondant(profil,equipement,condition));
								break;
							case 7:		//Lecteur
								if(premierOperande)
									ret = EtatLecteurCorrespondant(equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatLecteurCorrespondant(equipement,condition));
								break;
							case 8:		//Date
								// Bytes 3, 4 and 5 hold day, month and year offset from 2000; an
								// out-of-range value such as a month byte of 13 makes the
								// constructor throw, and the catch turns the whole condition
								// false.
								DateTime dat = new DateTime(nuplet[i + 5] + 2000, nuplet[i + 4], nuplet[i + 3]);
								if(premierOperande)
									ret = EtatDateCorrespondant(dat,condition);
								else
									ret = CalculOpération(operation,ret,EtatDateCorrespondant(dat,condition));
								break;
							case 9:		//CompteurGlobal
								if(premierOperande)
									ret = EtatCompteurGlobalCorrespondant(profil,condition,equipement);
								else
									ret = CalculOpération(operation,ret,EtatCompteurGlobalCorrespondant(profil,condition,equipement));
								break;
							case 10:	//Heure
								if(premierOperande)
									ret = EtatHeureCorrespondant(nuplet[i + 3], nuplet[i + 4], condition);
								else
									ret = CalculOpération(operation, ret, EtatHeureCorrespondant(nuplet[i + 3], nuplet[i + 4], condition));
								break;
							case 16:	//AUTO
								ExistePositif = true;
								if(premierOperande)
									ret = EtatAutoCorrespondant(equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatAutoCorrespondant(equipement,condition));
								break;
							case 193:	//EVENTEMENT
								ExistePositif = true;
								if(premierOperande)
									ret = EtatEvtCorrespondant(typeEvt,Lecteur,Badge,nuplet[i],profil,equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatEvtCorrespondant(typeEvt,Lecteur,Badge,nuplet[i],profil,equipement,condition));
								break;

						}
						// Cleared after any non-operator byte, including unknown type codes that
						// match no case, so an unknown first record leaves ret false for the next
						// term to combine with.
						premierOperande = false;
						// Adding 8 or 10 plus the loop's own increment moves i to the next record,
						// 9 or 11 bytes on.
						if(nuplet.Length % 9 == 0)
							i = i + 8;
						else
							i = i + 10;
					}
				}
				if(b_Vide || ExistePositif)
					return ret;
				else
					return false;
			}
			catch(Exception exe)
			{
				TracageErreurs.TraceErreur.TracerErreur(exe);
				return false;
			}
		}
		/// <summary>
		/// Same parsing as TestConditionEvt but for time-driven evaluation with no event context:
		/// Vide and event terms contribute false, zone presence and absence terms are added, and
		/// the result is returned without the ExistePositif check.
		/// </summary>
		private bool TestConditionHeure(int IndexAuto, string ChaineCondition)
		{
			bool ret = false;
			bool premierOperande = true;
			int profil = 0;
			long equipement = 0;
			long condition = 0;
			int operation = 0;
			bool ExistePositif = false;
			byte[] nuplet = System.Text.Encoding.Default.GetBytes(ChaineCondition);
			try
			{
				for(int i=0; i < nuplet.Length; i++)
				{
					if(nuplet.Length % 9 == 0)
					{
						profil = nuplet[i+2] + nuplet[i+1] * 256;
						equipement = nuplet[i+5] + nuplet[i+4] * 256 + nuplet[i+3]*65536;
						condition = nuplet[i+8] + nuplet[i+7] * 256 + nuplet[i+6]*65536;
					}
					else
					{
						profil = nuplet[i+2] + nuplet[i+1] * 256;
						equipement = (nuplet[i+6] & 0xFF) + ((nuplet[i+5] * 256) & 0xFFFF) + ((nuplet[i+4] * 65536) & 0xFFFFFF) + ((nuplet[i+3] * 16777216) & 0xFFFFFFFF);
						// This 32-bit condition is summed in int arithmetic without masks, so a
						// top byte of 128 or more makes the value negative.
						if(nuplet.Length >= 11)
							condition = nuplet[i+10] + nuplet[i+9] * 256 + nuplet[i+8] * 65536 + nuplet[i+7] * 16777216;
						else if(nuplet.Length == 10)
							condition = nuplet[i+9] + nuplet[i+8] * 256 + nuplet[i+7]*65536;
					}
					if(nuplet[i] == 61 || nuplet[i] == 62 || nuplet[i] == 63)
					{
						operation = nuplet[i];
					}
					else
					{
						switch(nuplet[i])
						{
							case 1:		//"Vide"
							case 129://Vide Inversée
								// Vide terms cannot hold outside an event, so they feed false into
								// the combination even when they come first, using whatever
								// operator value is current.
								ret = CalculOpération(operation,ret,false);
								break;
							case 2:		//PlageActivite
								if(premierOperande)
									ret = TestPlageActivite(equipement,condition);
								else
									ret = CalculOpération(operation,ret,TestPlageActivite(equipement,condition));
								break;
							case 3:		//Badge
								if(premierOperande)
									ret = EtatBadgeCorrespondant(equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatBadgeCorrespondant(equipement,condition));
								break;
							case 4:		//Groupe
								if(premierOperande)
									ret = EtatGroupeCorrespondant(equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatGroupeCorrespondant(equipement,condition));
								break;
							case 5:		//Compteur
								if(premierOperande)
									ret = EtatCompteurCorrespondant(profil,condition,equipement);
								else
									ret = CalculOpération(operation,ret,EtatCompteurCorrespondant(profil,condition,equipement));
								break;
							case 6:		//Zone
								if(premierOperande)
									ret = EtatZoneCorrespondant(profil,equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatZoneCorrespondant(profil,equipement,condition));
								break;
							case 7:		//Lecteur
								if(premierOperande)
									ret = EtatLecteurCorrespondant(equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatLecteurCorrespondant(equipement,condition));
								break;
							case 8:		//Date
								DateTime dat = new DateTime(nuplet[i + 5] + 2000, nuplet[i + 4], nuplet[i + 3]);
								if(premierOperande)
									ret = EtatDateCorrespondant(dat,condition);
								else
									ret = CalculOpération(operation,ret,EtatDateCorrespondant(dat,condition));
								break;
							case 9:		//CompteurGlobal
								if(premierOperande)
									ret = EtatCompteurGlobalCorrespondant(profil,condition,equipement);
								else
									ret = CalculOpération(operation,ret,EtatCompteurGlobalCorrespondant(profil,condition,equipement));
								break;
							case 10:	//Heure
								if(premierOperande)
									ret = EtatHeureCorrespondant(nuplet[i + 3], nuplet[i + 4], condition);
								else
									ret = CalculOpération(operation, ret, EtatHeureCorrespondant(nuplet[i + 3], nuplet[i + 4], condition));
								break;
							case 11:	//Presence Zone
								// Terms 11 and 12 share one helper; the boolean selects presence
								// (true) or absence (false), with profil, condition and equipement
								// passed alongside.
								if(premierOperande)
									ret = EtatPresenceZoneCorrespondant(profil, true, condition, equipement);
								else
									ret = CalculOpération(operation, ret, EtatPresenceZoneCorrespondant(profil, true, condition, equipement));
								break;
							case 12:	//Absence Zone
								if(premierOperande)
									ret = EtatPresenceZoneCorrespondant(profil, false, condition, equipement);
								else
									ret = CalculOpération(operation, ret, EtatPresenceZoneCorrespondant(profil, false, condition, equipement));
								break;
							case 16:	//AUTO
								if(premierOperande)
									ret = EtatAutoCorrespondant(equipement,condition);
								else
									ret = CalculOpération(operation,ret,EtatAutoCorrespondant(equipement,condition));
								break;
							case 193:	//EVENTEMENT
								ExistePositif = true;
								// Event terms likewise contribute false to the combination.
								ret = CalculOpération(operation,ret,false);
								break;

						}
						premierOperande = false;
						if(nuplet.Length % 9 == 0)
							i = i + 8;
						else
							i = i + 10;
					}
				}
				return ret;
			}
			catch(Exception exe)
			{
				TracageErreurs.TraceErreur.TracerErreur(exe);
				return false;
			}
		}
		/// <summary>
		/// Returns the ChaineAction of the AutomatismeOnLine row whose key is numAuto, as text from
		/// ExecuteScalar.
		/// </summary>
		public string GetChaineAction(int numAuto)
		{
			string sreq = "SELECT ChaineAction FROM AutomatismeOnLine WHERE AutomatismeOnLine=" + numAuto;
			DataAccess.DataAccess da = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			return da.ExecuteScalar(sreq).ToString();
		}
		/// <summary>
		/// Polls all online automations. A true condition with Execution false runs ChaineAction
		/// and logs event type 42. A false condition with Execution true runs ChaineActionContraire
		/// and logs type 43. Row values are parsed outside the try blocks, so a malformed row
		/// throws out of the method and the rows after it are not processed.
		/// </summary>
		public void AutoOnlineHoraire()
		{
			// ChaineActioncontraire is read later as ChaineActionContraire; DataRow lookup by
			// column name falls back to a case-insensitive match, so both spellings reach the same
			// column.
			string sreq = "SELECT AutomatismeOnLine, Execution, ChaineCondition, ChaineAction, ChaineActioncontraire FROM AutomatismeOnLine";
			DataAccess.DataAccess da = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			DataTable dt = da.GetDataSet(sreq).Tables[0];
			foreach(DataRow dRow in dt.Rows)
			{
					if(TestConditionHeure(int.Parse(dRow["AutomatismeOnLine"].ToString()),dRow["ChaineCondition"].ToString()))
					{
						// bool.Parse accepts only True/False text, which is what a boolean column
						// value gives through ToString.
						if(!bool.Parse(dRow["Execution"].ToString()))
						{
							try
							{
								// Recursion 0 and badge 0: a scheduled run has no current badge,
								// so badge actions with equipement 0 act on badge number 0.
								ExecuteAutomatisme(int.Parse(dRow["AutomatismeOnLine"].ToString()), dRow["ChaineAction"].ToString(),0,0);
								// The automation number is written into the Badge column so the
								// log line identifies which automation ran; the #-delimited date
								// literal is built from the current date and the culture's long
								// time pattern.
								ExecuteAction("INSERT INTO evènement(DateEvt, Badge, Centrale, Lecteur, TypeEvènement, Heure) " +
									"VALUES (#" + System.DateTime.Now.ToString("yyyy/MM/dd") + " " + System.DateTime.Now.ToString("T") + "#," + int.Parse(dRow["AutomatismeOnLine"].ToString()) + ",0,0,42,#" + System.DateTime.Now.ToString("T") + "#)");
							}
							catch(Exception exe)
							{
								TracageErreurs.TraceErreur.TracerErreur(exe);
							}
							finally
							{
								// In finally, so the latch is set even when the action fails; the
								// row is not run again until its condition turns false and the
								// contrary action resets Execution.
								ExecuteAction("UPDATE AutomatismeOnLine SET Execution=-1 WHERE AutomatismeOnLine=" + dRow["AutomatismeOnLine"].ToString());
							}
						}
					}
					else if(bool.Parse(dRow["Execution"].ToString()))
					{
						try
						{
							ExecuteAutomatisme(int.Parse(dRow["AutomatismeOnLine"].ToString()), dRow["ChaineActionContraire"].ToString(),0,0);
							// Reset only after the contrary action succeeds; if it throws,
							// Execution stays set and the contrary action is attempted again on
							// the next poll, while the type 43 event is logged either way.
							ExecuteAction("UPDATE AutomatismeOnLine SET Execution=0 WHERE AutomatismeOnLine=" + dRow["AutomatismeOnLine"].ToString());
						}
						catch(Exception exe)
						{
							TracageErreurs.TraceErreur.TracerErreur(exe);
						}
						finally
						{
							ExecuteAction("INSERT INTO evènement(DateEvt, Badge, Centrale, Lecteur, TypeEvènement, Heure) " +
								"VALUES (#" + System.DateTime.Now.ToString("yyyy/MM/dd") + " " + System.DateTime.Now.ToString("T") + "#," + int.Parse(dRow["AutomatismeOnLine"].ToString()) + ",0,0,43,#" + System.DateTime.Now.ToString("T") + "#)");
						}
					}

			}

		}
		/// <summary>
		/// Runs an action string of fixed records: byte 0 is the action type, bytes 1-2 profil,
		/// then equipement and action. recursion counts nesting through type 15 records, and
		/// BadgeActuel is the triggering badge used by badge actions. No exception is caught here,
		/// so a failure stops the remaining records and reaches the caller.
		/// </summary>
		public void ExecuteAutomatisme(int IndexAuto, string ChaineAction, int recursion, long BadgeActuel)
		{

			int i = 0;
			int profil = 0;
			long equipement = 0;
			int action = 0;
			int Etat = 0;
			int Centrale=0;
			bool Interdit = false;
			int itc=0;
			int longueurChaine = 0;
			
			DataAccess.DataAccess da = DataAccess.DataProvider.GetDataAccess(this.connectionString,this.providerName);

			byte[] nuplet = System.Text.Encoding.Default.GetBytes(ChaineAction);
			// Unlike condition strings, action records are 10 bytes when the length is not a
			// multiple of 9, with a 32-bit equipement in bytes 3-6 and a 24-bit action in bytes
			// 7-9; a 90-byte string is read as ten 9-byte records.
			if (nuplet.Length %9  > 0)
				longueurChaine = 10;
			else
				longueurChaine = 9;

			// A trailing partial record indexes past the array and throws
			// IndexOutOfRangeException.
			for(int indexOctet = 0; indexOctet < nuplet.Length; indexOctet += longueurChaine)
			{
				i++;
				if(longueurChaine == 9)
				{
					profil = nuplet[indexOctet+2] + nuplet[indexOctet+1] * 256;
					equipement = nuplet[indexOctet+5] + nuplet[indexOctet+4] * 256 + nuplet[indexOctet+3]*65536;
					action = nuplet[indexOctet+8] + nuplet[indexOctet+7] * 256 + nuplet[indexOctet+6]*65536;
				}
				else
				{
					profil = nuplet[indexOctet+2] + nuplet[indexOctet+1] * 256;
					equipement = (nuplet[indexOctet+6] & 0xFF) + ((nuplet[indexOctet+5] * 256) & 0xFFFF) + ((nuplet[indexOctet+4] * 65536) & 0xFFFFFF) + ((nuplet[indexOctet+3] * 16777216) & 0xFFFFFFFF);
					action = (nuplet[indexOctet+9] & 0xFF) + ((nuplet[indexOctet+8] * 256) & 0xFFFF) + ((nuplet[indexOctet+7] * 65536) & 0xFFFFFF);
				}

				// Set by actions that change data held by the controllers; after the record, a
				// true value flags the centrales for image rebuild.
				bool COMMANDE_AUTO = false;

				switch(nuplet[indexOctet])
				{
					
					case 1:
						// Values above 2 mean on with a delay: action 7 gives Etat 2 and itc 5,
						// while actions 0, 1 and 2 pass through with itc 0.
						Etat = action;
						if(Etat > 2)
						{
							itc = Etat - 2;
							Etat = 2;
						}
						else
							itc = 0;
						// profil is passed as the centrale number and equipement as the output
						// number.
						AjouterSortie(profil, (int)equipement, Etat, itc);
						break;
					#region équipements
					case 2:		//Lecteur
						COMMANDE_AUTO = false;
						// A reader number with no Lecteur row leaves this record without effect.
						DataSet DTSetEqu = da.GetDataSet("Select Télécommande, TestPlage, TestGroupe, Centrale, [Position] From Lecteur Where Lecteur = " + equipement);
						if(DTSetEqu.Tables[0].Rows.Count > 0)
						{
							//Télécommande sur le lecteur
							if(action < 4)
							{
								// Actions 0-3 set the same mode value on the reader and on all its
								// ProfilLecteur rows.
								ExecuteAction("UPDATE Lecteur SET Télécommande = " + action + " Where Lecteur = " + equipement);
								ExecuteAction("UPDATE ProfilLecteur SET ModeAPB = " + action + " Where Lecteur = " + equipement);
								COMMANDE_AUTO = true;
							}
							else if(action == 4)
							{
								// Action 4 raises the opening event instead of writing to the
								// database, so it requests no image rebuild.
								OuvertureEventArgs e = new OuvertureEventArgs();
								e.Centrale = int.Parse(DTSetEqu.Tables[0].Rows[0]["Centrale"].ToString());
								// Position must parse as a byte (0-255) and is sent as two
								// lowercase hex digits: 10 becomes "0a".
								e.lecteur = byte.Parse(DTSetEqu.Tables[0].Rows[0]["Position"].ToString()).ToString("x02");
								if(ouvertureHandler != null)
									ouvertureHandler(this,e);
							}
							else
							{
								// Actions 5 and 7 store 0 and actions 6 and 8 store -1 in
								// testgroupe and TestPlage; values above 8 match no case and
								// change nothing.
								switch(action)
								{
									case 5:			//Activation du test groupe
										ExecuteAction("UPDATE Lecteur SET testgroupe = 0 Where Lecteur = " + equipement);
										COMMANDE_AUTO = true;
										break;
									case 6:			//Désactivation du test groupe
										ExecuteAction("UPDATE Lecteur SET testgroupe = -1 Where Lecteur = " + equipement);
										COMMANDE_AUTO = true;
										break;
									case 7:			//Activation du test Plage
										ExecuteAction("UPDATE Lecteur SET TestPlage = 0 Where Lecteur = " + equipement);
										COMMANDE_AUTO = true;
										break;
									case 8:			//Désactivation du test Plage
										ExecuteAction("UPDATE Lecteur SET TestPlage = -1 Where Lecteur = " + equipement);
										COMMANDE_AUTO = true;
										break;
								}
							}
						}
						break;
					case 3:		//Groupe
						Interdit = false;
						DataSet dsGroup = da.GetDataSet("Select Interdit From Groupe Where Groupe=" + equipement);
						if(dsGroup.Tables[0].Rows.Count > 0)
						{
							// Action 0 forbids the group, any other value allows it; the bool is
							// concatenated into the SQL as the text True or False.
							if(action == 0)
								Interdit = true;
							else
								Interdit = false;
							ExecuteAction("UPDATE Groupe SET Interdit = " + Interdit + " Where Groupe = " + equipement);
							COMMANDE_AUTO = true;
						}
						break;
					case 4:		//Badge
						int stat = 0;
						long badge = 0;
						if(action != 5)
						{
							// equipement 0 means the badge that triggered the automation.
							if(equipement == 0)
								badge = BadgeActuel;
							else
								badge = equipement;

							DataSet dsbadge = da.GetDataSet("Select Statut From Badge Where Badge = " + badge);
							if(dsbadge.Tables[0].Rows.Count > 0)
							{
								// Action 0 writes Statut 1 and action 1 writes Statut 0.
								if(action == 0)
									stat = 1;
								else
									stat = 0;
								if(action <= 1)
								{
									ExecuteAction("UPDATE Badge SET Statut = " + stat + " Where Badge = " + badge);
								}
								else if(action == 2)
								{
									ExecuteAction("UPDATE ProfilBadge SET Selecteur = 0 Where Badge = " + badge);
								}
								else
								{
									// Actions 3 and above select one profile: every selector is
									// cleared, then IndexProfil = action - 2 gets 5, so action 4
									// selects profile 2.
									ExecuteAction("UPDATE ProfilBadge SET Selecteur = 0 Where Badge = " + badge);
									ExecuteAction("UPDATE ProfilBadge SET Selecteur = 5 Where Badge = " + badge + " and IndexProfil = " + (action-2));
								}
								// Deleting before inserting keeps a single pending type 1 command
								// per badge.
								ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + badge + " AND typeCommande = 1");
								ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + badge + ", 0, 1)");
							}
							// Set even when no Badge row was found.
							COMMANDE_AUTO = true;
						}
						else
						{
							#region démutuellisation
							// Four command bytes: 0x02, high byte, low byte, 0x01. Badge 1234
							// (0x04D2) gives 02 04 D2 01; the byte casts keep only the low 16 bits
							// of the number.
							byte[] commande = new byte[4];
							commande[0] = 0x02;
							commande[3] = 0x01;
							commande[1] = (byte)(BadgeActuel/0x100);
							commande[2] = (byte)(BadgeActuel % 0x100);
							// A badge alone in its series is deleted outright; otherwise it is
							// only marked deleted with statut 3.
							if(estSeulBadgeDansSérie(BadgeActuel))
							{
								int retour = da.ExecuteNonQuery("DELETE FROM badge WHERE badge=" + BadgeActuel);
								// On met a jour la table AutoCommande seulement si le badge a ete effectivement supprime
								if(retour > 0)
								{
									// The command bytes are bound to @commande, as Résa does for the same insert.
									System.Data.Common.DbConnection cnx = providerName.ToUpper() == "SQLSERVER" || providerName.ToUpper() == "SYSTEM.DATA.SQLCLIENT"
										? (System.Data.Common.DbConnection)new System.Data.SqlClient.SqlConnection(connectionString) : new System.Data.OleDb.OleDbConnection(connectionString);
									// The using disposes the connection, closing it after the
									// insert.
									using (cnx)
									{
										System.Data.Common.DbCommand cmd = cnx.CreateCommand();
										// The badge number is concatenated into the text, while
										// the command bytes go through the parameter after being
										// turned back into a string with the default encoding.
										cmd.CommandText = "INSERT INTO CommandeCentrale(typeCommande, Badge, NombreBadge, IndexBadge, Centrale, Commande) VALUES (2," +
										BadgeActuel + ", 1, 0, 0, @commande)";
										System.Data.Common.DbParameter param = cmd.CreateParameter();
										param.ParameterName = "@commande";
										param.Value = System.Text.Encoding.Default.GetString(commande);
										cmd.Parameters.Add(param);
										cnx.Open();
										cmd.ExecuteNonQuery();
									}
								}
							}
							else
							{
                                // retour counts updated rows, so a badge number with no row queues
                                // no command.
                                int retour = da.ExecuteNonQuery("UPDATE badge SET supprimé=-1, statut=3 WHERE badge=" + BadgeActuel);
								// On met a jour la table AutoCommande seulement si le badge a ete effectivement supprime
								if(retour > 0)
									ExecuteAction("INSERT INTO AutoCommande(typeCommande, IndexAuto) VALUES(1," + BadgeActuel + ")");
							}
							#endregion

							COMMANDE_AUTO = true;
						}

						break;
					case 5:		//Zone
						// Selects badges whose last reader belongs to zone equipement; an action
						// greater than 0 restricts them to that group number.
						string SQLZone = "Select StatutAPB,Badge From Badge Where DernierLecteur in(Select Lecteur From ZoneLecteur Where [Zone] = " + equipement + ")";
						if(action > 0)
							SQLZone += " And Groupe = " + action;
						DataSet dsZone = da.GetDataSet(SQLZone);
						for(int ligne = 0; ligne < dsZone.Tables[0].Rows.Count; ligne++)
						{
							// Each badge found has its anti-passback status cleared, its pending
							// type 1 command replaced, and a CommandeCom row with CodeOp 6 queued.
							ExecuteAction("UPDATE Badge SET StatutAPB = 0 Where Badge = " + int.Parse(dsZone.Tables[0].Rows[ligne]["Badge"].ToString()));
							ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + int.Parse(dsZone.Tables[0].Rows[ligne]["Badge"].ToString()) + " AND typeCommande = 1");
							// On ajoute une commande ligne COM
							ExecuteAction("INSERT INTO CommandeCom(CodeOp, Commande, Centrale) VALUES ( 6, " + int.Parse(dsZone.Tables[0].Rows[ligne]["Badge"].ToString()) + ", 0)");
							ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + int.Parse(dsZone.Tables[0].Rows[ligne]["Badge"].ToString()) + ", 0, 1)");

							COMMANDE_AUTO = true;
						}
						// Occupation is cleared only when at least one badge was found in the
						// zone.
						if(dsZone.Tables[0].Rows.Count > 0)
						{
							ExecuteAction("UPDATE [Zone] SET Occupation = 0 Where [Zone] = " + equipement);
						}
						break;
					#endregion

					case 6:		//AntiPassBack
						// Types 2 here and 3, 4 and 5 below follow the same replace pattern:
						// delete any pending command of that type for equipement, then insert one
						// with Centrale 0.
						ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + equipement + " AND typeCommande = 2");
						ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + equipement + ", 0, 2)");
						break;
					case 7:		//CompteurGlobal
						int CpG = 0;
						DataSet DTSetcpg = da.GetDataSet("Select Valeur From CompteurGlobal Where CompteurGlobal=" + equipement);
						if(DTSetcpg.Tables[0].Rows.Count > 0)
						{
							// A missing counter row leaves CpG at 0, so an increment writes 1 and
							// a decrement writes 0.
							CpG = int.Parse(DTSetcpg.Tables[0].Rows[0]["valeur"].ToString());
						}

						switch(action)
						{
							#region 0_Remis_à_zéro
							case 0:
								ExecuteAction("UPDATE CompteurGlobal SET valeur = " + 0 + " WHERE CompteurGlobal = " + equipement);
								break;
							#endregion
							#region 0_++
							case 1:
								CpG++;
								// Saturates at seven digits: 9999999 + 1 stays 9999999, and
								// decrementing 0 stays 0. Actions other than 0, 1 and 2 write
								// nothing.
								if(CpG > 9999999)
									CpG = 9999999;

								ExecuteAction("UPDATE CompteurGlobal SET valeur = " + CpG + " WHERE CompteurGlobal = " + equipement);
								break;
							#endregion
							#region 0_--
							case 2:
								CpG--;
								if(CpG < 0)
									CpG = 0;
								ExecuteAction("UPDATE CompteurGlobal SET valeur = " + CpG + " WHERE CompteurGlobal = " + equipement);
								break;
							#endregion
						}
						break;
					case 8:		//Compteur
						int Cpt = 0;
						DataSet DTSetcpt = da.GetDataSet("Select Valeurs From Compteur Where Compteur=" + equipement);
						if(DTSetcpt.Tables[0].Rows.Count > 0)
						{
							Cpt = int.Parse(DTSetcpt.Tables[0].Rows[0]["Valeurs"].ToString());
						}
						
						switch(action)
						{
							#region 0_Remis_à_zéro
							case 0:
								ExecuteAction("UPDATE Compteur SET valeurs = " + 0 + " WHERE Compteur = " + equipement);
								break;
							#endregion
							#region 0_++
							case 1:
								Cpt++;
								if(Cpt > 9999999)
									Cpt = 9999999;

								ExecuteAction("UPDATE Compteur SET valeurs = " + Cpt + " WHERE Compteur = " + equipement);
								break;
							#endregion
							#region 0_--
							case 2:
								Cpt--;
								if(Cpt < 0)
									Cpt = 0;
								ExecuteAction("UPDATE Compteur SET valeurs = " + Cpt + " WHERE Compteur = " + equipement);
								break;
							#endregion
						}
						// Runs for every action value, even one that wrote no new count.
						ExecuteAction("UPDATE Compteur SET Modifier = -1 WHERE Compteur = " + equipement);

						Centrale = 0;
						DataSet DTSetcpt2 = da.GetDataSet("Select Centrale, [Position] From Compteur Where Compteur=" + equipement);
						// Each row returned flags its centrale for image rebuild, one UPDATE per
						// row.
						for(int j = 0; j < DTSetcpt2.Tables[0].Rows.Count; j++)
						{
							Centrale = int.Parse(DTSetcpt2.Tables[0].Rows[j]["Centrale"].ToString());
							ExecuteAction("UPDATE Centrale SET DemandeCréationImage = 1 Where Centrale = " + Centrale);
						}
						break;
					case 9: //mise à jour des compteurs d'accés
						// equipement 0 queues type 7 and equipement 1 queues type 8, both with
						// IndexAuto 0; any other value queues nothing.
						switch(equipement)
						{
							case 0:
								ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES ( " + equipement + ", 0, 7)");
								break;
							case 1:
								ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES ( 0, 0, 8)");
								break;
						}
						break;
					case 10: //mise à jour des compteurs d'accés
						ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES ( " + equipement + ", 0, 8)");
						break;
					case 11:		//Envoi Zone
						ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + equipement + " AND typeCommande = 3");
						ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + equipement + ", 0, 3)");
						break;
					case 12:		//Ouvrir Zone
						ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + equipement + " AND typeCommande = 4");
						ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + equipement + ", 0, 4)");
						break;
					case 13:		//Fermer Zone
						ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + equipement + " AND typeCommande = 5");
						ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + equipement + ", 0, 5)");
						break;
					case 14:		//Allumage Feu Clignotant
						ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + equipement + " AND typeCommande = 6");
						// profil goes into the Centrale column, and the calling automation's
						// number and the action value go into NumAuto and Etat; the delete matches
						// on equipement only, whatever centrale the earlier row had.
						ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande, NumAuto, Etat) VALUES (" + equipement + ", " + profil + ", 6," + IndexAuto + "," + action + ")");
						break;
						#region Automatisme
					case 15:		//Automatisme
						// Caps nesting at 255 levels. recursion is incremented in this local, so
						// each further type 15 record in the same string passes a higher count:
						// two chained records at depth 0 pass 1 then 2.
						if(recursion < 0xFF)
						{
							string sqlAuto = "SELECT * FROM AutomatismeOnLine WHERE AutomatismeOnLine = " + equipement;
							DataSet DTSet = da.GetDataSet(sqlAuto);
							if(DTSet.Tables[0].Rows.Count > 0)
							{
								recursion ++;
								// The chained automation runs with no current badge, and its own
								// condition is not tested.
								ExecuteAutomatisme((int)equipement, DTSet.Tables[0].Rows[0]["ChaineAction"].ToString(), recursion,0);
								// Marks the chained automation as executed and logs event 42 with
								// the caller's IndexAuto rather than the chained number.
								ExecuteAction("UPDATE AutomatismeOnLine SET Execution = -1 WHERE AutomatismeOnLine = " + equipement);
								ExecuteAction("INSERT INTO evènement(DateEvt, Badge, Centrale, Lecteur, TypeEvènement, Heure) " +
									"VALUES (#" + System.DateTime.Now.ToString("yyyy/MM/dd") + " " + System.DateTime.Now.ToString("T") + "#," + IndexAuto + ",0,0,42,#" + System.DateTime.Now.ToString("T") + "#)");
							}
						}
						break;
						#endregion

						#region Automatismes
					case 16:		
						int des = 0;
						// Action 0 writes 0 and any other action writes 1 to DésactiveAuto of
						// Automatisme row equipement.
						if(action == 0)
							des = 0;
						else
							des = 1;
						ExecuteAction("UPDATE Automatisme SET DésactiveAuto = " + des + " WHERE Automatisme = " + equipement );
						COMMANDE_AUTO = true;
						break;
						#endregion

						#region Export
					case 25:
						string ReqExp = "SELECT * FROM Export WHERE Export = " + equipement;
						DataSet DTSetExp = da.GetDataSet(ReqExp);
						// The export runs only when an Export row with that number exists.
						if(DTSetExp.Tables[0].Rows.Count > 0)
						{
							Exportation.ExportELDEVEX aExport = new Exportation.ExportELDEVEX();
							aExport.Exporter((int)equipement);
						}
						break;
						#endregion
				}
				// The update has no WHERE clause, so every centrale is flagged, once per record
				// that set COMMANDE_AUTO.
				if(COMMANDE_AUTO)
                    ExecuteAction("UPDATE centrale SET DemandeCréationImage=1");
			}
		}
		/// <summary>
		/// Packs the parameters into SortieEventArgs and invokes sortieHandler with it, so
		/// subscribers of onAjoutSortie receive the centrale, output, state and delay.
		/// </summary>
		private void AjouterSortie(int Centrale, int Sortie, int Etat, int Tempo)
		{
			SortieEventArgs sortie = new SortieEventArgs();
			sortie.centrale = Centrale;
			sortie.sortie = Sortie;
			sortie.état = Etat;
			sortie.tempo = Tempo;
			sortieHandler(sortie);
		}
	}
}
