/*
 * Builds the configuration byte image for one central unit by reading its database rows and
 * writing them at fixed offsets into the ImageFuture byte array. SetImageCentraleC4PlusBio fills
 * the sections in a set order: unit settings at 48 and 64, reader records from 80, 144-byte
 * schedule blocks from 112 and 2432, holidays at 7056, group flags at 7264, badges from 7376 and
 * display messages from 25568. Each query is followed by its own try/catch, so a parse failure is
 * logged through TraceErreur and abandons the rest of that try block, keeping the bytes already
 * written. The memory mode, reader flag and version read from the Centrale row steer the reader
 * and badge sections, so that row must be read first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Text;
using System.Net.Sockets;
using DataAccess;
using TracageErreurs;

namespace MappingServiceBdd
{
    public partial class Mappage
    {
		/// <summary>
		/// Writes into ImageFuture for the unit numbered Centrale and returns nothing;
		/// ModuleMémoireDetecter is stored as one byte at offset 51. ImageFuture is not cleared as
		/// a whole, so bytes outside the sections written here or passed to InitImage keep their
		/// earlier contents.
		/// </summary>
		public void SetImageCentraleC4PlusBio(int Centrale, int ModuleMémoireDetecter)
		{
			int[] codeSite = new int[16];
			// These defaults stay in force when the Centrale query returns no row; version 0
			// leaves out every field that needs version > 16.
			int version = 0;
			bool estUnLecteur = false;
			int modeMemoire = 0;
				
			// One data-access object serves every query in the method.
			DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString,providerName);
			DataSet dataSetCS = dataAccess.GetDataSet("SELECT CodeSite From CentraleCodeSite Where Centrale = " + Centrale);
			try
			{
				for (int codeSites = 0; codeSites < dataSetCS.Tables[0].Rows.Count; codeSites++)
				{
					if (codeSites >= 16) break;
					codeSite[codeSites] = System.Int32.Parse(dataSetCS.Tables[0].Rows[codeSites]["CodeSite"].ToString());
				}
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}
			int index = 48;

			ParamInstall("CodeDistributeur",0);
						
			DataSet dataSetCentrale = dataAccess.GetDataSet("Select * From Centrale Where Centrale = " + Centrale);
			try
			{
				// With no row for the unit, offsets 48 to 77 are left untouched and the defaults
				// above remain.
				if (dataSetCentrale.Tables[0].Rows.Count > 0)
				{
					modeMemoire  = System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["ModeGestionMémoire"].ToString() );
					estUnLecteur = System.Boolean.Parse(dataSetCentrale.Tables[0].Rows[0]["EstUnLecteur"].ToString() );
					version = int.Parse(dataSetCentrale.Tables[0].Rows[0]["Version"].ToString());


					// Offset 48 holds 1 for a unit flagged EstUnLecteur and 2 otherwise. Offsets
					// 49 to 52 follow with DélaiMessageClignotant, NombreMessageClignotant, the
					// detected module and VitesseMessageDefilant.
					ImageFuture[index] = (byte)(estUnLecteur? 1: 2);

					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["DélaiMessageClignotant"].ToString()));

					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["NombreMessageClignotant"].ToString()));
					ImageFuture[++index] = (byte)ModuleMémoireDetecter;
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["VitesseMessageDefilant"].ToString()));

					// Offsets 53 to 63 are skipped; the fourteen bit-layout columns fill 64 to 77
					// in the order written.
					index = 64;
					// The (byte) casts run unchecked, so a column value above 255 keeps only its
					// low eight bits: 300 becomes 44.
					ImageFuture[index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["NombreBit"].ToString()));

					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitDebutCodeSite"].ToString()));
                    
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitFinCodeSite"].ToString()));
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexDebutCodeDistributeur"].ToString()));
										
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexFinCodeDistributeur"].ToString()));
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitDebutNumeroBadge"].ToString()));
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitFinNumeroBadge"].ToString()));
                    ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["Parite"].ToString()));
										
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitDébutParité1"].ToString()));
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitFinParité1"].ToString()));
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitDébutParité2"].ToString()));
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitFinParité2"].ToString()));
					
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitParite1"].ToString()));
					ImageFuture[++index] = (byte)(System.Int32.Parse(dataSetCentrale.Tables[0].Rows[0]["IndexBitParite2"].ToString()));
				}

				index = 80;

				DataSet dataSetLecteur = dataAccess.GetDataSet("Select * From Lecteur Where Centrale=" + Centrale);
				// Rows come in whatever order the query returns. Index is carried from one row to
				// the next instead of being reset to a fixed stride, so each record's position
				// depends on the length of the records before it.
				for (int lecteur=0; lecteur<dataSetLecteur.Tables[0].Rows.Count; lecteur++)
                {
					// When the unit is itself a reader, both slot bytes are written as 0 and the
					// code is forced to "0", so its length byte becomes 1.
					ImageFuture[index] = (byte)(estUnLecteur?0:System.Int32.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["PlageAccèsLibre"].ToString()));
					ImageFuture[++index] = (byte)(estUnLecteur?0:System.Int32.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["PlageCode"].ToString()));

					String tmpCode = dataSetLecteur.Tables[0].Rows[lecteur]["Code"].ToString();
					if ( estUnLecteur )
						tmpCode = "0" ;
					// In the first record, 80 and 81 hold the two slots. ValeursVersBCD receives
					// the code, width 4 and offset 82, index then moves to 86, and the code length
					// goes to 87.
					index += 1 ;
					ValeursVersBCD ( tmpCode , 4 , index ) ;	
					index += 4 ;
					ImageFuture[++index] = ( byte ) tmpCode.Length ;

					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["TempoCG"].ToString());
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["RessBP"].ToString());
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["RessCP"].ToString());
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["TempoCP"].ToString());
                    
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["RessPB"].ToString());
                    
					int delaisaisie = Int32.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["DélaiSaisie"].ToString());
					// A zero in the database is replaced by a default: 15 for DélaiSaisie, 5 for
					// DélaiBlocage and, below, 1 for NombreEssais.
					ImageFuture[++index] = (byte)(delaisaisie==0?15:delaisaisie);

					int delaibloque = Int32.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["DélaiBlocage"].ToString());
					ImageFuture[++index] = (byte)(delaibloque==0?5:delaibloque);

					int nombreessai = Int32.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["NombreEssais"].ToString());
					ImageFuture[++index] = (byte)(nombreessai==0?1:nombreessai);

					// Bit 7 is always set. Bit 3 is set when the NombreEssais column is not 0,
					// bit 2 from ReagitPassage, and the low two bits from Télécommande
					// modulo 4. For example, ReagitPassage true with Télécommande 6 gives 128+4+2
					// = 134. The same column also feeds the attempts byte above as an integer.
					int typetelecommande = 128 + (System.Int32.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["NombreEssais"].ToString())!=0?8:0);
					typetelecommande += System.Boolean.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["ReagitPassage"].ToString())?4:0;
					typetelecommande += (System.Int32.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["Télécommande"].ToString())%4);
					ImageFuture[++index] = (byte)typetelecommande;

					// Byte.Parse throws on a value above 255 instead of truncating it. The
					// exception ends the reader loop and is logged by the catch below.
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["RessAA"].ToString());
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["TempoAA"].ToString());
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["VolumeBuzzer"].ToString());
                    
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["Eclairage"].ToString());
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["EffractionLecteur"].ToString());
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["DélaiSaisieTouche"].ToString());
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["RessourceDigicode"].ToString());
					// PlageCode2 is written only when version is above 16, which makes each record
					// one byte longer.
					if ( version > 16 )
					ImageFuture[++index] = System.Byte.Parse(dataSetLecteur.Tables[0].Rows[lecteur]["PlageCode2"].ToString());
                    
				}
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}

			// The automation area starts at 112. InitImage is called on 2304 bytes from there,
			// which is 16 blocks of 144 bytes ending at 2416.
			index = 112;
			int jour=0;
			InitImage(ref ImageFuture,0,2304,index);
			// Only PlageAutom numbers up to 8 are read, so at most blocks 0 to 7 are filled.
			DataSet dataSetPlageAutom = dataAccess.GetDataSet("SELECT * FROM PlageAutom Where PlageAutom <= 8 ORDER BY PlageAutom");
			try
			{
				for (int i=0; i< dataSetPlageAutom.Tables[0].Rows.Count;i++)
				{
					// The eight strings run from Monday to Sunday and then holidays, and are
					// passed as one array to CalculPlageAutomC4PlusEX.
					String[] tmpvalue = {
							  dataSetPlageAutom.Tables[0].Rows[i]["Lundi"].ToString(),
							  dataSetPlageAutom.Tables[0].Rows[i]["Mardi"].ToString(),
							  dataSetPlageAutom.Tables[0].Rows[i]["Mercredi"].ToString(),
							  dataSetPlageAutom.Tables[0].Rows[i]["Jeudi"].ToString(),
							  dataSetPlageAutom.Tables[0].Rows[i]["Vendredi"].ToString(),
							  dataSetPlageAutom.Tables[0].Rows[i]["Samedi"].ToString(),
							  dataSetPlageAutom.Tables[0].Rows[i]["Dimanche"].ToString(),
							  dataSetPlageAutom.Tables[0].Rows[i]["Feriés"].ToString()};
					String[] px = tmpvalue;
					
					// The block is chosen from the row's own number, not from its position:
					// PlageAutom 3 gives jour 2 and index 112 + 2 × 144 = 400.
					jour = System.Int32.Parse(dataSetPlageAutom.Tables[0].Rows[i]["plageAutom"].ToString())-1;
					index = 112+jour*144;
					CalculPlageAutomC4PlusEX(px, jour, index);
				}
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}


			// Jours fériées index 7056
			index=7056;
			// The 192 bytes cover the 32 holidays that TOP 32 allows at 6 bytes each, so the area
			// ends at 7248.
			InitImage(ref ImageFuture,0,192,index);
			DataSet dataSetFeries = dataAccess.GetDataSet("SELECT TOP 32 * FROM Férié ORDER BY Date");
			try
			{
				for (int jourFeries=0; jourFeries< dataSetFeries.Tables[0].Rows.Count; jourFeries++)
				{
					// Both columns must hold DateTime values; on a null the cast throws and the
					// remaining holidays are skipped.
					String tmpMesg = ((DateTime)dataSetFeries.Tables[0].Rows[jourFeries]["Date"]).ToString("ddMMyy") + 
						((DateTime)dataSetFeries.Tables[0].Rows[jourFeries]["Au"]).ToString("ddMMyy");

					// Each two-digit pair is parsed as hexadecimal, so the decimal digits are
					// stored as packed BCD: a day of 25 becomes byte 0x25 (37), not 25. Start day,
					// month and year, then end day, month and year, fill six bytes in a row.
					ImageFuture[index+jourFeries*6] = System.Byte.Parse(tmpMesg.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
					ImageFuture[index+1+jourFeries*6] = System.Byte.Parse(tmpMesg.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
					ImageFuture[index+2+jourFeries*6] = System.Byte.Parse(tmpMesg.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
					ImageFuture[index+3+jourFeries*6] = System.Byte.Parse(tmpMesg.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
					ImageFuture[index+4+jourFeries*6] = System.Byte.Parse(tmpMesg.Substring(8, 2), System.Globalization.NumberStyles.HexNumber);
					ImageFuture[index+5+jourFeries*6] = System.Byte.Parse(tmpMesg.Substring(10, 2), System.Globalization.NumberStyles.HexNumber);
				}
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}

			// Plages horaires index 2432
			index=2432;
			int horaire=0;
			// 4608 bytes from 2432 hold 32 blocks of 144, ending at 7040, just before the holiday
			// area.
			InitImage(ref ImageFuture,0,4608,index);
			DataSet dataSetPlageHoraire  = dataAccess.GetDataSet("Select * From PlageHoraire ORDER BY PlageHoraire");
			try
			{
				for (int i=0; i< dataSetPlageHoraire.Tables[0].Rows.Count;i++)
				{
					String[] tmpvalue = {
											dataSetPlageHoraire.Tables[0].Rows[i]["Lundi"].ToString(),
											dataSetPlageHoraire.Tables[0].Rows[i]["Mardi"].ToString(),
											dataSetPlageHoraire.Tables[0].Rows[i]["Mercredi"].ToString(),
											dataSetPlageHoraire.Tables[0].Rows[i]["Jeudi"].ToString(),
											dataSetPlageHoraire.Tables[0].Rows[i]["Vendredi"].ToString(),
											dataSetPlageHoraire.Tables[0].Rows[i]["Samedi"].ToString(),
											dataSetPlageHoraire.Tables[0].Rows[i]["Dimanche"].ToString(),
											dataSetPlageHoraire.Tables[0].Rows[i]["Feriés"].ToString()};
					String[] px = tmpvalue;
					horaire = System.Int32.Parse(dataSetPlageHoraire.Tables[0].Rows[i]["PlageHoraire"].ToString())-1;
					// PlageHoraire n lands at 2432 + (n − 1) × 144, so number 1 is at 2432 and
					// number 32 at 6896.
					index = 2432+horaire*144;
					CalculPlageAutomC4PlusEX(px, jour, index);
				}
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}


			// Indexed by group number from 0 to 100. A group missing from the query keeps 0, an
			// allowed group gets 1 and an Interdit group gets 2.
			int[] groupes = new int[101];
			int numgrp = 0;

			DataSet dataSetGroupeModifiable = dataAccess.GetDataSet("Select Groupe, Interdit From Groupe Where Groupe<= 100");
			try
			{
				for (int groupemax=0; groupemax<dataSetGroupeModifiable.Tables[0].Rows.Count; groupemax++)
				{
					numgrp = Int32.Parse(dataSetGroupeModifiable.Tables[0].Rows[groupemax]["groupe"].ToString());
					groupes[numgrp] =(System.Boolean.Parse(dataSetGroupeModifiable.Tables[0].Rows[groupemax]["Interdit"].ToString())?2:1);
				}
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}


			index=7264;
			// For each group linked to a reader of this unit, byte 7264 + group − 1 receives that
			// group's flag, so group 1 sits at 7264 and group 100 at 7363. A repeated group
			// rewrites the same byte, and a number outside 0 to 100 throws on the array lookup and
			// ends the loop.
			DataSet dataSetGpePLecteur = dataAccess.GetDataSet("Select * From GroupePlageLecteur Where Lecteur In(Select Lecteur From Lecteur Where Centrale = " + Centrale + ")");
			try
			{
				for (int gpecentral=0; gpecentral<dataSetGpePLecteur.Tables[0].Rows.Count; gpecentral++)
				{
					numgrp = Int32.Parse(dataSetGpePLecteur.Tables[0].Rows[gpecentral]["groupe"].ToString());
					ImageFuture[index+numgrp-1] = (byte)groupes[numgrp]; 
				}
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}

			index=25568;

			// "[HMN]" and its replacement "11111" are both five characters, so the length tests
			// below see the same count after the replacement.
			string messageLigneNulle = "[HMN]";
			string tempMessageLigne1 = "";
			string tempMessageLigne2 = "";
			string texteLigne="";
			int longueur=0;
			DataSet dataSetMessage = dataAccess.GetDataSet("Select Ligne1, Ligne2, Message From Message Where Centrale = " + Centrale);
			try
			{
				for (int message=0; message< dataSetMessage.Tables[0].Rows.Count; message++)
				{
					// Message 0 has its own layout at 25568. Every other number n gets a 32-byte
					// slot at 25632 + 32 × (n − 1).
					if (System.Int32.Parse(dataSetMessage.Tables[0].Rows[message]["Message"].ToString()) == 0 )
					{
						index=25568;
						tempMessageLigne1 = dataSetMessage.Tables[0].Rows[message]["Ligne1"].ToString().ToUpper();
						// The null-line marker is replaced in the line that gets written.
						tempMessageLigne1 = tempMessageLigne1.Replace(messageLigneNulle, "11111");
						tempMessageLigne1 = tempMessageLigne1.Replace(messageLigneNulle, "22222222");
						tempMessageLigne1 = tempMessageLigne1.Replace(messageLigneNulle, "3333333333333333");

						// The test uses the raw Ligne1 column. Below 47 characters the first 16
						// bytes are written, then 0x20 at +17 and 0x00 at +18, with +16 left as it
						// was. Otherwise the whole line is written, followed by a single 0x20.
						if (dataSetMessage.Tables[0].Rows[message]["Ligne1"].ToString().Length < 47 )
						{
							longueur = tempMessageLigne1.Length;
							// A line shorter than 16 is padded on both sides by half of what it
							// lacks, rounded up, and the loop below takes its first 16 characters.
							// For example, 6 characters gain 5 spaces on each side, giving 16.
							if ( longueur < 16)
							{
								longueur = (16 - longueur + 1) / 2 ;
								for ( int space =0 ; space < longueur ; space++)
								{
									tempMessageLigne1 = tempMessageLigne1 + " " ;
									tempMessageLigne1 = " " + tempMessageLigne1 ;
								}
							}
							for (int indexCar=0; indexCar<16; indexCar++)
							{
								// Each character is written as its byte in the default code page.
								ImageFuture[index+indexCar] = System.Text.Encoding.Default.GetBytes(tempMessageLigne1)[indexCar];
							}
							ImageFuture[index+0x11] = 0x20;
							ImageFuture[index+0x12] = 0x00;
						}
						else
						{
							for (int indexCar=0; indexCar<tempMessageLigne1.Length; indexCar++)
							{
								ImageFuture[index+indexCar] = System.Text.Encoding.Default.GetBytes(tempMessageLigne1)[indexCar];
							}
							ImageFuture[index+tempMessageLigne1.Length] = 0x20; // ] + Espace --> pour identifier les caractères de fin
						}

						tempMessageLigne2 = dataSetMessage.Tables[0].Rows[message]["Ligne2"].ToString().ToUpper();
						tempMessageLigne2 = tempMessageLigne2.Replace(messageLigneNulle, "11111");
						tempMessageLigne2 = tempMessageLigne2.Replace(messageLigneNulle, "22222222");
						tempMessageLigne2 = tempMessageLigne2.Replace(messageLigneNulle, "3333333333333333");

						longueur = tempMessageLigne2.Length;
						if ( longueur < 16)
						{
							// Padding both sides can overshoot by one: 5 characters gain 6 spaces
							// on each side, giving 17, and the loop keeps the first 16, so one
							// trailing space is dropped.
							longueur = (16 - longueur + 1) / 2 ;
							for ( int space =0 ; space < longueur ; space++)
							{
								tempMessageLigne2 = tempMessageLigne2 + " " ;
								tempMessageLigne2 = " " + tempMessageLigne2 ;
							}
						}
						for (int indexCar=0; indexCar<16; indexCar++)
						{
							ImageFuture[index+48+indexCar] = System.Text.Encoding.Default.GetBytes(tempMessageLigne2)[indexCar];
						}
					}
					else
					{
						texteLigne = dataSetMessage.Tables[0].Rows[message]["Ligne1"].ToString().ToUpper();
						texteLigne = texteLigne.Replace(messageLigneNulle, "11111");
						texteLigne = texteLigne.Replace(messageLigneNulle, "22222222");
						texteLigne = texteLigne.Replace(messageLigneNulle, "3333333333333333");
						longueur = texteLigne.Length;
						if (longueur < 16 )
						{
							// Here each half becomes exactly 16 characters: shorter lines are
							// centred and longer ones are cut with Substring. For 5 characters the
							// pad is 6, PadRight(10) gives 10 characters, and six leading spaces
							// bring it to 16.
							longueur = (16 - longueur + 1) /2;
							tempMessageLigne1 = texteLigne.PadRight(16 - longueur);
							for ( int space = 0; space < longueur; space++)
							{
								// The line, padded on the right, gains a space before it each pass,
								// so it is centred in 16 characters.
								tempMessageLigne1 = " "+tempMessageLigne1;
							}
						}
						else if (longueur > 16)
							tempMessageLigne1 = texteLigne.Substring(0,16);
						else
							tempMessageLigne1 = texteLigne;

						tempMessageLigne2 = "";

						texteLigne = dataSetMessage.Tables[0].Rows[message]["Ligne2"].ToString().ToUpper();
						texteLigne = texteLigne.Replace(messageLigneNulle, "11111");
						texteLigne = texteLigne.Replace(messageLigneNulle, "22222222");
						texteLigne = texteLigne.Replace(messageLigneNulle, "3333333333333333");
						longueur = texteLigne.Length;
						if (longueur < 16 )
						{
							longueur = (16 - longueur + 1) /2;
							tempMessageLigne2 = texteLigne.PadRight(16 - longueur);
							for ( int space = 0; space < longueur; space++)
							{
								tempMessageLigne2 = " "+tempMessageLigne2;
							}
						}
						else if (longueur > 16)
							tempMessageLigne2 = texteLigne.Substring(0,16);
						else
							tempMessageLigne2 = texteLigne;

						// Joining the two 16-character halves gives exactly the 32 bytes the loop
						// below reads.
						tempMessageLigne1 += tempMessageLigne2;

						// Message 3, for example, goes to 25632 + 64 = 25696.
						index = 25632 + 32 * (System.Int32.Parse(dataSetMessage.Tables[0].Rows[message]["Message"].ToString())-1);
						for (int indexCar=0; indexCar < 32; indexCar++)
						{
							ImageFuture[index+indexCar] = System.Text.Encoding.Default.GetBytes(tempMessageLigne1)[indexCar];
						}
					}
				}
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}

			// Badge
			index = 7376;
			int Statut;
			int nbBadge=0;
			int badgeMax = 0;
			int TPassRestant = 0;
			bool AvecDoigt = false;

			try
			{
				// InitImage is called for 9192 bytes from 7376 inside the try, so it runs even
				// when no badge is written.
				InitImage(ref ImageFuture,0,9192,index);
			
				// Badges are written only for these two memory modes. Under any other mode the
				// area has only had the InitImage call applied.
				if ( modeMemoire == (int)TypeGestionMemoire.tgmI2c || modeMemoire == (int)TypeGestionMemoire.tgmRien )
				{
                  // Badges are taken in Série, then IndexSérie order and packed one after another
                  // from 7376. Only badges whose CodeEmpreinte is above 0 get a record.
                  DataSet dataSetBadges = dataAccess.GetDataSet("SELECT * FROM Badge ORDER BY Série, IndexSérie");
                  for (int badgelue=0; badgelue< dataSetBadges.Tables[0].Rows.Count; badgelue++)
                  {
                      
                     AvecDoigt = (System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["CodeEmpreinte"].ToString())>0);
					 if (AvecDoigt)
					 {
                         
                          Statut = System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["Statut"].ToString());
                          // The first byte is the group number modulo 101 for Statut 0, 102 for
                          // Statut 1 and 103 for Statut 2.
                          switch(Statut)
                          { 
                               case 0: nbBadge = System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["groupe"].ToString()) % 101;
                                   break;
                               case 1: nbBadge = 102;
                                   break;
                               case 2: nbBadge = 103;
                                   break;
											
                          }

                          DateTime dateValidite;
                          // A badge not yet valid (now on or before DébutValidité), expired (now
                          // on or after FinValidité) or marked supprimé gets 104 instead, whatever
                          // its status. An empty or unparsable date is ignored.
                          if (DateTime.TryParse(dataSetBadges.Tables[0].Rows[badgelue]["DébutValidité"].ToString(), out dateValidite))
                          {
                               if (DateTime.Now.CompareTo(dateValidite) <= 0)
                               {
                                    nbBadge = 104;
                               }
                          }
                          if (DateTime.TryParse(dataSetBadges.Tables[0].Rows[badgelue]["FinValidité"].ToString(), out dateValidite))
                          {
                               if (DateTime.Now.CompareTo(dateValidite) >= 0)
                               {
                                    nbBadge = 104;
                               }
                          }
                            if ( System.Boolean.Parse(dataSetBadges.Tables[0].Rows[badgelue]["supprimé"].ToString()) )
                          {
                              nbBadge = 104;

                          }
                          // Bit 7 carries ActivationAlarme: Statut 0 in group 7 with the alarm on
                          // gives 7 + 128 = 135, and a deleted badge with the alarm on gives 104 +
                          // 128 = 232.
                          nbBadge += System.Boolean.Parse(dataSetBadges.Tables[0].Rows[badgelue]["ActivationAlarme"].ToString())?0x80:0;
                          ImageFuture[index] = (byte)nbBadge;

						  // PlageAccès 255 is stored as 0. Other values are stored as (PlageAccès
						  // mod 32) × 4, so 5 gives 20 and 33 gives 4.
						  if (System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["PlageAccès"].ToString()) == 255)
						  {
							  ImageFuture[index+1] = 0;
						  }
						  else
						  {						  
							  ImageFuture[index+1] = (byte)(System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["PlageAccès"].ToString())%32*4);
						  }
                          ImageFuture[index+2] = (byte)(System.Boolean.Parse( dataSetBadges.Tables[0].Rows[badgelue]["EmpreinteAlarme"].ToString())?2:0);
                                  
                          // Only TypeSérie 2 sets byte +3 and stores PassagesRestant high byte
                          // first in +4 and +5: 300 gives 0x01 then 0x2C. Every other type gets
                          // zeros there.
                          ImageFuture[index+3] = (byte)(System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["TypeSérie"].ToString())==2?1:0);
                          if (System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["TypeSérie"].ToString())==2)
						  {
							  TPassRestant = System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["PassagesRestant"].ToString());

							  ImageFuture[index+4] = (byte)((TPassRestant/256)&0xff);
							  ImageFuture[index+5] = (byte)(TPassRestant&0xff); ;
						  }
                          else
						  {
							  ImageFuture[index+4] = 0;
							  ImageFuture[index+5] = 0;
						  }

						  long numeroBadge;
						  numeroBadge = System.Int64.Parse(dataSetBadges.Tables[0].Rows[badgelue]["Badge"].ToString());

						  // Only the low 24 bits of the badge number are kept, high byte first:
						  // 1000000 (0x0F4240) gives 0x0F, 0x42 and 0x40.
						  ImageFuture[index+6] = (byte)((numeroBadge/65536)&0xff);
						  ImageFuture[index+7] = (byte)((numeroBadge/256)&0xff);
						  ImageFuture[index+8] = (byte)((numeroBadge)&0xff);
                          // DoigtEmpreinte1 fills the low nibble and DoigtEmpreinte2 the high one,
                          // so fingers 3 and 7 give 0x73.
                          ImageFuture[index+9] = (byte)(System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["DoigtEmpreinte1"].ToString()) + System.Int32.Parse(dataSetBadges.Tables[0].Rows[badgelue]["DoigtEmpreinte2"].ToString())*16);
						  
						  if ( version > 16 ) // CodeSeul ne peut fonctionner avec le model C4Plus
						  {
						      // Above version 16, CodeSeul takes +10 and index moves on by one.
						      // The slots and name that follow shift by one byte, and each record
						      // grows from 32 to 33 bytes.
						      ImageFuture[index+10] = byte.Parse(dataSetBadges.Tables[0].Rows[badgelue]["CodeSeul"].ToString());
							  index++;
						  }

						  // Slot1 and Slot2 come from this unit's CentraleBadge row for the badge,
						  // reduced modulo 256. With no such row both are 0.
						  DataSet dataSetBadge = dataAccess.GetDataSet("Select Badge,Slot1,Slot2 From CentraleBadge Where Centrale =" + Centrale
							  +" and Badge = " + numeroBadge);
						  if (dataSetBadge.Tables[0].Rows.Count > 0)
						  {
							  ImageFuture[index+10] = ( byte ) ( System.Int32.Parse(dataSetBadge.Tables[0].Rows[0]["Slot1"].ToString())%256);
							  ImageFuture[index+11] = ( byte ) ( System.Int32.Parse(dataSetBadge.Tables[0].Rows[0]["Slot2"].ToString())%256);
						  }
						  else
						  {
							  ImageFuture[index+10] = 0;
							  ImageFuture[index+11] = 0;
						  }

						  // This step closes the 16-byte data part, and the name takes the next 16
						  // bytes.
						  index+=16;
						
						  // The name is padded with spaces to 16 characters.
						  String nomBadge = dataSetBadges.Tables[0].Rows[badgelue]["Nom"].ToString().ToUpper().PadRight(16);
						  // Names longer than 16 characters keep only their first 16 bytes.
						  for (int b=0; b<16; b++)
						  {
							  ImageFuture[index+b] = System.Text.Encoding.Default.GetBytes(nomBadge) [b];
						  }
						  index += 16;
						  badgeMax ++;						  
					 }
                }
           }
			}
			catch(Exception err)
			{
				TraceErreur.TracerErreur(err);
			}

		}
	}
}
