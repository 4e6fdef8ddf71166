/*
 * Reads the connection settings from an XML file when an instance is built, then offers many small
 * database methods for centrales, readers, cards, badges, counters, zones and queued commands.
 * Each method builds its SQL text by concatenating its arguments, asks DataAccess.DataProvider for
 * a DataAccess object using the stored connectionString and providerName, and runs one scalar
 * query, dataset query or non-query, or several for some methods. No connection is kept between
 * calls, and most updates go through ExecuteAction. Upgrade methods work in pairs: a
 * GetDemandeUpgrade query lists pending flash files, and the matching ResetUpgrade writes '0' back
 * to clear the request. Some readers fall back to a default such as 0, 2, "0000" or false when the
 * value is missing, while others let parse or indexing exceptions reach the caller.
 */
using System;
using System.Data;





namespace MappingServiceBdd
{
    /// <summary>
    /// Classe Mapping du service de mapping
    /// </summary>
    public partial class Mappage
	{
        //---------------------- Constantes ------------------------
        private const int TAILLE_IMAGE = 44272;
        /// <summary>
        /// Byte sizes for the image buffers declared below; the first three size ImageFutureSPI,
        /// ImageFuture and ImageFutureResid when an instance is created.
        /// </summary>
        private const int TAILLE_IMAGE_SPI = 96432;
        private const int TAILLE_IMAGE_RESID = 528;
        private const int TAILLE_IMAGE_BIOVEIN = 65600;

        private int Parametre;
        /// <summary>
        /// Set once by the constructor and passed with providerName to DataProvider.GetDataAccess
        /// by every query method, so nothing works unless the constructor succeeded.
        /// </summary>
        private string connectionString;
        private string providerName;

        //------------------- Variables globales -------------------
        private DataSet dsRéseauxEtCentrales;
        private DataTable dtRéseaux;
        private DataTable dtCentrales;

        private bool FXPresente;
        private bool C4PlusPresente;
        private bool C1P2FXPresente;

        /// <summary>
        /// Read from connexion.xml by the constructor and exposed read-only through PosteActuel.
        /// </summary>
        private int posteActuel;

        private OuvertureEventHandler ouvertureHandler;
        private SortieEventHandler sortieHandler;
        private int _centrale;

        public int PosteActuel
        {
            get
            {
                return posteActuel;
            }
        }

        /// <summary>
        /// Allocated at fixed sizes with each instance, whatever the connected equipment.
        /// </summary>
        private byte[] ImageFutureSPI = new byte[TAILLE_IMAGE_SPI]; //Voir le fichier des Constantes
        private byte[] ImageFuture = new byte[TAILLE_IMAGE]; //Voir le fichier des Constantes
        private byte[] ImageFutureResid = new byte[TAILLE_IMAGE_RESID];
        private int[] TablePlages = new int[100];
        
        /// <summary>
        /// Appended to the connection string read from file whenever the provider is neither SQL
        /// Server nor System.Data.SqlClient.
        /// </summary>
        private string wossrapd = "PLACEHOLDER_DB_PASSWORD";

        //------------------- Initialisations ----------------------
        public Mappage()
        {
            // The configuration folder is fixed, and ReadXml throws if connexion.xml is missing
            // there, so the object cannot be built without that file.
            string Chemin = @"C:\eden_config\";
            DataSet Infos = new DataSet();
            Infos.ReadXml(Chemin + "connexion.xml");

            // Only the first row of the first table is used; int.Parse throws if posteActuel is
            // absent or not numeric.
            posteActuel = int.Parse(Infos.Tables[0].Rows[0]["posteActuel"].ToString());
            providerName = Infos.Tables[0].Rows[0]["providerName"].ToString();
            
            // The provider name is upper-cased before the comparison, so "SqlServer" or
            // "system.data.sqlclient" also match. For those the string is used as read; for any
            // other provider the password field is appended with no separator, so the file's
            // string must already end where that text belongs.
            if(providerName.ToUpper() != "SQLSERVER" && providerName.ToUpper() != "SYSTEM.DATA.SQLCLIENT")
                connectionString = Infos.Tables[0].Rows[0]["connectionString"].ToString() + wossrapd;
            else
                connectionString = Infos.Tables[0].Rows[0]["connectionString"].ToString();
            
        }

        #region getValeurs


        /// <summary>
        /// A NULL column reads as an empty string through DBNull.ToString(), so a missing row, a
        /// NULL value and an empty value all give "0000".
        /// </summary>
        public string GetMotDePasseByCentrale(int centrale)
        {
            string requete = "SELECT MotPasse FROM centrale WHERE Centrale = " + centrale;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            object value = DA.ExecuteScalar(requete);

            if (value != null && value.ToString() != "")
                return value.ToString();
            
            return "0000";
        }

