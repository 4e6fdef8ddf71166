using System;
using Communication;

namespace Communication
{
	public abstract class Centrale_C1P2FXGénérique : Centrale
	{
		#region Initialisation des variables privées

		/// <summary>
		/// CRC-16 generator 0x1021 (4129 decimal), shifted in MSB first; the bit 16 test in
		/// CrcEngine decides when it is folded back in.
		/// </summary>
		private const int POLY_CRC=4129;

		private const int TAILLE_IMAGE=0xD400; 
		private const int TAILLE_IMAGE_SPI	= 96432;
		private const int TAILLE_IMAGE_SPI2	= 102940;
        private const int TAILLE_IMAGE_SPI3 = 0X10040;

		// Set when the template of a logbook record could not be read: the logbook is then read
		// again from the same place on the next poll.
		private bool estEmpreinteJBNonLue;

		#endregion 

		/// <summary>
		/// Constructeur
		/// </summary>
		/// <param name="réseau">Réseau de centrales</param>
		/// <param name="adresseCentrale">Adresse de la centrale</param>
		/// <param name="numéroCentrale">Numéro de la centrale</param>
		public Centrale_C1P2FXGénérique(Réseau réseau,int adresseCentrale,int numéroCentrale):base(réseau,adresseCentrale,numéroCentrale)
		{
		}


		/// <summary>
		/// Connexion à la centrale et comparaison type de centrale
		/// </summary>
		protected override void Connecter()
		{
			// Header read of 16 bytes at address 0. Data starts at index 8 of the response: bytes
			// 8..23 are the panel header, laid out like imageEntête[0..15].
			if(Communiquer(0x00,0,"",0x10,3))
			{
				// A new panel with no stored header gets a zeroed 16-byte header, so the
				// comparisons below find mismatches and reset it.
				if(imageEntête.Length==0)
				{
					imageEntête=new byte[16];
				}
				versioncentrale = (byte) reponse[20];
				DéclencherOnVersionCentraleChange();

				// The serial number is 24 bits big-endian. Example: 01 02 03 gives
				// 65536+512+3=66051.
				numéroSérie = 65536*(byte)reponse[21] + 256*(byte)reponse[22] + (byte)reponse[23];
				DéclencherOnNuméroSérieChange();

				// Byte 8 is the panel type code. It is parsed through ToString, so it is read as
				// its decimal value.
				if(this.typeCentrale!=(TypeCentrale)(int.Parse(reponse[8].ToString())))
				{
					if((typeCentrale==TypeCentrale.C4PlusFX4_0) && (int.Parse(reponse[8].ToString())==(int)TypeCentrale.C4PlusFX))
					{
						//-> cas possible : la centrale C4Plus peut prétendre être une C1P2FX si son image a été vidée mais ce n'est pas une erreur critique
					}
					else
					{
						statutCentrale=StatutCentrale.TypeIncompatible;
						DéclencherOnStatutChange();
						return;
					}
				}
				
				//Version du protocole de la centrale
				if(this.versioncentrale<VersionMinimale)
				{
					statutCentrale=StatutCentrale.VersionIncompatible;
					DéclencherOnStatutChange();
					return;
				}
				
				//Mot de passe centrale
				if((byte)reponse[16] != 0x00 || (byte)reponse[17] != 0x00 || (byte)reponse[18] != 0x00 || (byte)reponse[19] != 0x00)
				{
					// No password is known locally, so the header copy is taken as the password
					// and checked against the panel.
					if(MotDePasseCentrale[0] == 0x00 && MotDePasseCentrale[1] == 0x00 && MotDePasseCentrale[2] == 0x00 && MotDePasseCentrale[3] == 0x00)
					{
						MotDePasseCentrale[0]=imageEntête[8];
						MotDePasseCentrale[1]=imageEntête[9];
						MotDePasseCentrale[2]=imageEntête[10];
						MotDePasseCentrale[3]=imageEntête[11];

						if(imageEntête[8] != (byte)reponse[16] || imageEntête[9] != (byte)reponse[17] || imageEntête[10] != (byte)reponse[18] || imageEntête[11] != (byte)reponse[19])
						{
							statutCentrale=StatutCentrale.MotPasseIncorrect;
							DéclencherOnStatutChange();
							return;
						}

					}
					else
					{
						if(MotDePasseCentrale[0] != (byte)reponse[16] || MotDePasseCentrale[1] != (byte)reponse[17] || MotDePasseCentrale[2] != (byte)reponse[18] || MotDePasseCentrale[3] != (byte)reponse[19])
						{
							statutCentrale=StatutCentrale.MotPasseIncorrect;
							DéclencherOnStatutChange();
							return;
						}
						else
						{
							statutCentrale=StatutCentrale.Nominal;
							DéclencherOnStatutChange();
						}
					}
				}

				//Version du mapping de la centrale
				if((byte)reponse[9] != versionMapping)
				{
					statutCentrale=StatutCentrale.TypeIncompatible;
					DéclencherOnStatutChange();
					return ;
				}

				// Contrôle des numéro de module mémoire et date de dernière programmation
				if((byte)reponse[10] != imageEntête[2] || (byte)reponse[11] != imageEntête[3])
				{
					statutCentrale=StatutCentrale.Reset;
					DéclencherOnStatutChange();

					string sz="INITIALISATION CENTRALE " + numéroCentrale + " pour cause de différence de numéro de module mémoire -> ";
					sz= sz + "numéro de module mémoire sur centrale : " + reponse[10] + " - " + reponse[11] + " -> ";
					sz= sz + "numéro de module mémoire dans la bdd : " + imageEntête[2] + " - " + imageEntête[3];

					TracageErreurs.TraceErreur.TracerErreur(sz);

					Initialiser();
					return;
				}
				
				// Bytes 12-15 are the last programming timestamp that MettreAJourDateProg writes.
				// If it differs, the panel was programmed elsewhere and is reset.
				if( (byte)reponse[12] != imageEntête[4]  || (byte)reponse[13] != imageEntête[5]  ||
					(byte)reponse[14] != imageEntête[6]  || (byte)reponse[15] != imageEntête[7]   )
				{
					statutCentrale=StatutCentrale.Reset;
					DéclencherOnStatutChange();

					string sz="INITIALISATION CENTRALE " + numéroCentrale + " pour cause de différence de date de dernière programmation -> ";
					sz= sz + "date de dernière programmation sur centrale : " + reponse[12] + " - " + reponse[13]	 + " - " + reponse[14] + " - " + reponse[15] + " -> ";
					sz= sz + "date de dernière programmation dans la bdd : " + imageEntête[4] + " - " + imageEntête[5] + " - " + imageEntête[6] + " - " + imageEntête[7];

					TracageErreurs.TraceErreur.TracerErreur(sz);

					Initialiser();
					return;
				}

				statutCentrale=StatutCentrale.Nominal;
				DéclencherOnStatutChange();
			}
		}

