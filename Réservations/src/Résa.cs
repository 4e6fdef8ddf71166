/*
 * Polls a configured folder for XML files and applies the badge records in each one to the Badge
 * table, through either SqlClient or OleDb. Each TraiterXML call reloads the settings from the
 * ConfigurationXML table and picks the oldest file by last write time. It then checks the file's
 * crc element against CalculerCRC and its date_fichier against the date stored in table
 * fichierXML. If both pass, ChargerDonnées turns each row into an UPDATE, INSERT or DELETE on
 * Badge, followed by a queued row in AutoCommande or CommandeCentrale. Every database helper opens
 * and closes a connection around each statement, and outcomes go to the Journal table. A chosen
 * file is deleted whatever happens to it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.IO;
using System.Data.OleDb;
using System.Threading;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using TracageErreurs;

namespace Réservations
{
    /// <summary>
    /// Settings persist between TraiterXML calls on the same instance: the connection settings come
    /// only from the constructor, and the XML settings are reassigned on each pass whose
    /// configuration has traiterXML set to true.
    /// </summary>
    public class Résa
    {
        /// <summary>
        /// True selects the SqlClient classes for every connection, command and adapter in the
        /// class. False selects OleDb, and it is also the value left when connexion.xml can't be
        /// read.
        /// </summary>
        private bool estSqlServer;
        /// <summary>
        /// Read from the first ConfigurationXML row on each pass. When it is false,
        /// GetConfigurationXML returns false and TraiterXML ends before listing the folder.
        /// </summary>
        private bool traiterXML;
        /// <summary>
        /// Number of minutes, parsed from the fréquence column. A value below 1 stops TraiterXML
        /// right after configuration. Otherwise it sets the idle pause: for example, 5 gives
        /// 5*60*1000-1000 = 299000 ms of Thread.Sleep.
        /// </summary>
        private int fréquenceTraitement;
        /// <summary>
        /// When true, a file whose date_fichier isn't strictly later than the stored date is
        /// deleted unprocessed. The date is still checked, and stored when newer, even when this is
        /// false.
        /// </summary>
        private bool contrôleDate;
        /// <summary>
        /// When true, a file without a crc element, or whose crc text differs from CalculerCRC's
        /// result, is deleted and journaled. When false, both values are still computed but the
        /// result is ignored.
        /// </summary>
        private bool contrôleCRC;
        /// <summary>
        /// Parsed from the valeurChampValidation column. It switches ChargerDonnées from comparing
        /// the configured action column with three configured values to deciding the action from
        /// the Validee and Annulee columns.
        /// </summary>
        private bool présenceChampValidation;
        /// <summary>
        /// On an add, replaces the INSERT for a badge that already exists with an UPDATE that also
        /// resets supprimé and statut. The queued AutoCommande row then has type 1 instead of 9.
        /// </summary>
        private bool écraserBadgesExistants;
        /// <summary>
        /// When true, columns of the main XML row whose names aren't in listeChamps are stored in
        /// extra Badge columns named by NomChampInfo. Those columns are created on demand.
        /// </summary>
        private bool insérerChampsInconnus;
        /// <summary>
        /// Raised with null event data after a file has gone through the CRC-mismatch, date or load
        /// branch. It is not raised when the crc element is missing under contrôleCRC, or when an
        /// exception ends the pass.
        /// </summary>
        public event EventHandler OnFichierXMLTraité;
        //Nom du provider : SQLServer ou OLEDB
        private string connectionString = "";
        /// <summary>
        /// Compared case-insensitively with SQLSERVER and SYSTEM.DATA.SQLCLIENT to set
        /// estSqlServer. Any other text, including an empty one, leads to OleDb.
        /// </summary>
        private string providerName = "";
        /// <summary>
        /// Appended as-is to the end of the connectionString read from connexion.xml. No separator
        /// is inserted between them.
        /// </summary>
        private string wossrapd = "wossrapd";
        //Dossier où sont déposés les fichiers XML
        private string dossierXML = "";
        // Noeud Principal
        private string noeudPrincipal = "";
        //Code du badge
        private string codeBadge = "";
        //Date de début de validité
        private string débutValidité = "";
        //Date de fin de validité
        private string finDeValidité = "";
        //Nom
        private string nom = "";
        //Prénom
        private string prénom = "";
        //Groupe
        private string groupe = "";
        //Action
        private string action = "";
        //Condition de modification
        private string actionModification = "";
        //Condition d'ajout
        private string actionAjout = "";
        //Condition de suppression
        private string actionSuppression = "";
        //Liste des champs
        private List<String> listeChamps = new List<string>();

        /// <summary>
        /// Reads connexion.xml from a fixed configuration folder into a DataSet and uses only the
        /// first row of its first table. A missing file, table, row or column is reported on the
        /// console only. Fields not yet assigned keep their initial values, so the failure surfaces
        /// later, when the first query runs with an empty connection string.
        /// </summary>
        public Résa()
        {
            //Dossier où se trouve les fichiers de connexion
            string dossierConfig = "C:\\eden_config\\";
            try
            {
                //Lit les paramètres de connexion
                DataSet dsConnexion = new DataSet();
                // ReadXml infers the tables from the element names. Any extra rows or tables in
                // the file have no effect, because only Tables[0].Rows[0] is read.
                dsConnexion.ReadXml(dossierConfig + "connexion.xml");
                connectionString = dsConnexion.Tables[0].Rows[0]["connectionString"].ToString() + wossrapd;
                providerName = dsConnexion.Tables[0].Rows[0]["providerName"].ToString();
                // ToUpper lets sqlserver or System.Data.SqlClient match too. The flag is only ever
                // set to true here and is never reset.
                if (providerName.ToUpper() == "SQLSERVER" ||
                    providerName.ToUpper() == "SYSTEM.DATA.SQLCLIENT")
                    estSqlServer = true;
            }
            catch(Exception e)
            {
                Console.Write(e.Message);
            }
        }

        //Lecture des paramètres de configuration
        private bool GetConfigurationXML()
        {
            // Fills a DataSet with the ConfigurationXML table and reads only its first row. The
            // method returns true only when traiterXML is true and every other setting parsed. A
            // failed query, traiterXML set to false, or a parse error inside the try returns
            // false, which makes TraiterXML stop. A table without rows, or an unparsable
            // traiterXML value, throws instead, since those reads sit outside both try blocks.
            // That exception reaches TraiterXML's catch.
            IDbConnection cnnWOSSEDEN;
            IDbDataAdapter adapt;
            DataSet ds;
            string SQL = "SELECT * FROM ConfigurationXML";

            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
                ds = new DataSet();
                adapt = new SqlDataAdapter(SQL, (SqlConnection)cnnWOSSEDEN);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
                ds = new DataSet();
                adapt = new OleDbDataAdapter(SQL, (OleDbConnection)cnnWOSSEDEN);
            }
            try
            {
                // A DataAdapter opens and closes the connection itself when it is given a closed
                // one, so no Open or Close call is needed here.
                adapt.Fill(ds);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }

            //Active la fonction
            DataRow conf = ds.Tables[0].Rows[0];
            // Boolean.Parse accepts only true or false text, in any letter case and with
            // surrounding white space. A 1 or 0 stored in this column throws.
            traiterXML = Boolean.Parse(conf["traiterXML"].ToString());
            try
            {
                if (traiterXML)
                {
                    // The frequency must parse as an int. Text such as 5.5 throws, and the whole
                    // configuration is rejected through the catch.
                    fréquenceTraitement = int.Parse(conf["fréquence"].ToString());
                    dossierXML = conf["dossierXML"].ToString();
                    contrôleDate = Boolean.Parse(conf["controleDate"].ToString());
                    contrôleCRC = Boolean.Parse(conf["controleCRC"].ToString());
                    // Each configured column name is added to listeChamps, and ChargerDonnées
                    // treats any main-row column not in this list as an unknown field. The list is
                    // never cleared, so each pass adds the names again. The duplicates don't
                    // change the Contains results.
                    noeudPrincipal = conf["noeudPrincipal"].ToString();
                    listeChamps.Add(noeudPrincipal);
                    codeBadge = conf["codeBadge"].ToString();
                    listeChamps.Add(codeBadge);
                    débutValidité = conf["dateDébutValidité"].ToString();
                    listeChamps.Add(débutValidité);
                    finDeValidité = conf["dateFinValidité"].ToString();
                    listeChamps.Add(finDeValidité);
                    nom = conf["nom"].ToString();
                    listeChamps.Add(nom);
                    prénom = conf["prénom"].ToString();
                    listeChamps.Add(prénom);
                    groupe = conf["groupe"].ToString();
                    listeChamps.Add(groupe);
                    action = conf["action"].ToString();
                    listeChamps.Add(action);
                    // These three are values compared with the content of the action column, not
                    // column names, so they stay out of listeChamps.
                    actionModification = conf["valeurChampModification"].ToString();
                    actionAjout = conf["valeurChampAjout"].ToString();
                    actionSuppression = conf["valeurChampSuppression"].ToString();
                    // Although the column is named like a value, it is parsed as a bool. It
                    // selects the Validee/Annulee mode in ChargerDonnées.
                    présenceChampValidation = Boolean.Parse(conf["valeurChampValidation"].ToString());
                    écraserBadgesExistants = Boolean.Parse(conf["écraserBadgesExistants"].ToString());
                    insérerChampsInconnus = Boolean.Parse(conf["insérerChampsInfos"].ToString());
                    return true;
                }
                else
                    return false;  
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        //Traitement des fichiers XML
        public void TraiterXML()
        {
            // Holds the path of the chosen file so the outer catch can delete it. While it is
            // still empty, for example when listing or date parsing fails, an exception leaves the
            // folder untouched. At most one file is handled per call.
            string plusAncienFichier = "";
            try
            {
                //Aquisition des données de configuration
                if (!GetConfigurationXML())
                    return;

                //Temps d'attente si aucun fichier à traiter
                if (fréquenceTraitement < 1)
                    return;

                //Récupère la liste des fichiers XML
                string[,] fichiersXML = GetFichiersXML();
                // Length counts every cell of the [n,2] array, so zero means no files. An empty
                // folder returns immediately, without the pause that follows a handled file.
                if (fichiersXML.Length == 0)
                    return;

                //Cherche le plus vieux fichier
                plusAncienFichier = GetPlusAncienFichierXML(fichiersXML);

                //Aquisition du CRC reçu
                string crcReçu = GetCRC(plusAncienFichier);
                // The crc must be read before CalculerCRC, which removes the crc element from the
                // file on disk. With contrôleCRC on, a file without crc is deleted, and the method
                // returns before the start-of-processing journal line and before the event.
                if (crcReçu == "" && contrôleCRC == true)
                {
                    File.Delete(plusAncienFichier);
                    EcrireDansJournal("ECHEC cause:CRC non trouvé");
                    return;
                }

                //Ecrire dans le journal
                EcrireDansJournal(plusAncienFichier + " -> Début de traitement du fichier");

                //Calcul du CRC
                string crccalculé = CalculerCRC(plusAncienFichier);

                //Vérifier CRC
                if (crcReçu != crccalculé && contrôleCRC == true)
                {
                    // The comparison is exact text, so the received crc must be four uppercase hex
                    // digits as CalculerCRC prints them: 0A3F matches, but a3f or 0a3f do not.
                    File.Delete(plusAncienFichier);
                    EcrireDansJournal("ECHEC cause:CRC non valide");
                }
                //Contrôle de la date
                else if (!EstDatePlusRécente(plusAncienFichier) && contrôleDate == true)
                {
                    // Reached when the date check fails with contrôleDate on. EstDatePlusRécente
                    // is evaluated before contrôleDate in the condition, so it runs for every file
                    // whose CRC was accepted. It stores a newer date even when date control is
                    // off.
                    File.Delete(plusAncienFichier);
                    EcrireDansJournal("ECHEC cause:date antérieure à la date du dernier fichier traité");
                }
                else
                {
                    //Supprimer l'élément date_fichier
                    SupprimerDate(plusAncienFichier);

                    //Enregistrer les données dans la base
                    try
                    {
                        // date_fichier was removed just before this call, after the date check
                        // needed it, so it isn't part of the DataSet that ChargerDonnées reads. A
                        // load failure is journaled, and the file is deleted anyway, so it is
                        // never retried.
                        ChargerDonnées(plusAncienFichier);
                    }
                    catch (Exception ex)
                    {
                        EcrireDansJournal("ECHEC traitement du fichier : " + ex.Message);
                    }
                    //Supprimer le fichier
                    File.Delete(plusAncienFichier);
                }
                //Ecrire dans le journal
                EcrireDansJournal(plusAncienFichier + " -> Fin de traitement du fichier");

                //Traitement terminé, on lance un évènement
                OnFichierXMLTraité(this, null);

                //Attente si aucun fichier à traiter
                if (GetFichiersXML().Length == 0)
                {
                    // Sleeps only when the folder is empty after this file. One second is taken
                    // off the wait; for example, a frequency of 2 gives 119000 ms. While files
                    // remain, the method returns at once, so the next call picks the next oldest.
                    Thread.Sleep(fréquenceTraitement * 60 * 1000 - 1000);
                }
            }
            catch (Exception e)
            {
                // Any exception escaping the steps above is traced. The chosen file, if there is
                // one, is deleted, so it won't be picked again on the next pass.
                TraceErreur.TracerErreur(e);
                if (plusAncienFichier != "")
                    File.Delete(plusAncienFichier);
            }
        }

        //Ecris le message dans la base
        private void EcrireDansJournal(string message)
        {
            // Writes one Journal row on a fresh connection. Utilisateur is always 1, and the
            // message is passed as the only parameter, so its text never enters the SQL. Failures
            // go to the console only, so a journal error never interrupts processing.
            IDbConnection cnnWOSSEDEN;
            IDbCommand cmd;
            IDbDataParameter param;
            // The timestamp is written into the SQL text as a #-delimited literal. It is the year,
            // the unpadded month and the unpadded day separated by slashes, followed by the long
            // time string of the current culture, so its exact shape depends on the machine's
            // regional settings.
            string cmdString = "INSERT INTO Journal([DateOpé], [Utilisateur], [Action]) " +
                "VALUES (#" + DateTime.Now.Year + "/" + DateTime.Now.Month + "/" + DateTime.Now.Day + " "
                + DateTime.Now.ToLongTimeString() + "#, 1, @action)";

            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                param = new SqlParameter("action", message);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                param = new OleDbParameter("action", message);
            }
            cmd.Parameters.Add(param);

            try
            {
                cnnWOSSEDEN.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (cnnWOSSEDEN.State == ConnectionState.Open)
                    cnnWOSSEDEN.Close();
            }
        }

        //Ajoute un paramètre à la commande
        private void AjouterParamètre(IDbCommand cmd, string nomParamètre, object valeur)
        {
            // Works with either provider through IDbCommand. A null value becomes DBNull.Value,
            // which is how ADO.NET parameters carry SQL NULL. OleDb binds parameters by the order
            // in which they are added, not by name, so callers must add them in the order their
            // placeholders appear in the SQL.
            IDbDataParameter param = cmd.CreateParameter();
            param.ParameterName = nomParamètre;
            param.Value = valeur ?? DBNull.Value;
            cmd.Parameters.Add(param);
        }

        //Retourne le code badge sous forme numérique s'il est valide, sinon tel quel
        private object ValeurBadge(object valeur)
        {
            // Goes through text. "00042" becomes the int 42, while "A12", or a number beyond int
            // range, is returned as the string itself. A numeric code therefore reaches the
            // parameter as the same int value that int.Parse writes into the SQL text elsewhere.
            int numéro;
            string texte = Convert.ToString(valeur);
            if (int.TryParse(texte, out numéro))
                return numéro;
            return texte;
        }

        //Retourne le nom entre crochets du champ info correspondant à la colonne XML
        private string NomChampInfo(string nomChamp)
        {
            // Maps an XML column name to its Badge column: underscores become spaces, an
            // underscore is prefixed, and ] is doubled for bracket quoting. For example,
            // Date_Naissance gives [_Date Naissance] and a]b gives [_a]]b]. The Contains checks in
            // ChargerDonnées build the same name without the brackets.
            return "[_" + nomChamp.Replace('_', ' ').Replace("]", "]]") + "]";
        }

        //Ajoute les paramètres du badge (code, nom, prénom, informations) à la commande
        private void AjouterParamètresBadge(IDbCommand cmd, DataRow r, List<string> valeursInfos, bool avecBadge)
        {
            // Adds the parameters in the order @badge (optional), @nom, @prenom, @info0, @info1,
            // and so on. This matches the SQL built in ChargerDonnées: the INSERT lists Badge
            // before Nom and Prénom, while the UPDATEs put the badge in the WHERE clause as a
            // literal and pass avecBadge as false. Index i of valeursInfos matches @infoi, because
            // each placeholder was numbered with the list's Count just before its value was added.
            if (avecBadge)
                AjouterParamètre(cmd, "@badge", ValeurBadge(r[codeBadge]));
            // ToString turns a DBNull cell, from an element absent in that row, into an empty
            // string. A missing name is therefore stored as empty text rather than NULL.
            AjouterParamètre(cmd, "@nom", r[nom].ToString());
            AjouterParamètre(cmd, "@prenom", r[prénom].ToString());
            for (int i = 0; i < valeursInfos.Count; i++)
                AjouterParamètre(cmd, "@info" + i, valeursInfos[i]);
        }

        //Récupérer le plus ancien fichier
        private string GetPlusAncienFichierXML(string[,] fichiersXML)
        {
            //Initialization
            string plusAncienFichierXML = fichiersXML[0, 0];
            // Takes row 0 as the candidate and scans the rest, replacing it only for a strictly
            // earlier date, so among equal times the earlier row wins. An [n,2] array has Length
            // 2n, so the loop runs n-1 times and tests rows 1 to n-1. For example, 3 files give
            // Length 6, i = 0 and 1, and rows 1 and 2 are tested. At least one row is required,
            // which TraiterXML ensures.
            DateTime dateDuPlusAncienFichierXML = DateTime.Parse(fichiersXML[0, 1]);
         
            //Boucle pour chaque fichier
            for (int i = 0; i < fichiersXML.Length / 2 - 1; i++)
            {
                if (DateTime.Compare(dateDuPlusAncienFichierXML, DateTime.Parse(fichiersXML[i + 1, 1])) > 0)
                {
                    dateDuPlusAncienFichierXML = DateTime.Parse(fichiersXML[i + 1, 1]);
                    plusAncienFichierXML = fichiersXML[i + 1, 0];
                }
            }
            return plusAncienFichierXML;
        }

        //Récupérer les fichiers XML
        private string[,] GetFichiersXML()
        {
            // Returns one row per *.xml file directly inside dossierXML, without subfolders.
            // Column 0 holds the full path. Column 1 holds the last write time as the culture's
            // short date plus short time, which drops the seconds, so files written within the
            // same minute compare as equal. A missing folder makes GetFiles throw.
            string[] fichiers = Directory.GetFiles(dossierXML, "*.xml", SearchOption.TopDirectoryOnly);
            int nbFichier = fichiers.Length;
            int i = 0;
            string[,] renvoi = new string[nbFichier, 2];

            foreach (string nomFichier in fichiers)
            {
                //Ajout du nom du fichier dans le tableau 
                renvoi[i, 0] = nomFichier;
                //Ajout de la date de dernière modification
                renvoi[i, 1] = File.GetLastWriteTime(nomFichier).ToShortDateString() + " " + 
                    File.GetLastWriteTime(nomFichier).ToShortTimeString();
                i++;
            }
            return renvoi;
        }

        //Récupérer le CRC
        private string GetCRC(string fichierXML)
        {
            // Streams the file and returns the text of the first element named crc at any depth,
            // or the empty string when there is none. The reader is closed in finally even when
            // the XML is malformed. Otherwise it could keep the file open while TraiterXML deletes
            // or rewrites it.
            string crc = "";

            // Obtenir le CRC du fichier passé en paramètre
            XmlTextReader r = new XmlTextReader(fichierXML);
            r.WhitespaceHandling = WhitespaceHandling.None;

            try
            {
                while (r.Read())
                {
                    // LocalName ignores any namespace prefix, so an element written as p:crc
                    // matches as well.
                    if (r.LocalName == "crc")
                    {
                        crc = r.ReadString();
                        break;
                    }
                }
            }
            finally
            {
                r.Close();
            }
            return crc;
        }

        //Supprime l'élément crc du fichier passé en paramètre
        private void SupprimerCRC(string fichierXML)
        {
            // Loads the whole document and removes the crc element only when it is a direct child
            // of the root, since SelectSingleNode("crc") is a path relative to the root. The
            // document is then saved over the same file. The save may change line breaks and
            // indentation, and that saved text is what CalculerCRC reads and strips.
            XmlDocument doc = new XmlDocument();
            doc.Load(fichierXML);
            XmlNode root = doc.DocumentElement;
            XmlNode node = root.SelectSingleNode("crc");
            // Delete the first node in the XML file.
            if (node != null)
            {
                root.RemoveChild(node);
            }
            doc.Save(fichierXML);
        }

        //Supprime l'élément date_fichier du fichier passé en paramètre
        private void SupprimerDate(string fichierXML)
        {
            // Same load, remove and save sequence as SupprimerCRC, applied to date_fichier. It
            // runs only after EstDatePlusRécente has read the date, and after the CRC, which
            // covered this element, has been checked.
            XmlDocument doc = new XmlDocument();
            doc.Load(fichierXML);
            XmlNode root = doc.DocumentElement;
            XmlNode node = root.SelectSingleNode("date_fichier");
            // Delete the first node in the XML file.
            if (node != null)
            {
                root.RemoveChild(node);
            }
            doc.Save(fichierXML);
        }

        //Calcul du CRC
        string CalculerCRC(string fichierXML)
        {
            // Calcul du CRC
            int CRCCalculé;

            //Supprime le champs CRC du fichier excepté pour le calcul du CRC
            SupprimerCRC(fichierXML);

            //Lit le fichier XML
            string strFileBuffer = File.ReadAllText(fichierXML);
            //Supprime les retour à la ligne, les espaces et les backslash
            strFileBuffer = strFileBuffer.Replace("\r\n", "").Replace(" ", "").Replace("\\", "");
            //convertit la chaine de caractère en byte
            byte[] asciiForm = System.Text.Encoding.ASCII.GetBytes(strFileBuffer);

            // The text hashed here has already lost the crc element on disk, then every CR LF
            // pair, every space and every backslash; lone LF and tab characters remain.
            // Encoding.ASCII turns each non-ASCII character into '?', so accented letters are
            // hashed as question marks. Each byte is then fed through CrcEngine, starting from a
            // zero register.
            CRCCalculé = 0;
            foreach (byte carac in asciiForm)
            {
                CrcEngine(carac, ref CRCCalculé);
            }
            // Three zero bytes are fed after the data, and the value compared in TraiterXML
            // depends on this count.
            CrcEngine(0, ref CRCCalculé);
            CrcEngine(0, ref CRCCalculé);
            CrcEngine(0, ref CRCCalculé);

            // CrcEngine keeps the register within 16 bits, so /256 gives the high byte and &0xff
            // the low byte. Each byte is printed as two uppercase hex digits; for example, 0x0A3F
            // gives "0A" + "3F" = "0A3F".
            byte mycrc1 = (byte)(CRCCalculé / 256);
            byte mycrc2 = (byte)(CRCCalculé & 0xff);

            return mycrc1.ToString("X02") + mycrc2.ToString("X02");
        }

        /// <summary>
        /// Shifts one byte into the 16-bit register, most significant bit first. At each of the 8
        /// steps the register doubles, the byte's top bit becomes the new low bit, the polynomial
        /// is XORed in when bit 16 is set, and the result is masked back to 16 bits. For example,
        /// register 0x8000 with top bit 0 becomes 0x10000, then 0x11021 after the XOR, then 0x1021
        /// after the mask.
        /// </summary>
        private void CrcEngine(byte carac, ref int CRCCalculé)
        {
            int carac2;
            int Polynome;
            int i;

            Polynome = 0x1021;
            for (i = 0; i < 8; i++)
            {
                CRCCalculé = CRCCalculé * 2;
                carac2 = carac;

                // carac2 * 2 exceeds 255 exactly when bit 7 of the current byte is set; for
                // example, 0x80 * 2 = 256.
                if ((carac2 * 2) > 255)
                {
                    CRCCalculé = CRCCalculé + 1;
                }


                // The byte cast drops the bit just consumed, so the next step tests the following
                // bit.
                carac = (byte)(carac * 2);

                if ((CRCCalculé & 0x10000) != 0)
                {
                    CRCCalculé = CRCCalculé ^ Polynome;
                }

                CRCCalculé = CRCCalculé & 0x0FFFF;

            }

        }

        //Contrôle de la date par comparaison avec le dernier fichier XML
        //Retourne False si la date du fichier est antérieure à la date du dernier fichier XML
        private bool EstDatePlusRécente(string fichierXML)
        {
            // Returns true only when the file's date_fichier parses to a time strictly later than
            // the stored one and that new date was written to fichierXML. Every other outcome
            // returns false, including a missing or unparsable date_fichier and a failed write. An
            // accepted file's date is stored before its content is loaded, so the stored date
            // moves forward even if the load then fails.
            IDbConnection cnnWOSSEDEN;
            IDbCommand cmd;
            string cmdString = "";

            #region Création table si non existante
			//Création de la table fichierXML si elle n'existe pas encore
			cmdString = "CREATE TABLE fichierXML (dateDernierFichier CHAR(30))";

			// The CREATE runs on every call. Once the table exists it fails, and the empty catch
			// discards that error along with any other.
			if (estSqlServer)
			{
				cnnWOSSEDEN = new SqlConnection(connectionString);
				cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
			}
			else
			{
				cnnWOSSEDEN = new OleDbConnection(connectionString);
				cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
			}

			try
			{
				cnnWOSSEDEN.Open();
				cmd.ExecuteNonQuery();
			}
			catch
			{
			}
			finally
			{
				if (cnnWOSSEDEN.State == ConnectionState.Open)
					cnnWOSSEDEN.Close();
			}
            #endregion

			//Date du dernier fichier traité
			cmdString = "SELECT dateDernierFichier FROM fichierXML";

			// This command and the later ones reuse the connection object created above, opening
			// and closing it again around each statement.
			if (estSqlServer)
			{
				cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
			}
			else
			{
				cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
			}

			// With an empty table, ExecuteScalar returns null and ToString throws; an unparsable
			// stored text also throws. The empty catch then leaves DateTime's default minimum
			// value, so any parsable file date later than that is accepted. With several rows,
			// ExecuteScalar uses the first one returned.
			DateTime dateDernierFichier = new DateTime();
			try
			{
				cnnWOSSEDEN.Open();
				dateDernierFichier = DateTime.Parse(cmd.ExecuteScalar().ToString());
			}
			catch
			{
			}
			finally
			{
				if (cnnWOSSEDEN.State == ConnectionState.Open)
					cnnWOSSEDEN.Close();
			}

			try
			{
				//Comparaison avec la date inscrite dans le fichier
				string dateFichier = GetDate(fichierXML);
				// A file carrying the same date as the last accepted one is refused. Both sides
				// are parsed with the current culture, so the sender's date text must parse under
				// the machine's settings.
				if (DateTime.Compare(DateTime.Parse(dateFichier), dateDernierFichier) > 0) //<=> date fichier > date dernier fichier
				{
					/*Si la date du fichier actuel est plus récente que celle du dernier fichier
					alors on inscrit celle du fichier actuel dans la table*/
					if (GetNbEnregistrements() != 0)
						cmdString = "UPDATE fichierXML SET dateDernierFichier=@date";
					else
						cmdString = "INSERT INTO fichierXML(dateDernierFichier) VALUES(@date)";

					if (estSqlServer)
					{
						cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
					}
					else
					{
						cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
					}
					// The date is stored as the file's raw text, not a normalized value, and the
					// next call parses it again. GetNbEnregistrements chooses between an UPDATE
					// without WHERE, which rewrites every row, and an INSERT. If the count fails,
					// it reports 0, and another row is inserted.
					AjouterParamètre(cmd, "@date", dateFichier);

					try
					{
						cnnWOSSEDEN.Open();
						cmd.ExecuteNonQuery();
						return true;
					}
					catch
					{
						// The rethrow reaches the outer catch, which turns a failed write into
						// false.
						throw;
					}
					finally
					{
						if (cnnWOSSEDEN.State == ConnectionState.Open)
							cnnWOSSEDEN.Close();
					}
				}
				else
					return false;
			}
			catch
			{
				return false;
			}
        }

        //Retourne le nombre d'enregistrements de la table fichierXML
        private int GetNbEnregistrements()
        {
            // Counts the rows of fichierXML on its own connection. Any failure, such as the table
            // not existing, yields 0.
            IDbConnection cnnWOSSEDEN;
            IDbCommand cmd;
            int nbEnregistrements = 0;

            string cmdString = "SELECT count(*) FROM fichierXML";

            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
            }

            try
            {
                cnnWOSSEDEN.Open();
                nbEnregistrements = int.Parse(cmd.ExecuteScalar().ToString());
            }
            catch
            {
            }
            finally
            {
                if (cnnWOSSEDEN.State == ConnectionState.Open)
                    cnnWOSSEDEN.Close();
            }
            return nbEnregistrements;
        }

        //Lit la date (element date_fichier) du fichier passé en paramètre
        private string GetDate(string fichierXML)
        {
            // Returns the text of the first element whose local name is date_fichier, at any
            // depth, or the empty string when there is none. EstDatePlusRécente then fails to
            // parse that empty string and returns false. Malformed XML throws out of Read into
            // EstDatePlusRécente's catch.
            string date = "";

            // Obtenir la date du fichier passé en paramètre
            XmlTextReader r = new XmlTextReader(fichierXML);
            r.WhitespaceHandling = WhitespaceHandling.None;

            while (r.Read())
            {
                if (r.LocalName == "date_fichier")
                {
                    date = r.ReadString();
                    break;
                }
            }

            r.Close();
            return date;
        }
        
        
        //Enregistre les données du fichiers XML passés en paramètre dans la base
        private void ChargerDonnées(string fichierXML)
        {
            // ReadXml infers one table per repeating element. The table named by noeudPrincipal
            // holds one row per badge, and a nested element becomes a child table linked through a
            // noeudPrincipal_Id column. Each row is handled in its own try, so one failing badge
            // is journaled and the next one is processed. Every badge statement below runs on the
            // one cnnWOSSEDEN object, opened and closed around each call.
            IDbConnection cnnWOSSEDEN;
            IDbDataAdapter adapt;
            string SQL;
            DataSet ds = new DataSet();
            
            //Charger le fichier dans le Dataset
            ds.ReadXml(fichierXML);

            //****************************************************
            //Récupère la liste des champs dans la Table badge
            SQL = "SELECT TOP 1 * FROM badge";

            // Only the column list of Badge is needed from this query; TOP 1 limits the fetch to a
            // single row.
            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
                adapt = new SqlDataAdapter(SQL, (SqlConnection)cnnWOSSEDEN);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
                adapt = new OleDbDataAdapter(SQL, (OleDbConnection)cnnWOSSEDEN);
            }
            // dtBadge is filled once per file and isn't refreshed after AjouterChampsInfos adds a
            // column. For later rows of the same file, the same ALTER is attempted again, and its
            // error is only printed to the console.
            DataTable dtBadge = new DataTable();

            if (estSqlServer)
            {
                ((SqlDataAdapter)adapt).Fill(dtBadge);
            }
            else
            {
                ((OleDbDataAdapter)adapt).Fill(dtBadge);
            }
            //****************************************************

            string cmdString;
            IDbCommand cmd;

            // If the file has no element named noeudPrincipal, this is null and the loop throws.
            // TraiterXML catches that and journals it as a load failure.
            DataTable dt = ds.Tables[noeudPrincipal];

            //Pour chaque ligne
            foreach (DataRow r in dt.Rows)
            {
                // Everything for one badge is inside this try. Its catch journals ERREUR with the
                // badge code and continues with the next row.
                try
                {
                    DataTable dtInfos = new DataTable();
                    DataRelation dtr = null;
                    DataRow dr = null;

                    //Si ds.xml contient des infos supplémentaires sur le Badge
                    try
                    {
                        // Only the first child relation and the row's first child row are used.
                        // Without a relation or a child row, the catch leaves dr null, the info
                        // loops below then throw on dr.Table, and their own empty catch skips the
                        // child fields.
                        DataRelation dtR = dt.ChildRelations[0];
                        DataTable dtC = dtR.ChildTable;
                        dtr = r.Table.ChildRelations[0];
                        dr = r.GetChildRows(dtr)[0];
                    }
                    catch
                    {
                    }

                    //Traitement des dates et heures
                    string debutHValidité = "";
                    string debutValidité = "";
                    string finHValidité = "";
                    string finValidité = "";
                    // An empty date cell leaves both the hour and the date strings empty. In the
                    // SQL they become '' for the hour and ## for the date, which is then replaced
                    // by null. Otherwise, with a HH:mm:ss long time pattern, 08:30:00 gives
                    // "08:30". The / in yyyy/MM/dd is replaced by the culture's date separator.
                    if (r[débutValidité].ToString() != "")
                    {
                        DateTime dtDébutValidité = DateTime.Parse(r[débutValidité].ToString());
                        debutHValidité = dtDébutValidité.ToString("T").Substring(0, 5);
                        debutValidité = dtDébutValidité.ToString("yyyy/MM/dd");
                    }
                    if (r[finDeValidité].ToString() != "")
                    {
                        DateTime dtFinValidité = DateTime.Parse(r[finDeValidité].ToString());
                        finHValidité = dtFinValidité.ToString("T").Substring(0, 5);
                        finValidité = dtFinValidité.ToString("yyyy/MM/dd");
                    }
                    //Récupération du numéro de groupe correspondant au titre
                    int numGroupe = GetNumGroupeByName(r[groupe].ToString());

                    // GetNumGroupeByName gives 0 for an unknown label. Three accumulators collect
                    // the optional info fields: ajoutInfoBadge as ", [col] = @infoN" for UPDATE,
                    // ajoutInfoBadge2 as ", [col]" for the INSERT column list, and ajoutInfoBadge3
                    // as ", @infoN" for its VALUES. valeursInfos holds the values in N order.
                    string ajoutInfoBadge = "";
                    string ajoutInfoBadge2 = "";
                    string ajoutInfoBadge3 = "";
                    List<string> valeursInfos = new List<string>();
                    // Classic mode compares the configured action column with each configured
                    // value in three separate ifs. A row matching none of them produces no
                    // statement and no journal line.
                    if (!présenceChampValidation)
                    {
                        #region MODIFICATION
                        //MODIFICATION
                        if (r[action].ToString() == actionModification)
                        {
                            #region Informations badge dans ds.xml
                            //Ajout informations badge dans ds.xml
                            try
                            {
                                // Every child-row column except the relation key becomes an info
                                // field, and its Badge column is created first if the schema lacks
                                // it. For example, a child element Tel_Pro holding x gives ",
                                // [_Tel Pro] = @info0" and valeursInfos[0] = x.
                                foreach (DataColumn c in dr.Table.Columns)
                                {
                                    if (c.ColumnName != noeudPrincipal + "_Id")
                                    {
                                        //Création du champ dans la table badge s'il n'existe pas encore
                                        if (!dtBadge.Columns.Contains("_" + c.ColumnName.Replace('_', ' ')))
                                        {
                                            AjouterChampsInfos(c.ColumnName);
                                        }
                                        ajoutInfoBadge = ajoutInfoBadge
                                            + ", " + NomChampInfo(c.ColumnName)
                                            + " = @info" + valeursInfos.Count;
                                        valeursInfos.Add(dr[c.ColumnName].ToString());
                                    }

                                }
                            }
                            catch
                            {
                            }
                            #endregion

                            #region Insérer champs non connus
                            //Insérer Champs non connus
                            try
                            {
                                // Main-row columns that aren't configured names are handled the
                                // same way. They are numbered after the child-row fields, so N
                                // keeps counting across both loops.
                                if (insérerChampsInconnus)
                                {
                                    foreach (DataColumn c in r.Table.Columns)
                                    {
                                        //Création du champ dans la table badge s'il n'existe pas encore
                                        if (!listeChamps.Contains(c.ColumnName) &&
                                                !dtBadge.Columns.Contains("_" + c.ColumnName.Replace('_', ' ')))
                                        {
                                            AjouterChampsInfos(c.ColumnName);
                                        }

                                        if (!listeChamps.Contains(c.ColumnName))
                                        {
                                            ajoutInfoBadge = ajoutInfoBadge
                                                + ", " + NomChampInfo(c.ColumnName)
                                                + " = @info" + valeursInfos.Count;
                                            valeursInfos.Add(r[c.ColumnName].ToString());
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            #endregion
                            //Modification du badge
                            cmdString = "UPDATE Badge SET Nom=@nom"
                                + ", Prénom=@prenom"
                                + ", DébutHValidité = '" + debutHValidité
                                + "', FinHValidité = '" + finHValidité
                                + "', DébutValidité = #" + debutValidité
                                + "#, FinValidité = #" + finValidité
                                + "#, Groupe = " + numGroupe
                                + ajoutInfoBadge
                                + " WHERE Badge=" + int.Parse(r[codeBadge].ToString());

                            //Remplace les valeurs vides par null
                            cmdString = cmdString.Replace("##", "null");

                            // The UPDATE text above inlines the hours, dates and group number, and
                            // puts the badge in the WHERE clause as int.Parse of the cell. A
                            // non-numeric code has therefore already thrown to the row's catch.
                            // Empty dates turned DébutValidité = ## into DébutValidité = null.
                            // Only @nom, @prenom and @info parameters are added, since the badge
                            // is a literal.
                            if (estSqlServer)
                            {
                                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                            }
                            else
                            {
                                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                            }
                            AjouterParamètresBadge(cmd, r, valeursInfos, false);

                            int nbLignesImpactees = 0;

                            try
                            {
                                cnnWOSSEDEN.Open();
                                // A failed UPDATE is journaled as ECHEC and leaves the count at 0,
                                // so the "Aucune ligne à modifier" line is written as well.
                                nbLignesImpactees = cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                EcrireDansJournal("ECHEC : Modification Badge : " + r[codeBadge].ToString()
                                                    + " : " + e.Message);
                            }
                            finally
                            {
                                if (cnnWOSSEDEN.State == ConnectionState.Open)
                                    cnnWOSSEDEN.Close();
                            }

                            if (nbLignesImpactees > 0)
                            {
                                // Only an UPDATE that touched at least one row is journaled as a
                                // modification and queued as an AutoCommande row of type 1
                                // carrying the badge number.
                                EcrireDansJournal("XML : Modification Badge : " + r[codeBadge].ToString());
                                //Ajout dans AutoCommande
                                cmdString = "INSERT INTO AutoCommande(typeCommande, IndexAuto) " +
                                                "VALUES(1," + int.Parse(r[codeBadge].ToString()) + ")";
                                if (estSqlServer)
                                {
                                    cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                                }
                                else
                                {
                                    cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                                }

                                try
                                {
                                    cnnWOSSEDEN.Open();
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    EcrireDansJournal("ECHEC : Commande Modification Badge : "
                                        + r[codeBadge].ToString() + " : " + e.Message);
                                }
                                finally
                                {
                                    if (cnnWOSSEDEN.State == ConnectionState.Open)
                                        cnnWOSSEDEN.Close();
                                }
                            }
                            else
                                EcrireDansJournal("XML : Aucune ligne à modifier Badge : " + r[codeBadge].ToString());
                        }
                        #endregion

                        #region AJOUT
                        //AJOUT
                        if (r[action].ToString() == actionAjout)
                        {
                            #region Informations badge dans ds.xml
                            // For an add, the info loops also fill the INSERT column list and
                            // VALUES list, so either the INSERT or the overwrite UPDATE below can
                            // use the same valeursInfos.
                            try
                            {
                                foreach (DataColumn c in dr.Table.Columns)
                                {
                                    if (c.ColumnName != noeudPrincipal + "_Id")
                                    {
                                        //Création du champ dans la table badge s'il n'existe pas encore
                                        if (!dtBadge.Columns.Contains("_" + c.ColumnName.Replace('_', ' ')))
                                        {
                                            AjouterChampsInfos(c.ColumnName);
                                        }
                                        ajoutInfoBadge2 = ajoutInfoBadge2
                                            + ", " + NomChampInfo(c.ColumnName);

                                        ajoutInfoBadge3 = ajoutInfoBadge3
                                            + ", @info" + valeursInfos.Count;

                                        ajoutInfoBadge = ajoutInfoBadge
                                            + ", " + NomChampInfo(c.ColumnName)
                                            + " = @info" + valeursInfos.Count;
                                        valeursInfos.Add(dr[c.ColumnName].ToString());
                                    }

                                }
                            }
                            catch
                            {
                            }
                            #endregion

                            #region Insérer Champs non connus
                            try
                            {
                                // Unknown main-row columns are appended after the child fields,
                                // keeping the three accumulators and valeursInfos aligned.
                                if (insérerChampsInconnus)
                                {
                                    foreach (DataColumn c in r.Table.Columns)
                                    {
                                        //Création du champ dans la table badge s'il n'existe pas encore
                                        if (!listeChamps.Contains(c.ColumnName) &&
                                                !dtBadge.Columns.Contains("_" + c.ColumnName.Replace('_', ' ')))
                                        {
                                            AjouterChampsInfos(c.ColumnName);
                                        }

                                        if (!listeChamps.Contains(c.ColumnName))
                                        {
                                            ajoutInfoBadge2 = ajoutInfoBadge2
                                            + ", " + NomChampInfo(c.ColumnName);

                                            ajoutInfoBadge3 = ajoutInfoBadge3
                                                + ", @info" + valeursInfos.Count;

                                            ajoutInfoBadge = ajoutInfoBadge
                                                + ", " + NomChampInfo(c.ColumnName)
                                                + " = @info" + valeursInfos.Count;
                                            valeursInfos.Add(r[c.ColumnName].ToString());
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                            //Ajout du badge dans la table
                            cmdString = "INSERT INTO Badge(PlageAccès, " +
                                        "Société, " +
                                        "Série, " +
                                        "IndexSérie, " +
                                        "TypeSérie, " +
                                        "Badge, " +
                                        "Nom, " +
                                        "Prénom, " +
                                        "DébutHValidité, " +
                                        "FinHValidité, " +
                                        "DébutValidité, " +
                                        "FinValidité, " +
                                        "Groupe, " +
                                        "Code, " +
                                        "PassagesRestant" +
                                        ajoutInfoBadge2 +
                                        ") VALUES (255, " +
                                        "'A0A', " +
                                        GetSérie() + ", " +
                                        "0, " +
                                        "0, " +
                                        "@badge, " +
                                        "@nom, " +
                                        "@prenom, '" +
                                        debutHValidité + "','" +
                                        finHValidité + "',#" +
                                        debutValidité + "#,#" +
                                        finValidité + "#," +
                                        numGroupe + ",-1 , -1 " +
                                        ajoutInfoBadge3 + ")";

                            //Si le badge existe déjà, on procède à une modification
                            bool estAutoCmdModif = false;
                            // GetSérie runs while the INSERT text above is being built, so a free
                            // series number is looked up even when this UPDATE replaces the
                            // INSERT. The UPDATE writes the badge as a literal and sets supprimé
                            // back to false and statut to 0. EstBadgeExistant is queried only when
                            // overwriting is enabled; otherwise the INSERT is attempted
                            // regardless.
                            if (écraserBadgesExistants && EstBadgeExistant(r[codeBadge].ToString()))
                            {
                                cmdString = "UPDATE Badge SET Nom=@nom"
                                + ", Prénom=@prenom"
                                + ", DébutHValidité = '" + debutHValidité
                                + "', FinHValidité = '" + finHValidité
                                + "', DébutValidité = #" + debutValidité
                                + "#, FinValidité = #" + finValidité
                                + "#, Groupe = " + numGroupe
                                + ", supprimé=false, statut=0"
                                + ajoutInfoBadge
                                + " WHERE Badge=" + int.Parse(r[codeBadge].ToString());
                                estAutoCmdModif = true;
                            }


                            //Remplace les valeurs vides par null
                            cmdString = cmdString.Replace("##", "null");

                            if (estSqlServer)
                            {
                                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                            }
                            else
                            {
                                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                            }
                            // The @badge parameter is added only for the INSERT, keeping the
                            // positional order @badge, @nom, @prenom, @info…; the UPDATE carries
                            // the badge in its text.
                            AjouterParamètresBadge(cmd, r, valeursInfos, !estAutoCmdModif);

                            int nbLignesImpactees = 0;

                            try
                            {
                                cnnWOSSEDEN.Open();
                                nbLignesImpactees = cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                EcrireDansJournal("ECHEC : Ajout Badge : " + r[codeBadge].ToString() + " : " + e.Message);
                            }
                            finally
                            {
                                if (cnnWOSSEDEN.State == ConnectionState.Open)
                                    cnnWOSSEDEN.Close();
                            }

                            // A new badge queues an AutoCommande row of type 9, and an overwritten
                            // one a row of type 1, each carrying the badge number. A failed or
                            // zero-row statement only journals "Aucune ligne ajoutée".
                            if (nbLignesImpactees > 0)
                            {
                                //Si une ligne a été ajoutée dans la table Badge, ajout dans Autocommande
                                if (!estAutoCmdModif)
                                {
                                    cmdString = "INSERT INTO AutoCommande(typeCommande, IndexAuto) " +
                                            "VALUES(9," + int.Parse(r[codeBadge].ToString()) + ")";
                                    EcrireDansJournal("XML : Ajout Badge : " + r[codeBadge].ToString());
                                }
                                else
                                {
                                    cmdString = "INSERT INTO AutoCommande(typeCommande, IndexAuto) " +
                                            "VALUES(1," + int.Parse(r[codeBadge].ToString()) + ")";
                                    EcrireDansJournal("XML : Ajout Badge (écrase le précédent) : " + r[codeBadge].ToString());
                                }

                                if (estSqlServer)
                                {
                                    cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                                }
                                else
                                {
                                    cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                                }

                                try
                                {
                                    cnnWOSSEDEN.Open();
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    EcrireDansJournal("ECHEC : Ajout Commande Badge : "
                                        + r[codeBadge].ToString() + " : " + e.Message);
                                }
                                finally
                                {
                                    if (cnnWOSSEDEN.State == ConnectionState.Open)
                                        cnnWOSSEDEN.Close();
                                }
                            }
                            else
                                EcrireDansJournal("XML : Aucune ligne ajoutée Badge : " + r[codeBadge].ToString());
                        }
                        #endregion

                        #region SUPPRESSION
                        //SUPPRESSION
                        if (r[action].ToString() == actionSuppression)
                        {
                            // A badge alone in its series is deleted. So is a code with no row,
                            // since the series count is then 0. Otherwise the badge is only
                            // flagged with supprimé=true and statut=3. If the count query fails,
                            // estSeulBadgeDansSérie returns false and the flagging path is taken.
                            bool supp = false;
                            if (estSeulBadgeDansSérie(r[codeBadge].ToString()))
                            {
                                cmdString = "DELETE FROM badge WHERE badge=@badge";
                                supp = true;
                            }
                            else
                            {
                                cmdString = "UPDATE badge SET supprimé=true, statut=3 WHERE badge=@badge";
                            }

                            if (estSqlServer)
                            {
                                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                            }
                            else
                            {
                                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                            }
                            // Here the badge is a parameter, converted by ValeurBadge, so a
                            // non-numeric code reaches the database as text instead of throwing.
                            AjouterParamètre(cmd, "@badge", ValeurBadge(r[codeBadge]));

                            int nbLignesImpactees = 0;

                            try
                            {
                                cnnWOSSEDEN.Open();
                                nbLignesImpactees = cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                EcrireDansJournal("ECHEC : Suppression Badge : " + r[codeBadge].ToString() + " : " + e.Message);
                            }
                            finally
                            {
                                if (cnnWOSSEDEN.State == ConnectionState.Open)
                                    cnnWOSSEDEN.Close();
                            }

                            if (nbLignesImpactees > 0)
                            {
                                //Si une ligne a été supprimée dans la table Badge, ajout de la commande dans CommandeCentrale ou Autocommande
                                //Commandes CentraleDS2
                                byte[] commande = new byte[4];
                                // Four-byte command: 0x02, the badge high byte, the badge low
                                // byte, then 0x01. For example, badge 1000 gives 1000/256 = 3 and
                                // 1000 & 0xFF = 232, so the bytes are 02 03 E8 01. The byte casts
                                // keep only the low 8 bits of each part.
                                commande[0] = 0x02;
                                //Demande de suppression
                                commande[3] = 0x1;
                                //Code badge
                                int codeb = int.Parse(r[codeBadge].ToString());

                                commande[1] = (byte)(codeb / 256);
                                commande[2] = (byte)(codeb & 0xFF);

                                // A hard delete queues the command bytes in CommandeCentrale. A
                                // flagged badge instead gets an AutoCommande row of type 1, as a
                                // modification does.
                                if (supp)
                                {
                                    cmdString = "INSERT INTO CommandeCentrale(typeCommande, " +
                                     "Badge, " +
                                     "NombreBadge, " +
                                     "IndexBadge, " +
                                     "Centrale, " +
                                     "Commande) " +
                                     "VALUES (2," +
                                     codeb +
                                     ", 1, 0, 0, @commande)";
                                    EcrireDansJournal("XML : Suppression Badge : " + r[codeBadge].ToString());
                                }
                                else
                                {
                                    cmdString = "INSERT INTO AutoCommande(typeCommande, IndexAuto) " +
                                            "VALUES(1," + int.Parse(r[codeBadge].ToString()) + ")";
                                    EcrireDansJournal("XML : Mise à la corbeille Badge : " + r[codeBadge].ToString());
                                }


                                if (estSqlServer)
                                {
                                    // The bytes are passed as a string decoded with the system's
                                    // default code page. The parameter is attached on both paths,
                                    // whichever statement was chosen.
                                    SqlParameter param = new SqlParameter("commande", Encoding.Default.GetString(commande));
                                    cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                                    cmd.Parameters.Add(param);
                                }
                                else
                                {
                                    OleDbParameter param = new OleDbParameter("commande", Encoding.Default.GetString(commande));
                                    cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                                    cmd.Parameters.Add(param);
                                }

                                try
                                {
                                    cnnWOSSEDEN.Open();
                                    nbLignesImpactees = cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    EcrireDansJournal("ECHEC : Commande Suppression Badge : "
                                        + r[codeBadge].ToString() + " : " + e.Message);
                                }
                                finally
                                {
                                    if (cnnWOSSEDEN.State == ConnectionState.Open)
                                        cnnWOSSEDEN.Close();
                                }
                            }
                            else
                                EcrireDansJournal("XML : Aucune ligne supprimée Badge : " + r[codeBadge].ToString());
                        }
                        #endregion
                    }

                    #region Présence champ validation
                    else
                    {
                        // In validation mode, this local action hides the action field. A row is
                        // an add when a Validee column exists and holds text in this row, and a
                        // delete when Annulee does. A DBNull cell, from an element absent in that
                        // row, doesn't count. Validee wins when both are present, and any other
                        // row is skipped without a journal line.
                        string action = "";
                        if (r.Table.Columns.Contains("Validee") && r["Validee"] is string)
                        {
                            action = "1";
                        }
                        else if (r.Table.Columns.Contains("Annulee") && r["Annulee"] is string)
                        {
                            action = "2";
                        }
                        else
                        {
                            action = "";
                        }

                        #region AJOUT
                        //AJOUT
                        if (action == "1")
                        {
                            #region Informations badge dans ds.xml
                            try
                            {
                                // Child-row fields are gathered as in the classic add, with the
                                // relation key column skipped.
                                foreach (DataColumn c in dr.Table.Columns)
                                {
                                    if (c.ColumnName != noeudPrincipal + "_Id")
                                    {
                                        //Création du champ dans la table badge s'il n'existe pas encore
                                        if (!dtBadge.Columns.Contains("_" + c.ColumnName.Replace('_', ' ')))
                                        {
                                            AjouterChampsInfos(c.ColumnName);
                                        }
                                        ajoutInfoBadge2 = ajoutInfoBadge2
                                            + ", " + NomChampInfo(c.ColumnName);

                                        ajoutInfoBadge3 = ajoutInfoBadge3
                                            + ", @info" + valeursInfos.Count;

                                        ajoutInfoBadge = ajoutInfoBadge
                                            + ", " + NomChampInfo(c.ColumnName)
                                            + " = @info" + valeursInfos.Count;
                                        valeursInfos.Add(dr[c.ColumnName].ToString());
                                    }

                                }
                            }
                            catch
                            {
                            }
                            #endregion

                            #region Insérer Champs non connus
                            try
                            {
                                if (insérerChampsInconnus)
                                {
                                    foreach (DataColumn c in r.Table.Columns)
                                    {
                                        //Création du champ dans la table badge s'il n'existe pas encore
                                        if (!listeChamps.Contains(c.ColumnName) &&
                                                !dtBadge.Columns.Contains("_" + c.ColumnName.Replace('_', ' ')) &&
                                                c.ColumnName != "Validee" &&
                                                c.ColumnName != "Annulee")
                                        {
                                            // Validee and Annulee are excluded, so the markers
                                            // themselves never become info columns or info values.
                                            AjouterChampsInfos(c.ColumnName);
                                        }

                                        if (!listeChamps.Contains(c.ColumnName) &&
                                            c.ColumnName != "Validee" &&
                                            c.ColumnName != "Annulee")
                                        {
                                            ajoutInfoBadge2 = ajoutInfoBadge2
                                                + ", " + NomChampInfo(c.ColumnName);

                                            ajoutInfoBadge3 = ajoutInfoBadge3
                                                + ", @info" + valeursInfos.Count;

                                            ajoutInfoBadge = ajoutInfoBadge
                                                + ", " + NomChampInfo(c.ColumnName)
                                                + " = @info" + valeursInfos.Count;
                                            valeursInfos.Add(r[c.ColumnName].ToString());
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                            //Ajout du badge dans la table
                            cmdString = "INSERT INTO Badge(PlageAccès, " +
                                        "Société, " +
                                        "Série, " +
                                        "IndexSérie, " +
                                        "TypeSérie, " +
                                        "Badge, " +
                                        "Nom, " +
                                        "Prénom, " +
                                        "DébutHValidité, " +
                                        "FinHValidité, " +
                                        "DébutValidité, " +
                                        "FinValidité, " +
                                        "Groupe, " +
                                        "Code, " +
                                        "PassagesRestant" +
                                        ajoutInfoBadge2 +
                                        ") VALUES (255, " +
                                        "'A0A', " +
                                        GetSérie() + ", " +
                                        "0, " +
                                        "0, " +
                                        "@badge, " +
                                        "@nom, " +
                                        "@prenom, '" +
                                        debutHValidité + "','" +
                                        finHValidité + "',#" +
                                        debutValidité + "#,#" +
                                        finValidité + "#," +
                                        numGroupe + ",-1 , -1 " +
                                        ajoutInfoBadge3 +
                                        ")";

                            //Si le badge existe déjà, on procède à une modification
                            bool estAutoCmdModif = false;
                            // From here the add follows the classic mode: the overwrite check, the
                            // ## to null replacement, the conditional @badge and the AutoCommande
                            // type 9 or 1.
                            if (écraserBadgesExistants && EstBadgeExistant(r[codeBadge].ToString()))
                            {
                                cmdString = "UPDATE Badge SET Nom=@nom"
                                + ", Prénom=@prenom"
                                + ", DébutHValidité = '" + debutHValidité
                                + "', FinHValidité = '" + finHValidité
                                + "', DébutValidité = #" + debutValidité
                                + "#, FinValidité = #" + finValidité
                                + "#, Groupe = " + numGroupe
                                + ", supprimé=false, statut=0"
                                + ajoutInfoBadge
                                + " WHERE Badge=" + int.Parse(r[codeBadge].ToString());
                                estAutoCmdModif = true;
                            }


                            //Remplace les valeurs vides par null
                            cmdString = cmdString.Replace("##", "null");

                            if (estSqlServer)
                            {
                                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                            }
                            else
                            {
                                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                            }
                            AjouterParamètresBadge(cmd, r, valeursInfos, !estAutoCmdModif);

                            int nbLignesImpactees = 0;

                            try
                            {
                                cnnWOSSEDEN.Open();
                                nbLignesImpactees = cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                EcrireDansJournal("ECHEC : Ajout Badge : " + r[codeBadge].ToString() + " : " + e.Message);
                            }
                            finally
                            {
                                if (cnnWOSSEDEN.State == ConnectionState.Open)
                                    cnnWOSSEDEN.Close();
                            }

                            if (nbLignesImpactees > 0)
                            {
                                //Si une ligne a été ajoutée dans la table Badge, ajout dans Autocommande
                                if (!estAutoCmdModif)
                                {
                                    cmdString = "INSERT INTO AutoCommande(typeCommande, IndexAuto) " +
                                            "VALUES(9," + int.Parse(r[codeBadge].ToString()) + ")";
                                    EcrireDansJournal("XML : Ajout Badge : " + r[codeBadge].ToString());
                                }
                                else
                                {
                                    cmdString = "INSERT INTO AutoCommande(typeCommande, IndexAuto) " +
                                            "VALUES(1," + int.Parse(r[codeBadge].ToString()) + ")";
                                    EcrireDansJournal("XML : Ajout Badge (écrase le précédent) : " + r[codeBadge].ToString());
                                }

                                if (estSqlServer)
                                {
                                    cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                                }
                                else
                                {
                                    cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                                }

                                try
                                {
                                    cnnWOSSEDEN.Open();
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    EcrireDansJournal("ECHEC : Commande Ajout Badge : "
                                        + r[codeBadge].ToString() + " : " + e.Message);
                                }
                                finally
                                {
                                    if (cnnWOSSEDEN.State == ConnectionState.Open)
                                        cnnWOSSEDEN.Close();
                                }
                            }
                            else
                                EcrireDansJournal("XML : Aucune ligne ajoutée Badge : " + r[codeBadge].ToString());
                        }
                        #endregion

                        #region SUPPRESSION
                        //SUPPRESSION
                        if (action == "2")
                        {
                            // Annulee follows the classic delete: a hard delete plus
                            // CommandeCentrale bytes when the badge is alone in its series,
                            // otherwise flagging plus AutoCommande type 1.
                            bool supp = false;
                            if (estSeulBadgeDansSérie(r[codeBadge].ToString()))
                            {
                                cmdString = "DELETE FROM badge WHERE badge=@badge";
                                supp = true;
                            }
                            else
                            {
                                cmdString = "UPDATE badge SET supprimé=true, statut=3 WHERE badge=@badge";
                            }

                            if (estSqlServer)
                            {
                                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                            }
                            else
                            {
                                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                            }
                            AjouterParamètre(cmd, "@badge", ValeurBadge(r[codeBadge]));

                            int nbLignesImpactees = 0;

                            try
                            {
                                cnnWOSSEDEN.Open();
                                nbLignesImpactees = cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                EcrireDansJournal("ECHEC : Suppression Badge : " + r[codeBadge].ToString() + " : " + e.Message);
                            }
                            finally
                            {
                                if (cnnWOSSEDEN.State == ConnectionState.Open)
                                    cnnWOSSEDEN.Close();
                            }

                            if (nbLignesImpactees > 0)
                            {
                                //Si une ligne a été supprimée dans la table Badge, ajout de la commande dans CommandeCentrale ou Autocommande
                                //Commandes CentraleDS2
                                byte[] commande = new byte[4];
                                // Same byte layout as the classic delete; for example, badge 258
                                // gives 258/256 = 1 and 258 & 0xFF = 2, so the bytes are 02 01 02
                                // 01.
                                commande[0] = 0x02;
                                //Demande de suppression
                                commande[3] = 0x1;
                                //Code badge
                                int codeb = int.Parse(r[codeBadge].ToString());

                                commande[1] = (byte)(codeb / 256);
                                commande[2] = (byte)(codeb & 0xFF);

                                if (supp)
                                {
                                    cmdString = "INSERT INTO CommandeCentrale(typeCommande, " +
                                     "Badge, " +
                                     "NombreBadge, " +
                                     "IndexBadge, " +
                                     "Centrale, " +
                                     "Commande) " +
                                     "VALUES (2," +
                                     codeb +
                                     ", 1, 0, 0, @commande)";
                                    EcrireDansJournal("XML : Suppression Badge : " + r[codeBadge].ToString());
                                }
                                else
                                {
                                    cmdString = "INSERT INTO AutoCommande(typeCommande, IndexAuto) " +
                                            "VALUES(1," + int.Parse(r[codeBadge].ToString()) + ")";
                                    EcrireDansJournal("XML : Mise à la corbeille Badge : " + r[codeBadge].ToString());
                                }
                                
                                if (estSqlServer)
                                {
                                    SqlParameter param = new SqlParameter("commande", Encoding.Default.GetString(commande));
                                    cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                                    cmd.Parameters.Add(param);
                                }
                                else
                                {
                                    OleDbParameter param = new OleDbParameter("commande", Encoding.Default.GetString(commande));
                                    cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                                    cmd.Parameters.Add(param);
                                }

                                try
                                {
                                    cnnWOSSEDEN.Open();
                                    nbLignesImpactees = cmd.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    EcrireDansJournal("ECHEC : Commande Suppression Badge : "
                                        + r[codeBadge].ToString() + " : " + e.Message);
                                }
                                finally
                                {
                                    if (cnnWOSSEDEN.State == ConnectionState.Open)
                                        cnnWOSSEDEN.Close();
                                }
                            }
                            else
                                EcrireDansJournal("XML : Aucune ligne supprimée Badge : " + r[codeBadge].ToString());
                        }
                        #endregion
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // r[codeBadge] is read again inside the catch. If the configured badge column
                    // is itself missing, this throws out of the loop to TraiterXML, which journals
                    // the load failure, and the remaining rows are not processed.
                    EcrireDansJournal("ERREUR : badge non traité : "
                        + r[codeBadge].ToString() + " : " + e.Message);
                }
            }
        }

        //Retourne True si le badge existe dans la table badge
        private Boolean EstBadgeExistant (string badge)
        {
            // Counts the Badge rows with this code, passed through ValeurBadge so a numeric string
            // is compared as an int. Any error returns false, which in the add path means the
            // INSERT is tried instead of the overwrite.
            IDbConnection cnnWOSSEDEN;
            IDbCommand cmd;
            string cmdString = "SELECT count(badge) FROM badge WHERE badge=@badge";

            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
            }
            AjouterParamètre(cmd, "@badge", ValeurBadge(badge));

            try
            {
                cnnWOSSEDEN.Open();
                int res = int.Parse(cmd.ExecuteScalar().ToString());
                return res > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (cnnWOSSEDEN.State == ConnectionState.Open)
                    cnnWOSSEDEN.Close();
            }
        }

        //Retourne si le badge est le seul dans la série
        private Boolean estSeulBadgeDansSérie(string badge)
        {
            // Counts every badge sharing the series of the given badge through a subquery. A count
            // of 1 means the badge is alone. A count of 0, for a missing badge or a NULL series,
            // also returns true. For example, a series holding badges 10 and 11 gives 2, which
            // returns false. Errors return false.
            IDbConnection cnnWOSSEDEN;
            IDbCommand cmd;
            string cmdString = "SELECT Count(badge) FROM badge WHERE badge.[Série] In (SELECT Série FROM badge WHERE badge="
                + "@badge" + ")";

            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
            }
            AjouterParamètre(cmd, "@badge", ValeurBadge(badge));

            try
            {
                cnnWOSSEDEN.Open();
                int res = int.Parse(cmd.ExecuteScalar().ToString());
                return res <= 1;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (cnnWOSSEDEN.State == ConnectionState.Open)
                    cnnWOSSEDEN.Close();
            }
        }

        //Récupère le prochain numéro de série
        private int GetSérie()
        {
            // Probes series numbers upward from 1 and returns the first one that no badge uses,
            // with one query per candidate. For example, with series 1, 2 and 4 in use, it returns
            // 3 after three queries. Numbers freed by deleted badges are reused. The (int) cast
            // expects the count as an Int32. Errors are rethrown, which fails the current row.
            IDbCommand cmd;
            IDbConnection cnnWOSSEDEN;
            int série = 1;
            int nouveauNuméro = 0;
            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
            }

            while (true)
            {
                string cmdString = "SELECT count(Série) FROM Badge WHERE Série=" + série;
                if (estSqlServer)
                {
                    cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
                }
                else
                {
                    cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
                }

                try
                {
                    cnnWOSSEDEN.Open();
                    //Si la série n'existe pas (=0), on retourne le numéro
                    if ((int)cmd.ExecuteScalar() == 0)
                    {
                        nouveauNuméro = série;
                        break;
                    }
                }
                catch
                {
                    // The rethrow happens after finally closes the connection, and the exception
                    // reaches ChargerDonnées' per-row catch.
                    throw;
                }
                finally
                {
                    if (cnnWOSSEDEN.State == ConnectionState.Open)
                        cnnWOSSEDEN.Close();
                }

                série++;
            }

            return nouveauNuméro;
        }

        //Récupère le numéro de groupe en fonction de son libellé
        private int GetNumGroupeByName(string groupe)
        {
            // Looks up the group number by its label. With no match, ExecuteScalar returns null
            // and ToString throws; that error, or any other, leaves 0. With duplicate labels, the
            // first row returned wins.
            IDbConnection cnnWOSSEDEN;
            IDbCommand cmd;
            int resultat = 0;

            string cmdString = "SELECT Groupe FROM Groupe WHERE libellé=@libelle";

            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
            }
            AjouterParamètre(cmd, "@libelle", groupe);

            try
            {
                cnnWOSSEDEN.Open();
                resultat = int.Parse(cmd.ExecuteScalar().ToString());
            }
            catch
            {
            }
            finally
            {
                if (cnnWOSSEDEN.State == ConnectionState.Open)
                    cnnWOSSEDEN.Close();
            }
            return resultat;
        }

        //Ajout des champs infos dans la table Badge
        private void AjouterChampsInfos(string nomChamps)
        {
            // Adds a varchar(50) column to Badge, named as NomChampInfo builds it; for example,
            // Tel_Pro gives [_Tel Pro]. Underscores are already spaces here, so NomChampInfo's own
            // replacement finds none. Errors, including a column that already exists, are only
            // printed to the console.
            nomChamps = nomChamps.Replace("_", " ");

            IDbConnection cnnWOSSEDEN;
            IDbCommand cmd;

            string cmdString = "ALTER TABLE Badge ADD " + NomChampInfo(nomChamps) + " varchar(50)";

            if (estSqlServer)
            {
                cnnWOSSEDEN = new SqlConnection(connectionString);
                cmd = new SqlCommand(cmdString, (SqlConnection)cnnWOSSEDEN);
            }
            else
            {
                cnnWOSSEDEN = new OleDbConnection(connectionString);
                cmd = new OleDbCommand(cmdString, (OleDbConnection)cnnWOSSEDEN);
            }

            try
            {
                cnnWOSSEDEN.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (cnnWOSSEDEN.State == ConnectionState.Open)
                    cnnWOSSEDEN.Close();
            }
        }
    }
}