        /// <summary>
        /// A missing row makes ExecuteScalar's null result throw on ToString. That exception, any
        /// query error and a non-numeric value are all swallowed, and 0 is returned.
        /// </summary>
        public int GetIndexAutomatisme(int centrale, long badge )
        {
            string requete = "SELECT Automatisme FROM Automatisme WHERE Centrale = " + centrale + " AND IndexCentrale = " + badge ;

            int index = 0;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            try
            {
                index = int.Parse(DA.ExecuteScalar(requete).ToString());
            }
            catch{}

            return index; 
        }

        /// <summary>
        /// The percentage is written as given, with no range check; the lecteur and card variants
        /// below follow the same pattern for their own tables.
        /// </summary>
        public void UpdateAvancementProgrammation(int centrale, int pourcentage)
        {

            string requete = "UPDATE centrale SET ratio=" + pourcentage + " WHERE centrale=" + centrale;

            ExecuteAction(requete);
        }

        /// <summary>
        /// Deletes every queued CommandeCom row with CodeOp 16, whatever its centrale.
        /// </summary>
        public void ResetArrêtApplication()
        {
            string requete = "DELETE FROM commandeCom WHERE CodeOp=16";  
            ExecuteAction(requete);
        }
        
        public void UpdateAvancementProgrammationLecteur(int lecteur, int pourcentage)
        {

            string requete = "UPDATE lecteur SET ratio=" + pourcentage + " WHERE lecteur=" + lecteur;

            ExecuteAction(requete);
        }

        public void UpdateAvancementProgrammationCarteEntrée(int centrale, int adresse, int pourcentage)
        {

            string requete = "UPDATE carteEntrées SET ratio=" + pourcentage + " WHERE centrale=" + centrale + " AND adresse=" + adresse;
                            
            ExecuteAction(requete);
        }

        public void UpdateAvancementProgrammationCarteSortie(int centrale, int adresse, int pourcentage)
        {

            string requete = "UPDATE carteIO SET ratio=" + pourcentage + " WHERE centrale=" + centrale + " AND adresse=" + adresse;

            ExecuteAction(requete);
        }
        
        /// <summary>
        /// A null string becomes empty, and single quotes are doubled so the text stays one SQL
        /// string literal; the row is queued with typeCommande 20.
        /// </summary>
        public void InsérerApprentissageTypeLecteur(string chaineByte)
        {
            string requete = "INSERT INTO AutoCommande(typeCommande, Commande) VALUES (20, '" + (chaineByte ?? "").Replace("'", "''") + "')";
            ExecuteAction(requete);
        }
        

        public void UpdateEtatDongle(int valeurDongle)
        {
            // No WHERE clause, so every row of réseau receives the same EtatDG value.
            string requete = "UPDATE réseau SET EtatDG=" + valeurDongle;
            ExecuteAction(requete);

        }

        /// <summary>
        /// The direct (int) cast only succeeds when the scalar is a boxed Int32. A null result,
        /// DBNull or another numeric type such as short or long throws, and the catch turns that
        /// into 0.
        /// </summary>
        public int GetStatutCentrale(int centrale)
        {
            string requete = "SELECT EtatCentrale FROM Centrale WHERE centrale=" + centrale;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            try
            {
                return (int)DA.ExecuteScalar(requete);
            }
            catch
            {
                return 0;
            }

        }