		/// <summary>
		/// Initialisation de l'image de la centrale avec les fichiers sur disque
		/// </summary>
		public override void SetImagesActuelles()
		{
			// The stored image sets the baseline for the diff. When it is missing, a zero image is
			// used and an image build is requested.
			if(System.IO.File.Exists(this.fichierImage))
			{
				System.IO.FileStream fichier=new System.IO.FileStream(this.fichierImage,System.IO.FileMode.Open,System.IO.FileAccess.Read);
				long taille=fichier.Length;
				imageActuelle=new byte[taille];
				fichier.Read(imageActuelle,0,(int)taille);
				fichier.Close();
			}
			else
			{
				imageActuelle= new byte[TAILLE_IMAGE];
				this.demandeCréationImage=true;
			}
			if(System.IO.File.Exists(this.fichierImageSPI))
			{
				System.IO.FileStream fichier=new System.IO.FileStream(this.fichierImageSPI,System.IO.FileMode.Open,System.IO.FileAccess.Read);
				long taille=fichier.Length;
				imageActuelleSPI=new byte[taille];
				fichier.Read(imageActuelleSPI,0,(int)taille);
				fichier.Close();
			}
			else
			{
				// The default SPI size depends on the subclass, and the image is filled with 0xFF.
				// A subclass not listed here leaves imageActuelleSPI unset or stale before the
				// fill.
				if(this is Centrale_C1P2FX)
				{
					this.imageActuelleSPI= new byte[TAILLE_IMAGE_SPI];
				}
				else if(this is Centrale_Genius)
				{
					this.imageActuelleSPI= new byte[TAILLE_IMAGE_SPI];
				}
				else if(this is Centrale_C4PlusFX4_0)
				{
					this.imageActuelleSPI= new byte[TAILLE_IMAGE_SPI2];
				}
				else if(this is Centrale_BioVein)
				{
					this.imageActuelleSPI= new byte[TAILLE_IMAGE_SPI3];
				}
				for(int i=0;i < imageActuelleSPI.Length;i++)
				{
					imageActuelleSPI[i]=0xFF;
				}
				this.demandeCréationImage=true;
			}
		}

		/// <summary>
		/// Mise à jour de la configuration sur la centrale avec la nouvelle image
		/// </summary>
		/// <returns></returns>
		protected override bool MettreAJourCentrale()
		{
			statutCentrale=StatutCentrale.MAJ;
			DéclencherOnStatutChange();
            byte flagTerminal = 4;
            byte flagQuintet = 16;
            byte flagOctet = 32;
                             //Taille trames
            int taille = 128;


			byte[] trameActuelle=new byte[taille];
			byte[] trameFuture=new byte[taille];
			int adresse=0;

			// On commence à modifier à partir du mimique 3 (16+32)
			int i=48;
			while (i<imageFuture.Length)
			{
				//Si il me reste plus de taille octets a copier on en copie taille sinon je les copie tous
				if(imageFuture.Length-i>taille)
				{
					Array.Copy(imageActuelle,i,trameActuelle,0,taille);
					Array.Copy(imageFuture,i,trameFuture,0,taille);
				}
				else
				{
					trameFuture=new byte[imageFuture.Length-i];
					trameActuelle=new byte[imageActuelle.Length-i];
					Array.Copy(imageFuture,i,trameFuture,0,imageFuture.Length-i);
					Array.Copy(imageActuelle,i,trameActuelle,0,imageActuelle.Length-i);
				}
			
				// Only blocks that differ from the last known image are sent, which keeps an
				// update incremental.
				if (sontTramesDifférentes(trameActuelle,trameFuture))
				{
					string q="";
					for(int j=0;j<trameFuture.Length;j++)
					{
						q+=trameFuture[j].ToString("X02");
					}
					
					// A shorter last block is sent with its own length.
					if (!Communiquer(1,adresse+i,q,(byte)trameFuture.Length,3))
					{
						return false;
					}				
				}
				i+=taille;

			}

			trameActuelle=new byte[taille];
			trameFuture=new byte[taille];

			i=0;
			while (i<imageFutureSPI.Length)
			{
				//Si il me reste plus de taille octets a copier on en copie taille sinon je les copie tous
				if(imageFutureSPI.Length-i>taille)
				{
					Array.Copy(imageActuelleSPI,i,trameActuelle,0,taille);
					Array.Copy(imageFutureSPI,i,trameFuture,0,taille);
				}
				else
				{
					trameFuture=new byte[imageFutureSPI.Length-i];
					trameActuelle=new byte[imageActuelleSPI.Length-i];
					Array.Copy(imageFutureSPI,i,trameFuture,0,imageFutureSPI.Length-i);
					Array.Copy(imageActuelleSPI,i,trameActuelle,0,imageActuelleSPI.Length-i);
				}
			
				if (sontTramesDifférentes(trameActuelle,trameFuture))
				{
					string q="";
					for(int j=0;j<trameFuture.Length;j++)
					{
						q+=trameFuture[j].ToString("X02");
					}

					// Opcode 5 writes the SPI image. Blocks in the first 128 bytes or between
					// 80000 and 92336 set reload flags for the panel.
					if (!Communiquer(5,adresse+i,q,(byte)trameFuture.Length,3))
					{
						return false;
					}
					if(i<=127)
					{
						flagModif=(byte)(this.flagModif | flagTerminal | flagQuintet | flagOctet);
					}
					else if(i>=80000 && i<92336)
					{
						flagModif=(byte)(this.flagModif | flagTerminal);
					}
				}
				i+=taille;

			}

			//MàJ Flag LecCenDal
			if(flagModif!=0)
			{
				if (!Communiquer(0x80,0,flagModif.ToString("x02"),1,3))
				{
					this.statutCentrale=StatutCentrale.Déconnectée;
					DéclencherOnStatutChange();
					return false;
				}
				flagModif=0;
			}

			// Mise à jour de la date de dernière programmation de la centrale
			if (!MettreAJourDateProg())
			{
				return false;
			}

			// Reread the header after writing the date, so the local header copy matches the
			// panel.
			if (Communiquer(0x00,0,"",0x10,3))
			{
				MajEntêteCentrale();
			}
			else
			{
				return false;
			}
			//Mise à l'heure de la centrale
			MettreALheure();

			statutCentrale=StatutCentrale.MAJ;
			DéclencherOnStatutChange();
			return true;
		}

