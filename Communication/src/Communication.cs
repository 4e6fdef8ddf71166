namespace Communication
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Collections;
	using System.Threading;
	using System.Windows.Forms;
	using TracageErreurs;

	/// <summary>
	/// Summary description for Réseau_IP.
	/// </summary>
	public class Réseau_IP : Réseau
	{
		#region ATTRIBUTS
		// Informations sur le serveur auquel on doit se connecter
		private IPAddress  serverIP;
		private int portIP = 10001;
		TcpClient socket;

		private string adresseIP = "";
		#endregion
		
		#region CONSTRUCTEURS
		public Réseau_IP(string nomRéseau, int indexRéseau, string argumentRéseau, TypeRéseau typeRéseau) : base (nomRéseau, indexRéseau, argumentRéseau, typeRéseau)
		{
			timeOut = 2000;
			try
			{
				if (argumentRéseau.Contains("-"))
				{
					argumentRéseau = argumentRéseau.TrimEnd(new Char[]{'_'});
					adresseIP = argumentRéseau.Substring(0, argumentRéseau.IndexOf('-'));
					adresseIP = adresseIP.Trim();
					if (!adresseIP.StartsWith("DNS:"))
					{
						string[] adresse = adresseIP.Split('.');
						this.adresseIP = int.Parse(adresse[0])+"."+int.Parse(adresse[1])+"."+int.Parse(adresse[2])+"."+int.Parse(adresse[3]);
					}
					// The port is whatever follows the first '-'. Without a '-', the default 10001
					// is kept.
					portIP = Int32.Parse(argumentRéseau.Substring(argumentRéseau.IndexOf('-')+1, argumentRéseau.Length - argumentRéseau.IndexOf('-')-1));
				}
				else
				{
					this.adresseIP = argumentRéseau;

				}
			}
			catch
			{
			}
			// This test looks at the raw argument, not the parsed address, so an argument shorter
			// than 4 characters throws here. Parse errors above are swallowed, and IPAddress.Parse
			// then fails on whatever adresseIP holds.
			if (argumentRéseau.Substring(0, 4) == "DNS:")
			{
				// Only the first address returned by DNS is used. An empty result throws.
				serverIP = Dns.GetHostAddresses(adresseIP.Substring(4))[0];
                return;
            }
            serverIP = IPAddress.Parse(adresseIP);		
		}
		#endregion
		
		#region PROPRIETES
		public override string ArgumentRéseau
		{
			set
			{
				this.argumentRéseau = value;
				// As in the constructor, trailing underscores are removed and the octets are
				// normalised.
				if (argumentRéseau.Contains("-"))
				{
					this.adresseIP = argumentRéseau.Substring(0, argumentRéseau.IndexOf('-'));
					adresseIP = adresseIP.Trim();
					if (!adresseIP.StartsWith("DNS:"))
					{
						string[] adresse = adresseIP.Split('.');
						this.adresseIP = int.Parse(adresse[0])+"."+int.Parse(adresse[1])+"."+int.Parse(adresse[2])+"."+int.Parse(adresse[3]);
					}
					this.portIP = Int32.Parse(argumentRéseau.Substring(argumentRéseau.IndexOf('-')+1).TrimEnd(new Char[]{'_'}));
				}
				else
				{
					this.adresseIP = argumentRéseau;
				}

				if (argumentRéseau.Substring(0, 4) == "DNS:")
				{
					serverIP = Dns.GetHostAddresses(adresseIP.Substring(4))[0];
				}
				else
				{
					serverIP = IPAddress.Parse(adresseIP);
				}
			}
		}

		public int PortIP
		{
			// ne pas utiliser cette propriété si on ne sais pas si le port est utilisable
			set
			{
				this.portIP = value;
			}
		}
		#endregion

		#region METHODES
		public override bool EmettreTrame(string trame, ref ArrayList reponse, TypeCentrale typeCentrale)
		{
			return false;
		}

		public override int TimeOut
		{
			get
			{
				return timeOut;
			}
			set
			{
				// Kept for the next opening, and given to the socket at once when it is open.
				timeOut=value;
				if (estSocketOuvert)
					socket.ReceiveTimeout=value;
			}
		}
		

		public override string Tampon(bool nettoyage)
		{
			// When no socket is open, the connection is closed again before the local buffer is
			// returned.
			if (!this.estSocketOuvert)
			{
				FermerCommunication();
				return this.TamponLocal;
			}
			else
			{
				return this.TamponLocal;
			}
		}

		// Méthode peut-on écrire dans la communication ?
		public override bool OuvrirCommunication()
		{
			// Nouvelle socket sur l'IP désirée et avec un attribut de temps d'attente en lecture
			// Initialisé à 2s, ou à la valeur donnée par TimeOut.
			socket = new TcpClient();
			socket.ReceiveTimeout = timeOut;

			try
			{
				socket.Connect(serverIP, portIP);
			}
			catch (SocketException ex)
			{
				System.Console.WriteLine(ex.Message);
				this.estSocketOuvert = false;
				return false;
			}

			// On purge le buffer de réception car lorsque le gestionnaire d'accès reçoit une connexion
			// il envoie l'info qu'il est prêt... pour l'effacer
			PurgerBuffer();
			this.estSocketOuvert = true;
			return true;
		}

		// Méthode pour fermer la communication
		public override void FermerCommunication()
		{
			if (estSocketOuvert)
			{
				// The socket is closed only when it is marked open, and the flag is cleared in
				// either case, so calling this twice does nothing more.
				socket.Client.Close();
			}
			this.estSocketOuvert = false;
		}

		public override bool EmettreTrame(string trame, ref ArrayList reponse)
		{
			byte[] bTrame = System.Text.Encoding.Default.GetBytes(trame);

			//si la socket n'est pas ouverte on l'ouvre avant d'emettre
			if (!estSocketOuvert)
			{
				if (!OuvrirCommunication())
				{
					return false;
				}
			}

			try
			{
				socket.GetStream().Write(bTrame, 0, bTrame.Length);
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex.Message);
				FermerCommunication();
				return false;
			}
			
			// The pause leaves the unit time to answer. Only one byte of the reply is read; -1,
			// the end of the stream, is no answer.
			Thread.Sleep(150);

			try
			{
				reponse.Clear();
				int octet = socket.GetStream().ReadByte();
				if (octet == -1)
					return false;
				reponse.Add((byte)octet);
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex.Message);
				// On a read failure the connection stays marked open, unlike a write failure.
				return false;
			}

			return true;
		}

		/// <summary>
		/// Refonte de la méthode EmettreTrames pour la simplifier un max et lui faire faire + de contrôle d'erreurs
		/// </summary>
		/// <param name="trame">la trame à émettre sur la centrale</param>
		/// <param name="reponseTrame">la réponse retournée par la centrale</param>
		/// <param name="centrale">la centrale pour laquelle on émet la trame</param>
		/// <returns>true si ok (pas de time out)</returns>
		public override bool EmettreTrame(ArrayList trame, ref ArrayList reponseTrame, Centrale centrale, int pause)
		{
			//Ouvre le port si il n'est pas ouvert et sort si il ne peut pas
			if (!estSocketOuvert)
			{
				if (!OuvrirCommunication())
				{
					return false;
				}
			}

			//envoi de la trame sur le réseau
			try
			{
				//Envoi TcpIp
				socket.GetStream().Write((byte[])trame.ToArray(typeof(byte)), 0, trame.Count);
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex.Message);
				FermerCommunication();
				return false;
			}
			
			//Le thread est mis en attente en fonction du paramètre pause
			if (pause != 0)
			{
				Thread.Sleep(pause);
			}
			//On lit la réponse
			return SocketReceive(ref reponseTrame, centrale.TypeCentrale);
		}

		// Méthode de purge du buffer de réception sur la connexion IP
		private void PurgerBuffer()
		{
			// The wait gives the unit time to send its greeting. Only bytes already available when
			// the loop checks are discarded.
			Thread.Sleep(100);
			while (socket.GetStream().DataAvailable)
			{
				socket.GetStream().ReadByte();
			}
		}

		/// <summary>
		/// Méthode de réception avec timeOut commandé sur la lecture du Stream de la Socket
		/// </summary>
		/// <returns>true : bonne réception avec time out à false, false : time out</returns>
		/// <param name="typeCentrale">le type de centrale commandée</param>
		/// <param name="reponseTrame">réponse retournée par la centrale avec un timeout dans le Stream défini</param>
		protected bool SocketReceive(ref ArrayList reponseTrame, TypeCentrale typeCentrale)
		{
			//On nettoie la limace avant réception
			reponseTrame.Clear();
			int octetLu;
			bool receptionOK = false;
			
			switch (typeCentrale)
			{
				case TypeCentrale.C4Plus:
				case TypeCentrale.C4PlusIO:
				case TypeCentrale.C4PlusFX:
				{
					// La nouvelle norme de réponse est : 23 octets
					// Donc on lit jusqu'à avoir 23 octets OU QUE LA SOCKET SOIT FERMEE !
					// ATTENTION : il est super important que la fermeture se fasse bien
					// cotés centrales
					while (true)
					{
						// The reply is complete only once exactly 23 bytes have arrived. A closed
						// stream returns false, and a read timeout exits with receptionOK still
						// false.
						try
						{
							octetLu = socket.GetStream().ReadByte();
							if (octetLu != -1)
							{
								reponseTrame.Add((byte)octetLu);
								if (reponseTrame.Count == 23)
								{
									receptionOK = true;
									break;
								}
							}
							else
							{
								return false;
							}
						}
						catch(SocketException ex)
						{
							System.Console.WriteLine("Thread : " + ex.Message);
							break;
						}
						catch(Exception ex)
						{
							System.Console.WriteLine("Thread : " + ex.Message);
							break;
						}
					}
					break;
				}
				// This model is never read over this link, so the call always reports failure.
				case TypeCentrale.C4PlusBio:
				{
					return false;
				}
				case TypeCentrale.C1P2FX:
				case TypeCentrale.C1BioVein:
				case TypeCentrale.C4PlusFX4_0:
				case TypeCentrale.Genius:
				{
					octetLu = 0;
					bool esc = false;

					try
					{
						// Escaped frames: the terminator 6 is only taken as end of reply when it
						// arrives unescaped. Byte 16 flags that the next byte is escaped, and the
						// flag itself is never stored.
						while (true)
						{
							//on lit le prochain octet du stream
							try
							{
								octetLu = socket.GetStream().ReadByte();
							}
							catch(SocketException ex)
							{
								System.Console.WriteLine("Thread : " + ex.Message);
								break;
							}
							catch(Exception ex)
							{
								System.Console.WriteLine("Thread : " + ex.Message);
								break;
							}

							//Si l'octet 6 est recu (réponse totale) :
							//on ajoute l'octet lu
							//on passe l'attribut receptionOK = true
							//on sort de la boucle while de lecture de la Stream
							// 
							// NOTE : PAS LA PEINE DE LIRE LE RESTE DU STREAM, y'en a pas en théorie...
							// DONC SI CE PROTOCOLE RECOIT DES INFOS EN PLUS, SOIT IL FAUT CHANGER ICI,
							// SOIT LA CENTRALE FAIT UN TIMEOUT QUI DECONNECT LE PORT !
							if (octetLu == 6)
							{
								reponseTrame.Add((byte)octetLu);
								receptionOK = true;
								break;
							}
							//si l'octet -1 : fin de stream
							//on sort de la boucle
							if (octetLu == -1)
							{
								break;
							}

							// After a 16, codes 22, 20, 21 and 19 decode to 6, 4, 5 and 3, and 16
							// stays 16. Any other byte is stored as received, so 16 22 becomes a
							// literal 6 in the reply.
							if (esc)
							{
								esc = false;
								switch (octetLu)
								{
									case 22:
										octetLu = 6;
										break;
									case 20:
										octetLu = 4;
										break;
									case 21:
										octetLu = 5;
										break;
									case 19:
										octetLu = 3;
										break;
									case 16:
										octetLu = 16;
										break;
								}
								reponseTrame.Add((byte)octetLu);
							}
							else if (octetLu==16)
							{
								esc = true;
							}
							else
							{
								reponseTrame.Add((byte)octetLu);
							}
						}
					}
					catch(System.IO.IOException ex)
					{
						System.Console.WriteLine("Thread : " + ex.Message);
					}
					break;
				}
			}

			return receptionOK;
		}
		#endregion
	}

	/// <summary>
	/// Liste des différents types de réseaux disponibles pour les centrales
	/// </summary>
	public enum TypeRéseau
	{
		PortSérie = 1,
		IP = 2,
		Modem = 3,
		USB = 4
	}

	/// <summary>
	/// Liste des différents statuts qu'une centrale peut avoir
	/// </summary>
	public enum StatutCentrale
	{
		Déconnectée,
		TypeIncompatible,
		VersionIncompatible,
		MotPasseIncorrect,
		Reset,
		Nominal,
		MAJ,
		Collecte,
		Occupée,
		EcritureFlash,
		HorsConnexion,
		RéseauIndisponible,
		CommunicationMonoCentrale,
		InitLecteur,
		// Other names of the states above, as the service reads them.
		Init = Nominal,
		Prête = Nominal,
		ClientWeb = HorsConnexion,
		Initialisation = Reset,
		Programmation = EcritureFlash
	}

	/// <summary>
	/// Enumération pour différencier les centrales
	/// </summary>
	public enum TypeCentrale
	{
		Genius = 58,
		C1BioVein = 49,
		C1P2FX = 22,
		C4Plus = 16,
		C4PlusIO = 17,
		C4PlusFX = 18,
		C4PlusBio = 19,
		C4PlusFX4_0 = 20,
		C4PlusEX = 15,
		BioVein = C1BioVein
	}
	
	/// <summary>
	/// Liste des différente type de lecteurs existant à ce jour
	/// </summary>
	public enum TypeLecteur	
	{
		LecteurMifaire			= 20,
		LecteurBioFX485			= 48,
		LecteurGemEasy485		= 64,
		LecteurProx485			= 96,
		WiegandEDEN				= 10,
		BioFxProx				= 77,
		CBMProx					= 66,
		BioVein					= 99,
		CR_QE					= 110,
		CR_02					= 111,
		CY_01					= 112,
		MC_01					= 113,
		MC_02					= 114,
		CBM600Proximity			= 116,
		CYT_02					= 117,
		GTP_QE					= 118
	}

	/// <summary>
	/// Liste exhaustive des types de traçabilité d'accès possible pour les centrales
	/// </summary>
	public enum TrazApb
	{
		traTout = 0,
		traGroupe = 1,
		traBadge = 2,
		traESBadge = 3,
		traEntreBadge = 4,
		traSortieBadge = 5,
		AsAPBCentrale = traBadge,
		sortantaentrant = traEntreBadge,
		entrantasorti = traSortieBadge
	}

	/// <summary>
	/// Liste des types de programmation possible sur une centrale : Finie, en attente ou en cours ; ou en echec
	/// </summary>
	public enum TypeProgrammation
	{
		ProgrammationFinie = 0,
		ProgrammationEnAttente = 1,
		ProgrammationEnCours = 2,
		ProgrammationEchec = 3,
		// Value of the column Centrale.TypeProgrammation that forces the programming.
		Normal = 1
	}

	/// <summary>
	/// Natures d'évènements (table TypeEvènement) que le service compare ou insère
	/// </summary>
	public enum TypeEvènement
	{
		SORTIE_ACTIVEE = 9,
		DECLENCHEMENT_AUTOMATISME = 24,
		FIN_AUTOMATISME = 25,
		DBChange = 37,
		CommandeEnAttente = 42,
		Deconnexion = 44,
		Connexion = 45,
		BadgeEncode = 46,
		DEFAUT_TENSION_BATTERIE_RESEAU = 47,
		DEFAUT_SECTEUR = 48,
		DEFAUT_BATTERIE = 49,
		SORTIE_ACTIVEE2 = 50,
		DECONNEXION = Deconnexion
	}

	/// <summary>
	/// Etapes de programmation : le mode de Mappage.GetFichierFlash
	/// </summary>
	public enum EtapesProgrammation
	{
		Programmation = 1,
		ProgrammationLecteur = 2,
		ProgrammationCarteEntrée = 3,
		ProgrammationCarteSortie = 4
	}

	/// <summary>
	/// Destinataires d'une remise à zéro de l'anti-passback
	/// </summary>
	public enum DestinataireAPB
	{
		CentraleEtLecteurs = 1
	}

	public static class Commande
	{
		/// <summary>
		/// Types de la table AutoCommande
		/// </summary>
		public enum ZoneCommande
		{
			ComBadge = 1,
			ComZone = 3
		}
	}
}