        /// <summary>
        /// Counts all badges in the same Série as the given badge. If badge 10 shares series 3 with
        /// two others, the count is 3 and the result is false. If it is alone, the count is 1 and
        /// the result is true. An unknown badge gives 0, which also returns true. A non-numeric
        /// result returns false.
        /// </summary>
        private bool estSeulBadgeDansSérie(long badge)
        {
            string requete = "SELECT Count(badge) " +
                             "FROM badge " +
                             "WHERE badge.[Série] In (SELECT " +
                             "                    Série " +
                             "                   FROM badge " +
                             "                   WHERE badge=" + badge + ")";

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            object resultat = DA.ExecuteScalar(requete);

            int nbTrouve;
            if (int.TryParse(resultat.ToString(), out nbTrouve))
            {
                if (nbTrouve <= 1)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public bool EstCommandeInitialisationPrésente()
        {
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            string requete = "SELECT count(CompteurCom) FROM CommandeCom WHERE CodeOP IN(1, 2)";

            // COUNT always yields one numeric row, so the parse only fails if the query itself
            // fails.
            int nbRésultats = int.Parse(DA.ExecuteScalar(requete).ToString());
            // One initialisation command (code 1 or 2) queued or more returns true.
            if (nbRésultats < 1)
                return false;

            return true;

        }

        /// <summary>
        /// A negative value is ignored and leaves passagesrestant unchanged; zero is written.
        /// </summary>
        public void UpdatePassagesRestants(long badge, int passagesRestants)
        {
            if (passagesRestants >= 0)
            {

                string requete = "UPDATE badge SET passagesrestant=" + passagesRestants + " WHERE badge=" + badge;

                ExecuteAction(requete);
            }
        }       

        /// <summary>
        /// Returns a 32 x 2 array indexed by position - 1. Column 0 is 1 when the row's modifier
        /// flag was set, and column 1 holds the stored value. Positions with no row stay [0, 0]. A
        /// position outside 1..32 throws IndexOutOfRangeException.
        /// </summary>
        public int[,] GetCompteursByCentrale(int centrale)
        {

            int[,] compteurs = new int[32, 2];

            string requete = "SELECT [position], valeurs, modifier FROM Compteur WHERE Centrale=" + centrale;
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DataTable dt = DA.GetDataSet(requete).Tables[0];

            int Modifier;
            
            int position;
            int valeur;

            foreach (DataRow dr in dt.Rows)
            {
                Modifier = 0;
                position = int.Parse(dr["position"].ToString());
                valeur = int.Parse(dr["valeurs"].ToString());

                if (bool.Parse(dr["Modifier"].ToString()))
                {
                    Modifier = 1;
                    // This clears modifier on every counter of the centrale, not just this row.
                    // The rows are already loaded, though, so later flagged rows still report 1.
                    // With positions 3 and 5 flagged, both get 1 and the UPDATE runs twice.
                    ExecuteAction("UPDATE Compteur SET modifier=0 WHERE centrale=" + centrale);
                }

                compteurs[position - 1, 0] = Modifier;
                compteurs[position - 1, 1] = valeur;

            }
            return compteurs;
        }

        /// <summary>
        /// Element i is written to Position i + 1, one UPDATE per element, so an array of 3 values
        /// updates positions 1, 2 and 3. Positions with no existing row are not created.
        /// </summary>
        public void UpdateCompteursCentrale(int centrale, int[] compteurs)
        {
            for (int i = 0; i < compteurs.Length; i++)
            {
                string requete = "UPDATE Compteur SET Valeurs=" + compteurs[i] + " WHERE centrale=" + centrale + " AND [Position]=" + (i + 1);
                ExecuteAction(requete);
            }
        }

        /// <summary>
        /// Returns activeConnexion parsed as a boolean; a missing row, a NULL or an unparsable
        /// value gives false.
        /// </summary>
        public bool EstHorsConnexion(int centrale)
        {
            string requete = "SELECT activeConnexion FROM centrale WHERE centrale=" + centrale;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            try
            {
                return bool.Parse(DA.ExecuteScalar(requete).ToString());
            }
            catch { return false; }

        }

        /// <summary>
        /// Centrale types 22, 58 and 49, and type 18 from version 64 upward, store one reader type
        /// per position in typeLecteurCentrale. For these, a missing row or NULL gives 2. Other
        /// centrales keep one TypeLecteur on the centrale row, and a missing centrale gives 0. Type
        /// 18 at version 63 takes the centrale-level path, while version 64 reads by position.
        /// </summary>
        public int GetTypeLecteurCentrale(int CentraleToGet, int typeCentrale, int positionLecteur, int VersionCentrale)
        {

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            bool lecteurParPosition;
            switch (typeCentrale)
            {
                case 22:
                case 58:
                    lecteurParPosition = true;
                    break;

                default:
                    lecteurParPosition = typeCentrale == 49 || (typeCentrale == 18 && VersionCentrale >= 64);
                    break;
            }

            if (lecteurParPosition)
            {
                string requete = "SELECT TypeLecteur FROM typeLecteurCentrale " +
                                 "WHERE Centrale=" + CentraleToGet + " AND [Position]=" + positionLecteur;

                DataTable dt = DA.GetDataSet(requete).Tables[0];

                if (dt.Rows.Count == 0)
                    return 2;
                else if (dt.Rows[0]["TypeLecteur"] == null || dt.Rows[0]["TypeLecteur"] == DBNull.Value)
                    return 2;
                else
                    return int.Parse(dt.Rows[0]["TypeLecteur"].ToString());
            }

            string requete2 = "Select TypeLecteur From Centrale Where Centrale=" + CentraleToGet;
            DataTable dt2 = DA.GetDataSet(requete2).Tables[0];

            if (dt2.Rows.Count == 0)
                return 0;

            return int.Parse(dt2.Rows[0]["TypeLecteur"].ToString());
        }

        /// <summary>
        /// No fallback: a missing reader makes ToString throw, and an empty or NULL value makes
        /// int.Parse throw.
        /// </summary>
        public int GetNuméroSérieFromLecteur(int lecteur)
        {
            string requete = "Select NuméroSérieBioFX From Lecteur Where Lecteur =" + lecteur;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            return int.Parse(DA.ExecuteScalar(requete).ToString());

        }
        
        /// <summary>
        /// Mode 1 reads the centrale's own flash file. Mode 2 reads the reader's file, joining its
        /// centrale to get TypeProgrammation. Any other mode leaves the query text empty. Rows[0]
        /// throws when nothing matches.
        /// </summary>
        public DataRow GetFichierFlash(int id, int mode)
        {
            string requete = "";

            switch (mode)
            {
                case 1:
                    requete = "SELECT fichierFlash, TypeProgrammation FROM centrale " +
                              "WHERE centrale=" + id;
                    break;

                case 2:
                    requete = "SELECT l.fichierFlash, TypeProgrammation FROM lecteur as l, centrale as c " +
                              "WHERE l.centrale=c.centrale AND lecteur=" + id;
                    break;
            }
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete).Tables[0].Rows[0];
        }


        /// <summary>
        /// Mode 3 targets an input card and mode 4 an output card, both found by centrale and
        /// address and joined to the centrale for TypeProgrammation.
        /// </summary>
        public DataRow GetFichierFlash(int centrale, int adresse, int mode)
        {
            string requete = "";

            switch (mode)
            {
                case 3:
                    requete = "SELECT c.fichierFlash, TypeProgrammation FROM carteEntrées as c, centrale as d " +
                              "WHERE c.centrale=d.centrale AND c.centrale=" + centrale + " AND c.adresse=" + adresse;
                    break;
                case 4:
                    requete = "SELECT c.fichierFlash, TypeProgrammation FROM carteIO as c, centrale as d " +
                              "WHERE c.centrale=d.centrale AND c.centrale=" + centrale + " AND c.adresse=" + adresse;
                    break;
            }
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete).Tables[0].Rows[0];
        }