		/// <summary>
		/// Mise à jour de la date de dernière programmation
		/// </summary>
		/// <returns></returns>
		protected override bool MettreAJourDateProg()
		{
			// The epoch is 2000-01-01 local time. The value is seconds
			// as 8 hex digits, big-endian, written at header offset 4. Example: 0x12345678 gives
			// bytes 12 34 56 78.
			DateTime date2000= new DateTime(2000,1,1);
			DateTime datenow=DateTime.Now;
			System.TimeSpan heuresolaire;
			heuresolaire=new TimeSpan(datenow.Ticks - date2000.Ticks);
			string timemodif= ((long)heuresolaire.TotalSeconds).ToString("X08");
			
			if(!Communiquer(1,4,timemodif,4,3))
			{
				return false;
			}

			// The local header copy is updated only after the write succeeds, so Connecter's date
			// comparison agrees with the panel.
			imageEntête[4]=byte.Parse(timemodif.Substring(0,2),System.Globalization.NumberStyles.HexNumber);
			imageEntête[5]=byte.Parse(timemodif.Substring(2,2),System.Globalization.NumberStyles.HexNumber);
			imageEntête[6]=byte.Parse(timemodif.Substring(4,2),System.Globalization.NumberStyles.HexNumber);
			imageEntête[7]=byte.Parse(timemodif.Substring(6,2),System.Globalization.NumberStyles.HexNumber);

			DéclencherOnEntêteChange();
			return true;
		}


		/// <summary>
		/// Mise à jour du mot de passe de la centrale
		/// </summary>
		protected override void MettreAJourMotDepasse()
		{
			string codemp="";
			try 
			{
				foreach(byte octet in MotDePasseCentrale)
				{
					codemp+=octet.ToString("x02");
				}
				// The header copy takes the new password only once the panel has accepted it.
				if (!this.Communiquer(1,8,codemp,4,3))
					return;
				imageEntête[8]=MotDePasseCentrale[0];
				imageEntête[9]=MotDePasseCentrale[1];
				imageEntête[10]=MotDePasseCentrale[2];
				imageEntête[11]=MotDePasseCentrale[3];
			
				DéclencherOnEntêteChange();
			}
			catch
			{}
		}
		/// <summary>
		/// Mise à l'heure de la centrale
		/// </summary>
		protected override void MettreALheure()
		{
			string joursemaine="";
			string heuresystem;
			// Sunday is 0 in .NET and becomes 07 here, so the days run Monday=01 to Sunday=07.
			int joursystem=(int)DateTime.Now.DayOfWeek;
			switch (joursystem) 
			{
				case 0:joursemaine="07";break;
				case 1:joursemaine="01";break;
				case 2:joursemaine="02";break;
				case 3:joursemaine="03";break;
				case 4:joursemaine="04";break;
				case 5:joursemaine="05";break;
				case 6:joursemaine="06";break;
				default:joursemaine="00";break;
			}
			// Order: second, minute, hour, weekday, day, month, two-digit year, each in decimal
			// digits that are then sent as hex bytes (BCD-like). Example: 14:05:09 on Tue 3 Mar
			// 2015 gives 09 05 14 02 03 03 15.
			heuresystem=DateTime.Now.Second.ToString("D02")+DateTime.Now.Minute.ToString("D02")+DateTime.Now.Hour.ToString("D02")+joursemaine+DateTime.Now.Day.ToString("D02")+DateTime.Now.Month.ToString("D02")+(DateTime.Now.Year-2000).ToString("D02");
			this.Communiquer(32,0,heuresystem,7,3);
		}