        /// <summary>
        /// A request is pending when DemandeUpgrade is nonzero or FichierFlash holds anything other
        /// than '' or '0'. The caller checks the row count of the returned DataSet.
        /// </summary>
        public DataSet GetDemandeUpgradeCentrale(int centrale)
        {
            string requete = "SELECT " +
                             "   FichierFlash, TypeProgrammation " +
                             "FROM " +
                             "   centrale " +
                             "WHERE " +
                             "   (DemandeUpgrade<>0 OR (FichierFlash<>'' AND FichierFlash<>'0')) " +
                             "AND " +
                             "   centrale=" + centrale;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);
        }

        public void UpdateTestCartes(int centrale, string resultat)
        {
            string requete = "UPDATE centrale SET TestCartes='" + (resultat ?? "").Replace("'", "''") + "' WHERE centrale=" + centrale;

            ExecuteAction(requete);
        }

        /// <summary>
        /// Writes both fields that GetDemandeUpgradeCentrale tests, so the centrale no longer
        /// appears as pending afterwards.
        /// </summary>
        public void ResetUpgradeCentrale(int centrale)
        {
            string requete = "UPDATE Centrale SET DemandeUpgrade=0, FichierFlash='0' " +
                             "WHERE centrale=" + centrale;
            ExecuteAction(requete);
        }