		/// <summary>
		/// Recup des évènements dans la mémoire dans l'ordre chronologique 
		/// </summary>
		protected override void CollecterEvènements()
		{
			int début=0;
			int fin=0;
			int débutJB=0;
			int finJB=0;

            // Event ring layout in panel memory: records of 18 bytes from début up to
            // fin, and logbook records of 12 bytes from débutJB to finJB. Example:
            // 10000*18=180000=1908448-1728448. Any other panel type leaves all bounds at 0.
            switch (this.typeCentrale)
            {
                case TypeCentrale.C4PlusFX4_0:
                    début = 1732224;
                    fin = 1912224;
                    débutJB = 1912288;
                    finJB = 1948288;
                    break;
                case TypeCentrale.Genius:
                case TypeCentrale.C1P2FX:
                    début = 1728448;
                    fin = 1908448;
                    débutJB = 1908448;
                    finJB = 1944448;
                    break;
            }

            bool flagRécupérerEvènement = false;
			
			#region événements standards
			

			// On récupère les paramètres de mémoire
			if (!Communiquer(0x00, 0x020, "", 0x07, 3))
			{
				return;
			}

			// Bytes 8-9 are the write index, big-endian. Byte 10 is the wrap counter and byte 11
			// the dongle state. Bytes 12-14 are the same index and counter for the logbook.
			int nombreEvènements=(byte)reponse[8]*256+(byte)reponse[9];
			int compteurEvènements=(byte)reponse[10];
            int nombreEvènementsJB = (byte)reponse[12] * 256 + (byte)reponse[13];
            int compteurEvènementsJB = (byte)reponse[14];

			// On détecte une suppression / chargement de dongle sur le réseau
			if(estDongleDétecté && (byte)reponse[11]==0x00)
			{
				estDongleDétecté=false;
				Communication.Réseau.ValeurDongle=0;
				this.DéclencherOnDongleDétection(Communication.Réseau.ValeurDongle);
			}

			// S'il y a des nouveaux évènements, on les uploade
			if (this.compteurEvènementsBase != compteurEvènements || this.nombreEvènementsBase != nombreEvènements)
			{				
				//Si mémoire défilante
				if (this.compteurEvènementsBase != compteurEvènements)
					flagRécupérerEvènement = true;
				int nombre;
				int indice;
				if(nombreEvènements>=nombreEvènementsBase)
				{
					// After a wrap with the index ahead, the whole ring of 10000 records is
					// reread, starting at the current index, which is the oldest record.
					if(flagRécupérerEvènement)
					{
                        indice = nombreEvènements;
                        nombre = 10000;
					}
					else
					{
                        indice = nombreEvènementsBase;
                        nombre = nombreEvènements - nombreEvènementsBase;
					}
				}
				else
				{
					// Index going backward with no wrap is treated as inconsistent, and nothing is
					// read. This also skips the logbook section.
					if(!flagRécupérerEvènement)
						return;
                    indice = nombreEvènementsBase;
                    // Wrapped with the index behind: everything from the old index to the end,
                    // then to the new index. Example: base 9990, new 5 gives 10000-9985=15
                    // records.
                    nombre = 10000 - (nombreEvènementsBase - nombreEvènements);
				}
                int inc = (indice * 18) + début;
                while (nombre != 0)
                {
                    // The address wraps to the start of the ring once it reaches the end. Reads
                    // start on a record boundary and a 7-record batch stops at the end.
                    if (inc >= fin) inc = début;
                    int nbLot = Math.Min(7, (fin - inc) / 18);
                    if (this.réseau.TypeRéseau != TypeRéseau.USB)
                    {
                        //Uniquement pour le réseau, cause : Ping
                        if (nombre > nbLot)
                        {
                            if (!Communiquer(4, inc, "", (byte)(nbLot * 18), 3))
                            {
                                return;
                            }
                            statutCentrale = StatutCentrale.Collecte;
                            DéclencherOnStatutChange();
                            nombre = nombre - nbLot;
                            inc = inc + (nbLot * 18);
                            TraiterEvènement(nbLot);
                        }
                        else
                        {

                            if (!Communiquer(4, inc, "", (byte)(nombre * 18), 3))
                            {
                                return;
                            }
                            statutCentrale = StatutCentrale.Collecte;
                            DéclencherOnStatutChange();
                            TraiterEvènement(nombre);
                            nombre = 0;
                        }
                    }
                    else
                    {
                        if (!Communiquer(4, inc, "", 18, 3))
                        {
                            return;
                        }
                        statutCentrale = StatutCentrale.Collecte;
                        DéclencherOnStatutChange();
                        inc = inc + 18;
                        nombre--;
                        TraiterEvènement(1);
                    }
                }
                // Counters are stored only after every record was read. An early return on a
                // failed read makes the next poll retry from the same place.
                this.nombreEvènementsBase = nombreEvènements;
				this.compteurEvènementsBase=compteurEvènements;
				this.DéclencherOnEvènementsReceived();
			}
			#endregion 

			#region journal de bord
			flagRécupérerEvènement=false;

            // S'il y a des nouveaux évènements, on les uploade
            if (this.compteurEvènementsJBBase != compteurEvènementsJB || this.nombreEvènementsJBBase != nombreEvènementsJB)
			{				

                int nombre;
                int indice;
                //Si mémoire défilante
                if (this.compteurEvènementsJBBase != compteurEvènementsJB)
                    flagRécupérerEvènement = true;
                if (nombreEvènementsJB >= nombreEvènementsJBBase)
                {
                    if (flagRécupérerEvènement)
                    {
                        indice = nombreEvènementsJB;
                        nombre = 3000;
                    }
                    else
                    {
                        indice = nombreEvènementsJBBase;
                        nombre = nombreEvènementsJB - nombreEvènementsJBBase;
                    }
                }
                else
                {
                    if (!flagRécupérerEvènement)
                        return;
                    indice = nombreEvènementsJBBase;
                    // The logbook ring holds 3000 records of 12 bytes (36000 bytes). Batches are
                    // 10 records, 120 bytes.
                    nombre = 3000 - (nombreEvènementsJBBase - nombreEvènementsJB);
                }

                int inc = (indice * 12) + débutJB;
                while (nombre != 0 && !estEmpreinteJBNonLue)
                {
                    if (inc >= finJB) inc = débutJB;
                    int nbLot = Math.Min(10, (finJB - inc) / 12);
                    if (réseau.TypeRéseau != TypeRéseau.USB)
                    {
                        if (nombre > nbLot)
                        {
                            if (!Communiquer(0x04, inc, "", (byte)(nbLot * 12), 3))
                            {
                                return;
                            }
                            nombre = nombre - nbLot;
                            inc = inc + (nbLot * 12);
                            TraiterEvènementJB(nbLot);
                        }
                        else
                        {
                            if (!Communiquer(0x04, inc, "", (byte)(nombre * 12), 3))
                            {
                                return;
                            }
                            TraiterEvènementJB(nombre);
                            nombre = 0;
                        }
                    }
                    else
                    {
                        if (!Communiquer(0x04, inc, "", 12, 3))
                        {
                            return;
                        }
                        inc = inc + 12;
                        TraiterEvènementJB(1);
                        nombre--;
                    }
                }
                if (estEmpreinteJBNonLue)
                {
                    estEmpreinteJBNonLue = false;
                    return;
                }
                this.NombreEvènementsJBBase = nombreEvènementsJB;
				
				this.compteurEvènementsJBBase=compteurEvènementsJB;
                DéclencherOnEvènementsJBReceived();
            }
            #endregion

           if(statutCentrale != StatutCentrale.Nominal)
			{
				statutCentrale=StatutCentrale.Nominal;
				DéclencherOnStatutChange();
			}
		}
		/// <summary>
		/// Traitement de la réponse pour la gestion des événements
		/// </summary>
		/// <param name="NbEvt"></param>
        protected virtual void TraiterEvènementJB(int NbEvt)
        {
			string trait="";
			// Each logbook record is 12 bytes, 24 hex characters. The fields used are time bytes
			// 0-4, type at byte 5, timestamp bytes 6-9 big-endian, and a one-based slot at bytes
			// 10-11.
			for(int i=0;i < NbEvt*12;i++)
			{
				trait+=((byte)reponse[i+8]).ToString("X02");
			}

			while (trait!="")
			{
                int indexEvent = int.Parse(trait.Substring(10, 2), System.Globalization.NumberStyles.HexNumber);
                long date = 0;
                string search = "";
                int index=0;
                byte[] empreinte=new byte[6*64];
                switch (indexEvent)
                {
                    case 0: //empreinte
                    case 1://empreinte
                        // The slot number is turned to zero-based to address the fingerprint
                        // store, then restored by index++ before it is reported.
                        index = int.Parse(trait.Substring(20, 2) + trait.Substring(22, 2), System.Globalization.NumberStyles.HexNumber) - 1;
                        search = trait.Substring(12, 2) + trait.Substring(14, 2) + trait.Substring(16, 2) + trait.Substring(18, 2);
                        date = long.Parse(search, System.Globalization.NumberStyles.HexNumber);

                        int decalage = 1980448;
                        // Type 0 reads a 400-byte template from one address, and type 1 reads 384
                        // bytes from another. These reads reuse reponse, so the record string must
                        // be built first, as it is. A failed read stops the records here.
                        if (indexEvent == 0)
                        {
                            empreinte = new byte[400];
                            decalage = 1981232;
                        }
                        if (réseau.TypeRéseau != TypeRéseau.USB)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                if (!Communiquer(4, decalage + (i * 128), "", 128, 3))
                                {
                                    estEmpreinteJBNonLue = true;
                                    return;
                                }
                                Array.Copy(reponse.ToArray(), 8, empreinte, (i * 128), 128);
                            }
                            if (indexEvent == 0)
                            {
                                if (!Communiquer(4, decalage + 384, "", 16, 3))
                                {
                                    estEmpreinteJBNonLue = true;
                                    return;
                                }
                                Array.Copy(reponse.ToArray(), 8, empreinte, 384, 16);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < 24; i++)
                            {
                                if (!Communiquer(4, decalage + (i * 16), "", 16, 3))
                                {
                                    estEmpreinteJBNonLue = true;
                                    return;
                                }
                                Array.Copy(reponse.ToArray(), 8, empreinte, (i * 16), 16);
                            }
                            if (indexEvent == 0)
                            {
                                if (!Communiquer(4, decalage + 384, "", 16, 3))
                                {
                                    estEmpreinteJBNonLue = true;
                                    return;
                                }
                                Array.Copy(reponse.ToArray(), 8, empreinte, 384, 16);
                            }
                        }
                        break;
                    case 8://empreinte
                        index = int.Parse(trait.Substring(20, 2) + trait.Substring(22, 2), System.Globalization.NumberStyles.HexNumber) - 1;
                        search = trait.Substring(12, 2) + trait.Substring(14, 2) + trait.Substring(16, 2) + trait.Substring(18, 2);
                        date = long.Parse(search, System.Globalization.NumberStyles.HexNumber);
                        if (réseau.TypeRéseau != TypeRéseau.USB)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                // Type 8 reads the template of this slot: 384 bytes per slot from
                                // base 996944. Example: slot 3 (zero-based 2) starts at
                                // 996944+768.
                                if (!Communiquer(4, 996944 + (i * 128) + (384 * index), "", 128, 3))
                                {
                                    estEmpreinteJBNonLue = true;
                                    return;
                                }
                                Array.Copy(reponse.ToArray(), 8, empreinte, (i * 128), 128);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < 24; i++)
                            {
                                if (!Communiquer(4, 996944 + (i * 16) + (384 * index), "", 16, 3))
                                {
                                    estEmpreinteJBNonLue = true;
                                    return;
                                }
                                Array.Copy(reponse.ToArray(), 8, empreinte, (i * 16), 16);
                            }
                        }
                        break;
                    case 12:
                        string er = "INITIALISATION pour cause d'évènements 12 dans le journal de bord.";
                        TracageErreurs.TraceErreur.TracerErreur(er);
                        // Type 12 resets the panel in the middle of the loop. The remaining
                        // records are still reported.
                        Initialiser();
                        break;
                }
                index++;
                InfoEvènementsJB evj = new InfoEvènementsJB("#20" + trait.Substring(8, 2) + "-" + trait.Substring(6, 2) + "-" + trait.Substring(4, 2) + " " + trait.Substring(0, 2) + ":" + trait.Substring(2, 2) + "#", date, index, indexEvent, empreinte);
                DéclencherOnEvènementJBReceiving(evj);

                trait = trait.Substring(24);
			}
        }

		private void TraiterEvènement(int NbEvt)
		{
			statutCentrale=StatutCentrale.Collecte;
			DéclencherOnStatutChange();
			try 
			{
			string trait="";
			// Standard records are 18 bytes, 36 hex characters. Time is at bytes 0-5, a number at
			// byte 6, the nature at byte 7, and a little-endian timestamp at bytes 8-11.
			for(int i=0;i < NbEvt*18;i++)
			{
				trait+=((byte)reponse[i+8]).ToString("X02");
			}

			while (trait!="")
			{
				int nature=int.Parse(trait.Substring(14,2),System.Globalization.NumberStyles.HexNumber);
				string search = trait.Substring(22,2) + trait.Substring(20,2) + trait.Substring(18,2) + trait.Substring(16,2);
				long date= long.Parse(search,System.Globalization.NumberStyles.HexNumber);
				InfoEvènements ev = new InfoEvènements("#20"+ trait.Substring(10,2) + "-" + trait.Substring(8,2) + "-" + trait.Substring(6,2) + " " + trait.Substring(0,2) + ":" + trait.Substring(2,2) +":"+ trait.Substring(4,2) + "#" ,int.Parse(trait.Substring(12,2),System.Globalization.NumberStyles.HexNumber),ConvertirNatureEvènement(nature),long.Parse(date.ToString()),"#"+ trait.Substring(0,2) + ":" + trait.Substring(2,2) +":"+ trait.Substring(4,2) + "#");
				DéclencherOnEvènementReceiving(ev);

				trait=trait.Substring(36);
			}
			}
			catch (Exception ex)
			{
				TracageErreurs.TraceErreur.TracerErreur(ex);
			}
		}


		/// <summary>
		/// Convertir la nature modbus en nature C1P2FX
		/// </summary>
		/// <param name="nature"></param>
		/// <returns></returns>
		protected int ConvertirNatureEvènement(int nature)
		{
			// Maps the panel's event code to the application's code. Both 0x04 and 0x16 give 3,
			// and an unknown code gives -1.
			switch(nature)
			{
				// Evènements concernant la gestion directe des cartes d'accès
				case 0x00:return 0;//"A-Entrée en mode service";
				case 0x01:return 37;//"A-Badge en anomalie";
				case 0x02:return 1;//"A-Accès accepté";
				case 0x03:return 2;//"A-Droit affectés aux badges";
				case 0x04:return 3;
				case 0x05:return 4;//"A-Accès refusé Gardien de Nuit";
				case 0x06:return 5;//"A-Accès refusé Imposé";
				case 0x07:return 6;//"A-Accès refusé Ronde de gardien";
				case 0x08:return 7;//"A-Accès refusé LJ";
				case 0x09:return 8;//"A-Accès refusé Trop tôt";
				case 0x0a:return 18;//"A-Ouverture forcée";
				case 0x0b:return 20;//"A-Porte forcée ouverte";
				case 0x0c:return 26;//"A-Ouverture portillon accepté";
				case 0x0d:return 27;//"A-Ouverture portillon refusé";
				case 0x0e:return 30;//"A-Temporisation initiale";
				case 0x0f:return 31;//"A-Temporisation fin impulsion";
				case 0x10:return 33;//"A-Temporisation porte ouverte";
				case 0x11:return 34;//"A-Temporisation porte fermée";
				case 0x12:return 35;//"A-Ouverture force station en service";
				case 0x13:return 55;//"A-PURGE montée";
				case 0x14:return 56;//"A-PURGE descendu";
				case 0x15:return 57;//"A-Arrêt de la PURGE";
				case 0x16:return 3;
				case 0x17:return 58;//"A-Imposé sur plage";
				case 0x18:return 59;//"A-Imposé hors plage";
				case 0x19:return 60;//"A-Ouverture case courrier";
				case 0x1A:return 63;//"A-Evènement sur entrée 1";
				case 0x1B:return 64;//"A-Evènement sur entrée 2";
				case 0x1C:return 65;//"A-Evènement sur entrée 3";
				case 0x1D:return 66;//"A-Evènement sur entrée 4";
				case 0x1E:return 52;//"A-Ouverture Centrale";
				case 0x1F:return 71;
				case 0x20:return 72;
				case 0x21:return 73;//"A-Action sur la gachette migrante sur evt NA";
				// Evènements concernant la gestion par les sorties TOR
				case 0x28:return 9;//"A-Sortie activée";
				case 0x29:return 10;//"A-Sortie désactivée";
				case 0x2A:return 11;//"A-Antipassback deshabilité en sortie";
				case 0x2B:return 12;//"A-Antipassback rétabli en sortie";
				case 0x2C:return 13;//"A-Sortie en mode SERVICE";
				case 0x2D:return 14;//"A-Fin du mode SERVICE";
				case 0x2E:return 15;//"A-Mode SORTIE validé mais accès en réseau";
				case 0x2F:return 16;//"A-Mode SORTIE vérifié";
				case 0x30:return 17;//"A-Mode SORTIE non validé";
				case 0x31:return 19;//"A-Fermeture forcée suite à porte ouv. trop longtemps ";
				case 0x32:return 21;//"A-Retard imposé fin affichage";
				case 0x33:return 22;//"A-Retard imposé fin action";
				case 0x34:return 23;//"A-Porte forcée en sortie";
				case 0x35:return 28;//"A-Accès portillon accepté en sortie";
				case 0x36:return 29;//"A-Accès portillon refusé en sortie";
				case 0x37:return 32;//"A-Fin RAZ temporaire pour mode SORTIE";
				case 0x38:return 36;//"A-Ouverture en mode SORTIE";
				case 0x39:return 61;//"Badge non présenté";
				case 0x3A:return 62;//"Badge trop tot";
				case 0x3B:return 70;//"Appui touche service";
				// GC4 spécifique
				case 0x46:return 24;//"Accès avec changement de profil";
				case 0x47:return 25;//"Retour au profil initial";
				case 0x48:return 38;//"A-Montée de l'état physique de l'entrée n";
				case 0x49:return 39;//"A-Descente de l'état physique de l'entrée n";
				case 0x4A:return 40;//"A-Démarrage centrale suite watchdog (sur fonction)";
				case 0x4B:return 41;//"A-Démarrage centrale suite watchdog (début de fonction)";
				case 0x4C:return 69;//"A-Retrait gardien de nuit en RAZ";
				case 0x4D:return 67;//"A-Alarme prise de pouls forcée";
				case 0x4E:return 68;//"A-Alarme tempête sur le réseau";

				default:return -1;
			}
		}


		/// <summary>
		/// Initialisation de la centrale en nouvelle centrale
		/// </summary>
		/// <returns></returns>
		protected override bool Initialiser()
		{
			this.NombreEvènementsBase=0;
			this.CompteurEvènementsBase=0;
			this.DernierIndexCommande=0;
            this.NombreEvènementsJBBase = 0;
            this.CompteurEvènementsJBBase = 0;
            statutCentrale=StatutCentrale.Reset;
			DéclencherOnStatutChange();
			DéclencherOnInit();

			// The stored images are deleted, so the next SetImagesActuelles starts from a blank
			// image and a full rebuild.
			System.IO.File.Delete(this.fichierImage);
			System.IO.File.Delete(this.fichierImageSPI);

			// The reset flag is 1 byte on these types and 2 bytes on the others.
			if(this.typeCentrale==TypeCentrale.C1P2FX || this.typeCentrale==TypeCentrale.C1BioVein || this.typeCentrale==TypeCentrale.Genius)
			{
				if(!Communiquer(0x80,0,"08",1,3))
				{
					return false;
				}
			}
			else
			{
				if(!Communiquer(0x80,0,"0008",2,3))
				{
					return false;
				}
			}

			return true;
		}
		
		/// <summary>
		/// Initialise les lecteurs
		/// </summary>
		protected override void InitialiserLecteurs()
		{
			byte flagLecteur1=64;
			byte flagLecteur2=128;

			flagModif=(byte)(this.flagModif | flagLecteur1 | flagLecteur2);
		}

		/// <summary>
		/// Creer l'image initialisée
		/// </summary>
		protected override void ReparamétrerCentrale()
		{
			imageActuelle= new byte[TAILLE_IMAGE];

			if(this is Centrale_C1P2FX)
			{
				this.imageActuelleSPI= new byte[TAILLE_IMAGE_SPI];
			}
			else if(this is Centrale_Genius)
			{
				this.imageActuelleSPI= new byte[TAILLE_IMAGE_SPI];
			}
			else if(this is Centrale_C4PlusFX4_0)
			{
				this.imageActuelleSPI= new byte[TAILLE_IMAGE_SPI2];
			}
			else if(this is Centrale_BioVein)
			{
				this.imageActuelleSPI= new byte[TAILLE_IMAGE_SPI3];
			}
			for(int i=0;i < imageActuelleSPI.Length;i++)
			{
				imageActuelleSPI[i]=0xFF;
			}
			
			this.demandeCréationImage=true;
		}

		/// <summary>
		/// Mise a jour de l'entete de la centrale
		/// </summary>
		protected override void MajEntêteCentrale()
		{
			// A busy panel leaves the header copy untouched, because reponse may not hold a header
			// reply.
			if(statutCentrale==StatutCentrale.Occupée)
			{
				return;
			}

			for(int i=8;i < 24;i++)
			{
				imageEntête[i-8]=(byte)reponse[i];
			}
			
			DéclencherOnEntêteChange();
		}

		/// <summary>
		/// Tester la presence de la centrale
		/// </summary>
		/// <param name="itération">itération</param>
		/// <returns>booléen de réussite</returns>
		private bool TesterPrésenceCentrale(int itération)
		{
			return Communiquer(0x00,0,"",16,itération);
		}


		//crée une trame vide dont la taille est calculée en byte et d'après l'op code
		private void SetTailleRéponse(byte codeOp)
		{	//si fixée
			if(codeOp==0x18||codeOp==0x0b)
			{
				if(réseau.TypeRéseau==TypeRéseau.USB)
				{
					try
					{
						System.Collections.ArrayList trame= new System.Collections.ArrayList();
						reponse.Clear();
						// D'abord on crée la trame de base
						for(int i=0;i < commande.Count;i++)
						{
							trame.Add(commande[i]);
						}

						//on change la taille
						trame[7]=(byte)((byte)commande[7] + 2);
						CalculerCRC(trame);
						trame.Add((byte)(CRC / 256));
						trame.Add((byte)(CRC % 256));
						CoderTrame(ref trame);
						trame=Stuffer(trame);

						//on change la taille
						reponse.Capacity=trame.Count;

						this.EstTailleRéponseDéterminée=true;
					}
					catch(Exception ex)
					{
						TracageErreurs.TraceErreur.TracerErreur(ex);
					}
				}
			}
		}

		/// <summary>
		/// Formater la trame reçue
		/// </summary>
		/// <param name="codeOp">code opération</param>
		/// <param name="adresse">adresse</param>
		/// <param name="data">données</param>
		/// <param name="taille">taille</param>
		protected override void FormaterTrame(byte codeOp, int adresse, ref string data, byte taille)
		{
			// Header layout: start 0x04, panel address, 0, 24-bit memory address big-endian,
			// length, opcode, then data, then the CRC high and low bytes. Example: address 1732224
			// = 0x1A6E80 gives 1A 6E 80.
			commande.Clear();
			commande.Add((byte)(0x04)); //Début trame
			commande.Add((byte)adresseCentrale);
			commande.Add((byte)(0x00)); //Emplacement centrale (toujours 0)
			commande.Add((byte)(adresse / 0x010000));//Adresse mémoire 1
			commande.Add((byte)((adresse / 0x000100) % 0x000100));//Adresse mémoire 2
			commande.Add((byte)(adresse % 0x000100));//Adresse mémoire 3
			commande.Add((byte)(taille)); //Taille
			commande.Add((byte)(codeOp)); //OpCode
			// Called before the data bytes are added, so the USB reply-size estimate for opcodes
			// 0x18 and 0x0B copies only the header.
			this.SetTailleRéponse(codeOp);

			while (data!="")
			{
				commande.Add(byte.Parse(data.Substring(0,2),System.Globalization.NumberStyles.HexNumber)); 
				data=data.Substring(2);

			}
			
			// The CRC is computed on the unescaped frame. CoderTrame and escaping come after, and
			// reordering them would change the checksum the panel checks.
			CalculerCRC(commande);
			commande.Add((byte)(CRC / 256)); //Modulo CRC
			commande.Add((byte)(CRC % 256)); //Reste CRC
			
			SetTrameEmise();

			CoderTrame(ref commande);
			
			StuffeCommande();	
		}

		/// <summary>
		/// Calul du CRC.
		/// </summary>
		/// <param name="commande">la commande</param>
		protected override void CalculerCRC(System.Collections.ArrayList commande)
		{
			// The CRC starts at the address byte: the 0x04 start byte at index 0 is skipped, and
			// three zero bytes are pushed after the data to flush the shift register.
			CRC=0;
			for(int i=1;i < commande.Count;i++)
			{
				CrcEngine((byte)commande[i]);
			}
			CrcEngine(0x00); //Fin de trame
			CrcEngine(0x00);
			CrcEngine(0x00);
		}

		/// <summary>
		/// Calcul du CRC
		/// </summary>
		/// <param name="commande">la commande</param>
		protected override void CalculerCRC(string commande)
		{
			System.Collections.ArrayList d=new System.Collections.ArrayList();
			while(commande.Length > 0)
			{
				d.Add(byte.Parse(commande.Substring(0,2),System.Globalization.NumberStyles.HexNumber));
				commande=commande.Substring(2);
			}
			CalculerCRC(d);
		}

	
		protected override bool estCrcValide()
		{
            string crc;
            // A received frame ends with two CRC bytes and one end byte. Those three bytes are
            // removed before the CRC is recomputed, so the CRC covers the same span as on
            // transmission.
            crc = ((byte)reponse[reponse.Count - 3]).ToString("X02") + ((byte)reponse[reponse.Count-2]).ToString("X02");

            // After this the response list no longer holds its trailer, and later reads use
            // offsets from the start of the frame only.
            reponse.RemoveAt(reponse.Count-1);
			reponse.RemoveAt(reponse.Count-1);
            reponse.RemoveAt(reponse.Count - 1);
			
			CalculerCRC(reponse);
            string vcrc=((byte)(CRC / 256)).ToString("X02") + ((byte)(CRC % 256)).ToString("X02");
			
			return (crc==vcrc);
		}

		private void CrcEngine(byte carac)
		{
			for(int i=0;i < 8;i++)
			{
				this.CRC*=2;
				// Tests the top bit of the data byte: any byte of 128 or more doubled goes past
				// 255. That bit becomes the new low bit of the CRC. Example: 0x80*2=256 gives
				// CRC++.
				if ((carac * 2) > 255)
				{
					CRC++;
				}
				// The byte cast drops the shifted-out bit, so the next pass tests the following
				// bit.
				carac*= 2;
				// Bit 16 set means a 1 left the 16-bit register, so the polynomial is XORed in
				// before masking back to 16 bits.
				if ((CRC & 0x010000)!=0)
				{
					CRC^=POLY_CRC;
				}
				CRC&=0xFFFF;
			}
		}

		private int CrcEngine(byte carac,int Crc)
		{
			byte lc = carac;
			int InCrc = Crc;
			for (int i = 0; i < 8; i++)
			{
				InCrc = InCrc * 2;
				// Tests the top bit of the data byte, as CrcEngine(byte) does.
				if ((lc * 2) > 0xFF)
				{
					InCrc++;
				}

				lc = (byte)(lc * 2);
				lc = (byte)(lc % 256);

				if ((InCrc & 0x010000) != 0)
				{
					InCrc ^= POLY_CRC;
				}
				InCrc &= 0xFFFF;
			}
			return InCrc;
		}

		/// <summary>
		/// Computes the CRC over a hex string, two characters per byte, then adds the same three
		/// zero flush bytes as CalculerCRC. An odd-length string fails on the last Substring.
		/// </summary>
		protected override int CalculerCRC16(string vcommande)
		{
			int i=0;
			int Crc;
			int data;
			Crc = 0;
			for(i=0;i < vcommande.Length;i+=2)
			{
				data=int.Parse(vcommande.Substring(i,2),System.Globalization.NumberStyles.HexNumber);
				Crc=this.CrcEngine((byte)data,Crc);
			}
			for(i=0;i <= 2;i++)
			{
				Crc=this.CrcEngine(0x00,Crc);
			}
			
			return Crc;
		}

		/// <summary>
		/// Stuff de la chaîne
		/// </summary>
		/// <param name="commandeNonStuffée">La commande non stuffée</param>
		/// <returns>Commande stuffée</returns>
		private System.Collections.ArrayList Stuffer(System.Collections.ArrayList commandeNonStuffée)
		{
			// The start byte 0x04 is written raw and only the bytes after it are escaped. This
			// keeps 0x04 and 0x06 unique as frame delimiters in the stream.
			System.Collections.ArrayList retour = new System.Collections.ArrayList();
			retour.Add((byte)(0x04));
			for(int i=1;i < commandeNonStuffée.Count;i++)
			{
				switch((byte)commandeNonStuffée[i])
				{
					// Each reserved byte (0x03, 0x04, 0x05, 0x06 and the escape 0x10 itself)
					// becomes 0x10 followed by the byte plus 0x10, except 0x10, which is doubled.
					// Example: 0x04 becomes 10 14.
					case 0x06:
						retour.Add((byte)(0x10));
						retour.Add((byte)(0x16));
						break;
						
					case 0x04:
						retour.Add((byte)(0x10));
						retour.Add((byte)(0x14));
						break;
		
					case 0x05:
						retour.Add((byte)(0x10));
						retour.Add((byte)(0x15));
						break;
						
					case 0x03:
						retour.Add((byte)(0x10));
						retour.Add((byte)(0x13));
						break;

					case 0x10:
						retour.Add((byte)(0x10));
						retour.Add((byte)(0x10));
						break;

					default:
						retour.Add(commandeNonStuffée[i]);
						break;
				}
			}
			// The end byte 0x06 is added after escaping, so it is never escaped.
			retour.Add((byte)(0x06));
			return retour;
		}

		/// <summary>
		/// Commande stuffée
		/// </summary>
		private void StuffeCommande()
		{
			// Same escaping as Stuffer, applied to the command into trameEmise. Both tables must
			// stay identical.
			trameEmise.Clear();
			trameEmise.Add((byte)(0x04));
			for(int i=1;i < commande.Count;i++)
			{
				switch((byte)commande[i])
				{
					case 0x06:
						trameEmise.Add((byte)(0x10));
						trameEmise.Add((byte)(0x16));
						break;
						
					case 0x04:
						trameEmise.Add((byte)(0x10));
						trameEmise.Add((byte)(0x14));
						break;
		
					case 0x05:
						trameEmise.Add((byte)(0x10));
						trameEmise.Add((byte)(0x15));
						break;
						
					case 0x03:
						trameEmise.Add((byte)(0x10));
						trameEmise.Add((byte)(0x13));
						break;
					case 0x10:
						trameEmise.Add((byte)(0x10));
						trameEmise.Add((byte)(0x10));
						break;

					default:
						trameEmise.Add(commande[i]);
						break;
				}
			}
			trameEmise.Add((byte)(0x06));
		}
	}
}