        /// <summary>
        /// For readers there is no request flag: a FichierFlash other than '' or '0' alone marks
        /// the request, and ResetUpgradeLecteur clears it by writing '0'.
        /// </summary>
        public DataSet GetDemandeUpgradeLecteur(int centrale)
        {
            string requete = "SELECT " +
                             "   FichierFlash, [Position], lecteur " +
                             "FROM " +
                             "   lecteur " +
                             "WHERE " +
                             "   FichierFlash <> '' " +
                             "   AND " +
                             "   FichierFlash <> '0' " +
                             "   AND centrale=" + centrale;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);
        }

        public void ResetUpgradeLecteur(int lecteur)
        {
            string requete = "UPDATE lecteur " +
                             "SET FichierFlash= '0' " +
                             "WHERE lecteur=" + lecteur;
            ExecuteAction(requete);
        }

        /// <summary>
        /// Same pending rule as for readers, applied to output cards; each row's adresse is what
        /// ResetUpgradeCartesSorties needs to clear it.
        /// </summary>
        public DataSet GetDemandeUpgradeCartesSorties(int centrale)
        {
            string requete = "SELECT " +
                             "   FichierFlash, adresse " +
                             "FROM " +
                             "   CarteIO " +
                             "WHERE " +
                             "   FichierFlash <> '' " +
                             "AND " +
                             "   FichierFlash <> '0' " +
                             "AND centrale=" + centrale;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);
        }

        public void ResetUpgradeCartesSorties(int centrale, int adresse)
        {
            string requete = "UPDATE CarteIO " +
                             "SET FichierFlash= '0' " +
                             "WHERE centrale=" + centrale + " AND adresse=" + adresse;

            ExecuteAction(requete);
        }

        /// <summary>
        /// Same pending rule, applied to input cards; ResetUpgradeCartesEntrées clears each one by
        /// centrale and adresse.
        /// </summary>
        public DataSet GetDemandeUpgradeCartesEntrées(int centrale)
        {
            string requete = "SELECT " +
                             "   FichierFlash, adresse " +
                             "FROM " +
                             "   CarteEntrées " +
                             "WHERE " +
                             "   FichierFlash <> '' " +
                             "AND " +
                             "   FichierFlash <> '0' " +
                             "AND centrale=" + centrale;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);
        }

        public void ResetUpgradeCartesEntrées(int centrale, int adresse)
        {
            string requete = "UPDATE CarteEntrées " +
                             "SET FichierFlash= '0' " +
                             "WHERE centrale=" + centrale + " AND adresse=" + adresse;

            ExecuteAction(requete);
        }

        public void UpdateStatutProgrammation(int centrale, int statutProgrammation)
        {
            string requete = "UPDATE centrale SET StatutProgrammation=" + statutProgrammation + " WHERE centrale=" + centrale;

            ExecuteAction(requete);
        }


        /// <summary>
        /// Statuses 2, 3, 4 and 5 also clear DemandeConnexion, so GetDemandeConnexionModem stops
        /// reporting the connection request. Any other status leaves the request in place.
        /// </summary>
        public void UpdateStatutModem(int réseau, int statutModem)
        {
            string requete = "UPDATE Réseau SET StatutModem=" + statutModem +
                             " WHERE Réseau=" + réseau;

            ExecuteAction(requete);
            // Tentative de connexion sur le modem déclenchée par l'utilisateur
            if ((statutModem == 4) ||
                (statutModem == 5) ||
                (statutModem == 3) ||
                (statutModem == 2))
            {
                requete = "UPDATE Réseau SET DemandeConnexion=0 WHERE Réseau=" + réseau;
                ExecuteAction(requete);
            }
        }

        /// <summary>
        /// The shared path for non-query statements. Each call gets its own DataAccess, so
        /// successive calls from one method are not grouped together, and earlier statements stay
        /// applied if a later one throws.
        /// </summary>
        public void ExecuteAction(string requete)
        {
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DA.ExecuteNonQuery(requete);
        }


        /// <summary>
        /// ParamsModem is a bit set: 1 asks to set up the centrale, 2 to collect events and 4 to
        /// disconnect after setup. For example, 6 gives collect and disconnect but no setup. The
        /// return value is DemandeConnexion parsed as a boolean, and Rows[0] throws when the réseau
        /// does not exist.
        /// </summary>
        public bool GetDemandeConnexionModem(int réseau, 
                                             ref bool doitCollecterEvènements, 
                                             ref bool doitParamétrerCentrale, 
                                             ref bool doitDéconnecterAprèsParamétrage)
        {
            string requete = "SELECT DemandeConnexion, ParamsModem " +
                             "FROM Réseau " +
                             "WHERE Réseau = " + réseau;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DataSet Infos = DA.GetDataSet(requete);

            int paramsModem = int.Parse(Infos.Tables[0].Rows[0]["ParamsModem"].ToString());

            doitDéconnecterAprèsParamétrage = (paramsModem & 4) == 0 ? false : true;
            doitCollecterEvènements         = (paramsModem & 2) == 0 ? false : true;
            doitParamétrerCentrale          = (paramsModem & 1) == 0 ? false : true;
            return bool.Parse(Infos.Tables[0].Rows[0]["DemandeConnexion"].ToString());
        }

        

        /// <summary>
        /// For centrale types 22 and 58 the given centrale is left out of the result; for any other
        /// type every centrale is returned, including that one.
        /// </summary>
        public DataSet GetCentraleForRemiseAPG(int centrale, int typeCentrale)
        {
            string requete;
            if (typeCentrale == 22 ||
                typeCentrale == 58)
            {
                requete = "Select * From Centrale Where centrale <> " + centrale;
                
            }
            else            
                requete = "Select * From Centrale";

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);
        }

        /// <summary>
        /// Returns the badge stored with this biometric index. For example, index 12 stored on
        /// badge 5000 returns 5000 even if 7000 was passed. When no badge carries the index, the
        /// given badge number is returned unchanged.
        /// </summary>
        public long ExistantNuméroBadge(long Badge, long indexUser)
        {
            long retourBadge = Badge;
            
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DataSet DS = DA.GetDataSet
                ("SELECT Badge " +
                 "FROM Badge " +
                 "WHERE IndexBadgeBio = " + indexUser);

            if (DS.Tables[0].Rows.Count > 0)
            {
                retourBadge = long.Parse(DS.Tables[0].Rows[0]["Badge"].ToString());
            }

            return retourBadge;
        }
        /// <summary>
        /// Returns 0 when the badge is not found; a NULL IndexBadgeBio reads as "" and makes
        /// int.Parse throw.
        /// </summary>
        public int ExistantIndexEmpreinte(long Badge)
        {
            int IndexEmpreinte = 0;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DataSet DS = DA.GetDataSet
                ("SELECT IndexBadgeBio " +
                 "FROM Badge " +
                 "WHERE Badge = " + Badge);

            if (DS.Tables[0].Rows.Count > 0)
            {
                IndexEmpreinte = int.Parse(DS.Tables[0].Rows[0]["IndexBadgeBio"].ToString());
            }

            return IndexEmpreinte;
        }

        public bool estBadgeExistant(long badge)
        {
            string requete = "SELECT count(badge) FROM badge WHERE badge=" + badge;
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            // The (int) cast requires the provider to return COUNT as an Int32; any other boxed
            // type throws here.
            if ((int)DA.ExecuteScalar(requete) == 0)
                return false;
            else
                return true;
        }



        #endregion




        /// <summary>
        /// The badge goes into IndexAuto and IndexEmpreinte into NumAuto of the queued Autocommande
        /// row.
        /// </summary>
        public void ZoneCommande(long badge, int centrale, int typeCommande, long IndexEmpreinte)
        {
            string requete = "INSERT INTO Autocommande(TypeCommande, IndexAuto, Centrale, NumAuto) VALUES(" + typeCommande + "," + badge + "," + centrale + "," + IndexEmpreinte + ")";
            
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DA.ExecuteNonQuery(requete);
        }

       

        public DataSet GetConversionC4Plus(long typeEvènement)
        {
            // Rows come back sorted by C4Plus in ascending order.
            string requete = "Select * From ConversionEvt Where C4PlusEX=" + typeEvènement + " Order By C4Plus Asc";
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);
        }

        public void UpdateEncodéFromBadge(long badge)
        {
            string requete = "UPDATE badge SET encodé = 0 WHERE badge=" + badge;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DA.ExecuteNonQuery(requete);
        }

        public void UpdateOccupation(int zone, int occupation)
        {
            string requete = "UPDATE [zone] SET occupation=" + occupation + " WHERE [zone]=" + zone;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DA.ExecuteNonQuery(requete);
        }

        public DataSet GetZoneOccupationByLecteur(long lecteur)
        {
            // Lists each zone linked to the reader through ZoneLecteur with its current
            // occupation; a reader in several zones yields several rows.
            string requete = "SELECT [Zone].[Zone], [Zone].Occupation " +
                             "FROM Lecteur INNER JOIN ([Zone] INNER JOIN ZoneLecteur ON [Zone].[Zone] = ZoneLecteur.[Zone]) ON Lecteur.Lecteur = ZoneLecteur.Lecteur " +
                             "WHERE Lecteur.Lecteur=" + lecteur;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);
        }

        public bool ExistePlusdeUneCentraleAvecLecteurPassage()
        {
            // Counts the centrales that have at least one reader with AutoriseComptage set. The
            // result is true only for two or more, so a count of 1 returns false. The query is
            // executed twice.
            string requete = "SELECT count(Centrale) as NbCentraleComptage " +
                             "FROM Centrale " +
                             "WHERE Centrale IN " +
                                "(SELECT Centrale FROM Lecteur WHERE AutoriseComptage<>0)";
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            int nbCentrales = 0;
            if (DA.ExecuteScalar(requete) != null)
                nbCentrales = int.Parse(DA.ExecuteScalar(requete).ToString());

            if (nbCentrales <= 1)
                return false;

            return true;
        }

        /// <summary>
        /// A missing reader gives false. A NULL value reads as "" and makes bool.Parse throw.
        /// </summary>
        public bool LecteurAutoriseComptagePassages(long lecteur)
        {
            string requete = "Select AutoriseComptage From Lecteur Where Lecteur=" + lecteur;
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            if (DA.ExecuteScalar(requete) == null)
                return false;

            return bool.Parse(DA.ExecuteScalar(requete).ToString());
        }

        

        public void RAZBadgesFromCentrale(int centrale, int apbPasse)
        {
            // Resets StatutAPB to 0 for every badge whose last reader belongs to the centrale;
            // badges already at 0 or below are untouched.
            string requete = "Update Badge Set StatutAPB=0 Where StatutAPB>0 And DernierLecteur in" +
                             "(Select Lecteur From Lecteur Where Centrale=" + centrale + ")";

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            DA.ExecuteNonQuery(requete);
        }

        public void UpdateBadge(long badge, long StatutAPB, long dernierLecteur, string dateDernierPassage)
        {
            // The date string is parsed with the current culture and written between # delimiters.
            // In the pattern, "/" becomes the culture's date separator and "T" the culture's long
            // time pattern. An unparsable string throws before anything is sent.
            string requete = "UPDATE badge SET StatutAPB=" + StatutAPB +
                             ", DernierLecteur=" + dernierLecteur +
                             ", dateDernierPassage=#" + DateTime.Parse(dateDernierPassage).ToString("yyyy/MM/dd") + " " + DateTime.Parse(dateDernierPassage).ToString("T") + "#" +
                             " WHERE badge=" + badge;
      
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            DA.ExecuteNonQuery(requete);
            
        }

        public void EnvoyerCommandeCom(int codeOp, int centrale, string commande)
        {
            // A null command becomes empty, and single quotes are doubled so the text stays one
            // SQL string literal.
            string requete = "INSERT INTO CommandeCom(CodeOp, Centrale, Commande) VALUES(" + 
                             codeOp + "," + centrale + ",'" + (commande ?? "").Replace("'", "''") + "')";

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            DA.ExecuteNonQuery(requete);
            

        }

        public DataSet GetBadgeByBadge(long badge)
        {

            string requete = "SELECT * FROM Badge WHERE Badge = " + badge;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            return DA.GetDataSet(requete);
        }

        public void UpdateNiveauAlerteDansCentrale(long code)
        {
            // No WHERE clause, so every centrale receives the same NiveauAlerte.
            string requete = "UPDATE centrale SET NiveauAlerte=" + code;

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            DA.ExecuteNonQuery(requete);
        }

        public bool EstEmpreinteExigéeByLecteur(int lecteur)
        {
            string requete = "Select ExigeEmpreinte From Lecteur Where Lecteur=" + lecteur;
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            // A null or NULL result becomes "false". Any other text that is not a boolean makes
            // bool.Parse throw.
            object RetourRequete = DA.ExecuteScalar(requete);
            //EXIGER ou NON EXIGER Empreinte
            string RetourRequeteString = RetourRequete == null ? "" : RetourRequete.ToString();
            return bool.Parse(RetourRequeteString == "" ? "false" : RetourRequeteString);
        }



        public DataSet GetLecteurByCentraleEtPosition(int centrale, int position)
        {
            string requete = "SELECT Lecteur, ModeAPB, ModeTesteCycleAPB " +
                             "FROM Lecteur " +
                             "WHERE Centrale = " + centrale + " " +
                             "AND [Position] = " + position;

            // Returns one row per reader at that position on the centrale, or none.
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            return DA.GetDataSet(requete);
        }

        /// <summary>
        /// Methode qui retourne le type d'une centrale selon son numéro
        /// </summary>
        /// <param name="Centrale">Centrale voulue</param>
        /// <returns>Type de la centrale</returns>
        public int GetTypeCentraleByCentrale(int centrale)
        {
            String InfoLocation = "Select TypeCentrale From Centrale Where Centrale=" + centrale;
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            try
            {
                // Any failure, including a missing centrale or a non-numeric value, returns 0.
                return int.Parse(DA.ExecuteScalar(InfoLocation).ToString());
            }
            catch { return 0; }
        }


        public int GetVersionCentraleByCentrale(int centrale)
        {
            string InfoLocation = "Select version From Centrale Where Centrale=" + centrale;
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            // No fallback: a missing centrale or an unparsable version throws to the caller.
            return int.Parse(DA.ExecuteScalar(InfoLocation).ToString());
        }

        /// <summary>
        /// Methode qui retourne le type de lecteur d'une centrale selon son numéro
        /// </summary>
        /// <param name="Centrale">Centrale voulue</param>
        /// <returns>Type de lecteur de la centrale</returns>
        public int GetTypeLecteurByCentrale(int centrale)
        {
            String InfoLocation = "Select TypeLecteur From Centrale Where Centrale=" + centrale;
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            // A missing centrale gives 0. Otherwise the query runs a second time for the value.
            if (DA.ExecuteScalar(InfoLocation) == null)
                return 0;

            return int.Parse(DA.ExecuteScalar(InfoLocation).ToString());
        }

        /// <summary>
        /// Nature 0 queues a typeCommande 8 command with indexEmpreinte as NombreBadge, after
        /// deleting an identical pending one so only one exists per badge and finger. Natures 1 and
        /// 8 queue a typeCommande 4 command with NombreBadge 1, after removing every earlier type 4
        /// command for the badge. Both also replace the badge's AutoCommande type 30 row, with
        /// centrale 0. The CommandeCentrale insert runs last, once the deletions are done.
        /// </summary>
        public void InsérerCommandeJB(long badge, int indexEmpreinte, int nature, int centrale)
        {
            string requete = "";
            string requeteCC = "";

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            switch (nature)
            {
                case 0:
                         requete = "DELETE FROM CommandeCentrale WHERE typeCommande=8 AND Badge=" + badge + " AND NombreBadge = " + indexEmpreinte;
                         DA.ExecuteNonQuery(requete);

                         requeteCC = "INSERT INTO CommandeCentrale(typeCommande, Badge, NombreBadge, centrale) VALUES (8," + badge + ", " + indexEmpreinte + "," + centrale + ")";
                         ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + badge + " AND typeCommande = 30");
                         ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + badge + ", 0, 30)");
                        
                                break;
                case 1:
                case 8:
                            
                     requete = "DELETE FROM CommandeCentrale WHERE typeCommande=4 AND Badge=" + badge ;
                     DA.ExecuteNonQuery(requete);

                     requeteCC = "INSERT INTO CommandeCentrale(typeCommande, Badge, NombreBadge, centrale) VALUES (4," + badge + ",1," + centrale + ")";
                            ExecuteAction("DELETE FROM AutoCommande WHERE IndexAuto = " + badge + " AND typeCommande = 30");
                            ExecuteAction("INSERT INTO AutoCommande(IndexAuto, Centrale, typeCommande) VALUES (" + badge + ", 0, 30)");
                            break;
            }
  
                DA.ExecuteNonQuery(requeteCC);
        }

        /// <summary>
        /// Lists pending typeCommande 8 commands, the ones queued for nature 0, with the badge's
        /// fingerprint columns. The join means commands whose badge is missing from Badge are not
        /// returned.
        /// </summary>
        public DataSet GetCommandesBioVein()
        {
            string requete = "SELECT c.IndexCommande, c.typeCommande, c.Badge, c.NombreBadge, c.Centrale, c.Commande, b.Empreinte1, b.Empreinte2, b.EmpreinteBioVein1, b.EmpreinteBioVein2, b.IndexBadgeBio, c.IndexBadge " +
                             "FROM CommandeCentrale as c,Badge as b " +
                             "WHERE c.badge=b.badge AND typeCommande=8";

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);


        }

        /// <summary>
        /// Same join for pending typeCommande 4 commands, the ones InsérerCommandeJB queues for
        /// natures 1 and 8.
        /// </summary>
        public DataSet GetCommandesCBMProx3000()
        {
            string requete = "SELECT c.IndexCommande, c.typeCommande, c.Badge, c.NombreBadge, c.Centrale, c.Commande, b.Empreinte1, b.Empreinte2, b.EmpreinteBioVein1, b.EmpreinteBioVein2, b.IndexBadgeBio, c.IndexBadge " +
                             "FROM CommandeCentrale as c,Badge as b " +
                             "WHERE c.badge=b.badge AND typeCommande=4"; 

            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return DA.GetDataSet(requete);

        }

        /// <summary>
        /// Nature 0 stores a BioVein template: indexEmpreinte above 1 uses the second slot, so 2
        /// gives doigtEmpreinte2 and EmpreinteBioVein2, while 0 or 1 gives slot 1. Natures 1 and 8
        /// always use doigtEmpreinte1 and empreinte1. In each case the template goes through
        /// DA.Update rather than the SQL text, and the flag UPDATE runs both before and after it.
        /// </summary>
        public void UpdateEmpreinte(string empreinte, long badge, int indexEmpreinte, int nature)
        {
            string requete ="";
 
            DataAccess.DataAccess DA = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);

            switch (nature)
            {
                case 0:

                if (indexEmpreinte > 1)
                    requete = "UPDATE badge SET doigtEmpreinte2=1 WHERE badge = " + badge;
                else
                    requete = "UPDATE badge SET doigtEmpreinte1=1 WHERE badge = " + badge;

                DA.ExecuteNonQuery(requete);
                
                //-------------- sauvegarde de l'empreinte BioVein ...
                if (indexEmpreinte > 1) DA.Update("badge", "badge", badge, "EmpreinteBioVein2", empreinte);
                else DA.Update("badge", "badge", badge, "EmpreinteBioVein1", empreinte);

                DA.ExecuteNonQuery(requete);
                break;

                case 1:
                case 8:
                requete = "UPDATE badge SET doigtEmpreinte1=1 WHERE badge = " + badge;
                DA.ExecuteNonQuery(requete);


                //-------------- sauvegarde de l'empreinte SPI/PROX ...
                DA.Update("badge", "badge", badge, "empreinte1", empreinte);

                DA.ExecuteNonQuery(requete);
                break;
            }
        }  
    }
}
