/*
 * Reads and updates controller rows, command queues, events and badge data, and builds the byte
 * image sent to vein-reader controllers. Every method gets a DataAccess from DataProvider using
 * the shared connectionString and providerName, builds its SQL by string concatenation and runs it
 * at once. Pending commands flow through GetListeCommandes, which keeps only commands newer than
 * the controller's stored counter and reshapes type 1 and 3 payloads via ChargerCommande.
 * UpdateCompteurCommande later moves that counter forward. SetImageCentraleBioVein sets _centrale,
 * prefills ImageFutureSPI, then runs four builder methods on parallel threads that all write into
 * that one array, and some also into ImageFuture.
 */
using System;
using System.Text;
using System.Data;
using System.Timers;
using DataAccess;
using Exportation;

namespace MappingServiceBdd
{
    public partial class Mappage
    {

        /// <summary>
        /// Stores both JB event counters of one controller; UpdateCompteursEvènements further down
        /// writes the matching non-JB pair, prochainEvt and AncienNbEvtCent.
        /// </summary>
        public void UpdateCompteursEvènementsJB(int centrale, int nombreEvènements, int compteurEvènements)
        {
            string query = 	"UPDATE centrale SET prochainEvtJB=" + nombreEvènements
                            + ", AncienNbEvtCJB=" + compteurEvènements
                            + " WHERE centrale=" + centrale;
            // Each call asks DataProvider for its own DataAccess; no connection object is kept
            // between methods.
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Returns the whole CommandeCom table with no filter and no ordering.
        /// </summary>
        public DataSet GetCommandes()
        {
            string query = "SELECT * FROM CommandeCom";
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return db.GetDataSet(query);
        }

        /// <summary>
        /// Removes the queued command whose compteurCom equals the given counter, whatever its
        /// controller.
        /// </summary>
        public void ResetCommande(int compteurCommande)
        {
            string query = 	"DELETE FROM CommandeCom WHERE compteurCom=" + compteurCommande;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Deletes the codeOp 16 rows for every controller at once, not for a single one.
        /// </summary>
        public void ResetCommandeArrêt()
        {
            string query = "DELETE FROM CommandeCom WHERE codeOp=16";
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Only codeOp 1 rows of this one controller go; ResetInitialisationGénérale below removes
        /// codeOp 1 and 2 rows for all controllers.
        /// </summary>
        public void ResetInitialisationCentrale(int centrale)
        {
            string query = "DELETE FROM CommandeCom WHERE CodeOp=1 AND Centrale=" + centrale;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        public void ResetInitialisationGénérale()
        {
            string query = "DELETE FROM CommandeCom WHERE CodeOp=2 OR CodeOp=1";
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Marks every controller row with EtatCentrale 0, then every réseau row with EtatDG 0; the
        /// second update goes through ExecuteAction instead of the local db object.
        /// </summary>
        public void SetArrêtApplication()
        {
            string query = "UPDATE centrale SET EtatCentrale=0";
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);

            query = "UPDATE réseau SET EtatDG=0";
            this.ExecuteAction(query);
        }

        /// <summary>
        /// Returns the index of the last command this controller has taken, or 99999999 if the read
        /// or cast fails for any reason. GetListeCommandes then asks only for indexes above
        /// 99999999.
        /// </summary>
        public int GetCompteurCommande(int centrale)
        {
            int retour;
            try
            {
                string query = 	"SELECT CompteurCommande FROM centrale WHERE centrale = " + centrale;
                DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
                // The unboxing cast succeeds only when the provider returns an Int32; a missing
                // row, a null or another numeric type throws and lands in the catch.
                retour = (int)db.ExecuteScalar(query);

            }
            catch
            {
                retour = 99999999;
            }
            return retour;
        }

        /// <summary>
        /// Returns PassagesRestant for one badge, or -1 when the lookup or cast fails;
        /// ChargerCommande treats the negative value as "leave the pass bytes alone".
        /// </summary>
        public int GetNombrePassage(long Badge)
        {
            int retour;
            try
            {
                string query = "Select PassagesRestant From Badge Where  Badge = " + Badge;
                DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
                retour = (int)db.ExecuteScalar(query );

            }
            catch
            {
                retour = -1;
            }
            return retour;
        }


        /// <summary>
        /// Selects commands with an index above the controller's stored counter, skipping rows
        /// whose Centrale column equals this controller. Badge templates come in through a LEFT
        /// JOIN, so a command without a matching badge still appears, with null template columns.
        /// Rows are returned in index order and only Commande is rewritten in place.
        /// </summary>
        public DataSet GetListeCommandes(int centrale, int versionCentrale, int typeCentrale)
        {
            DataSet dt;
            string query = 	"SELECT CommandeCentrale.IndexCommande, CommandeCentrale.typeCommande, CommandeCentrale.Badge, CommandeCentrale.NombreBadge, CommandeCentrale.IndexBadge, CommandeCentrale.Centrale, CommandeCentrale.Commande, Badge.Empreinte1  , Badge.Empreinte2, Badge.EmpreinteBioVein1, Badge.EmpreinteBioVein2, Badge.IndexBadgeBio FROM CommandeCentrale LEFT JOIN Badge ON CommandeCentrale.Badge = Badge.Badge WHERE IndexCommande > " + GetCompteurCommande(centrale) + " AND centrale <> " + centrale + " ORDER BY CommandeCentrale.IndexCommande";
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            dt = db.GetDataSet(query);

            foreach (System.Data.DataRow dr in dt.Tables[0].Rows)
            {
                // Type 1 rows only go through ChargerCommande; type 3 rows can also be reshaped
                // below depending on version and controller type.
                if ((int)dr["typeCommande"] == 3 || (int)dr["typeCommande"] == 1) // ajout cas type = 1
                {
                    dr.BeginEdit();
                    // Commande is held as text, so it is turned into bytes with Encoding.Default,
                    // patched, and turned back into text with the same encoding.
                    dr["Commande"] = System.Text.Encoding.Default.GetString(this.ChargerCommande(dr["Commande"].ToString(), centrale, typeCentrale));

                    if (int.Parse(dr["typeCommande"].ToString()) == 3 || int.Parse(dr["typeCommande"].ToString()) == 6)
                    {
                        // For version 34 and up, or type 58, and any type except 49: drop the
                        // first character, then put characters 91 to 93 in place of characters 53
                        // to 55, keeping the length. The shortened text needs at least 94
                        // characters, otherwise Substring or the indexer throws, and nothing here
                        // catches it.
                        if (versionCentrale >= 34 || typeCentrale == 58)
                        { //Change les validités pour séparer jours autor et jours lim et dates LimGPA, le NB Pass et les dates de validités des comptes utilisateurs
                            if (typeCentrale != 49)
                            {
                                dr["Commande"] = dr["Commande"].ToString().Substring(1);
                                dr["Commande"] = dr["Commande"].ToString().Substring(0, 53) +
                                                        dr["Commande"].ToString()[91] +
                                                        dr["Commande"].ToString()[92] +
                                                        dr["Commande"].ToString()[93] +
                                                        dr["Commande"].ToString().Substring(56, dr["Commande"].ToString().Length - 56);
                            }
                        }
                        // Type 49 type 3 payloads lose 5 leading and 4 trailing characters; a
                        // 100-character command becomes 91 characters.
                        if (typeCentrale == 49 && int.Parse(dr["typeCommande"].ToString()) == 3)
                        {
                            dr["Commande"] = dr["Commande"].ToString().Substring(5);
                            dr["Commande"] = dr["Commande"].ToString().Substring(0, dr["Commande"].ToString().Length - 4);
                        }
                    }
                    // EndEdit commits the change, so the row shows as Modified in the returned
                    // DataSet.
                    dr.EndEdit();
                }
            }
            return dt;

		}
        
        /// <summary>
        /// Patches a raw command for one controller and returns the same array it patched. The
        /// badge number comes from bytes 1 to 4. Reader and profile masks are packed into bytes 27,
        /// 39 and 51, and the pass count into 89 and 90. Type 49 controllers also get the vein
        /// index, the companion count and a re-encoded badge number. Indexes up to 51 are written
        /// in every case, so the command must be at least 52 bytes long.
        /// </summary>
        private byte[] ChargerCommande(string commande, int Centrale, int typecentrale)
        {
            //Mise a jour des parametres de profil

            // Sélection des lecteurs ayant déjà des droits sur ce centrale
            Int64 BadgeCalcul;
            int calcLec = 0;
            int calcLecProf1 = 0;
            int calcLecProf2 = 0;

            byte[] tableaubyte = System.Text.Encoding.Default.GetBytes(commande);

            // Bytes 1 to 4 form a big-endian badge number and byte 0 is ignored: bytes 0x00 0x01
            // 0x02 0x03 give 0x010203, that is 66051.
            BadgeCalcul = ((tableaubyte[1] * 0x1000000) & 0xFFFFFFFF) + ((tableaubyte[2] * 0x10000) & 0xFFFFFF) + ((tableaubyte[3] * 0x100) & 0xFFFF) + (tableaubyte[4] & 0xFF);

                // Only rights on readers that belong to this controller count toward the mask.
                string query = "Select * From BadgeLecteur Where  Lecteur In(Select Lecteur From Lecteur Where Centrale= " + Centrale + " ) and Badge = " + BadgeCalcul;
                DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
                DataTable dtLecteur = db.GetDataSet(query).Tables[0];
                foreach (DataRow dr in dtLecteur.Rows)
                {
                    // Each reader's CalculPLecteur result minus one goes to exp, and the results
                    // are ORed together. Unlike the profile loop, this loop has no check that the
                    // result is positive.
                    calcLec = calcLec | exp(2, CalculPLecteur(int.Parse(dr["Lecteur"].ToString()), Centrale) - 1);
                }

            // Calcul du nouveau paramètre lecteur, octet 27 ... 8 bits
            int	paramLecteur = calcLec * 0x10 + System.Text.Encoding.Default.GetBytes(commande)[27];

            // The profile table is queried only when byte 30 or byte 42 is non-zero; otherwise
            // both profile masks stay 0 and bytes 39 and 51 are written back unchanged.
            if (tableaubyte[30] != 0 || tableaubyte[42] != 0)
            {
                query = "Select * From ProfilBadgeLecteur Where Badge = " + BadgeCalcul + " And Lecteur In(Select Lecteur From Lecteur Where Centrale= " + Centrale + ")";
                DataTable dataTable = db.GetDataSet(query).Tables[0];
                foreach (DataRow dr in dataTable.Rows)
                {
                    int PlecAcalculer = CalculPLecteur(int.Parse(dr["Lecteur"].ToString()), Centrale);
                    // Readers for which CalculPLecteur returns 0 or less add nothing to either
                    // profile mask.
                    if (PlecAcalculer > 0)
                    {
                        // IndexProfil 1 feeds the first mask; any other value, not just 2, feeds
                        // the second.
                        if ((int)dr["IndexProfil"] == 1)
                        {
                            calcLecProf1 = calcLecProf1 | exp(2, PlecAcalculer - 1);
                        }
                        else
                        {
                            calcLecProf2 = calcLecProf2 | exp(2, PlecAcalculer - 1);
                        }
                    }
                }
            }
            // The same packing as byte 27: the mask is shifted up four bits and added to the old
            // byte, and the byte cast keeps only the low 8 bits. With mask 5 and old byte 2 the
            // result is 0x52.
            int	paramLecteurProf1 = calcLecProf1 * 0x10 + tableaubyte[39];
            int paramLecteurProf2 = calcLecProf2 * 0x10 + tableaubyte[51];

            // Modification des paramètres lecteur
            tableaubyte[27] = (byte)paramLecteur;
            tableaubyte[39] = (byte)paramLecteurProf1;
            tableaubyte[51] = (byte)paramLecteurProf2;

            //Insertion du nb de passage pour ctrl acc 
            if (tableaubyte.Length > 90)//pour le ctrl acc
            {
                // The -1 returned by a failed lookup leaves bytes 89 and 90 as they came in the
                // command.
                int NbPass = this.GetNombrePassage(BadgeCalcul);
                if (NbPass >= 0)
                {
                    // Big-endian: with NbPass = 300, byte 89 gets 1 and byte 90 gets 44.
                    tableaubyte[89] = (byte)((NbPass / 0x100) & 0xFF);
                    tableaubyte[90] = (byte)((NbPass) & 0xFF);
                }
            }


            // Type 49 controllers also get the vein template index and the companion count. Both
            // are split like the pass count: an index of 300 gives 1 and 44.
            if (typecentrale == 49) //rajout des Empreintes Bio avec les anciennes pour pour gérer le script de l'automate !!!
            {
                int indexBiov = 0;
                Int64 Nbexistant = 0;
                // Rows[0] throws when the badge row does not exist. Nothing in this method catches
                // it, so the exception passes out through GetListeCommandes.
                query = "Select IndexBadgeBio, Accompagnateur From Badge Where  Badge = " + BadgeCalcul;
                DataTable dt = db.GetDataSet(query).Tables[0];
                indexBiov = int.Parse(dt.Rows[0]["IndexBadgeBio"].ToString());
                Nbexistant = this.ExistantIndexEmpreinte(long.Parse(dt.Rows[0]["Accompagnateur"].ToString())); //le nb emp des accompagnateurs !!!
                tableaubyte[5] = (byte)((indexBiov / 0x100) & 0xFF);
                tableaubyte[6] = (byte)((indexBiov) & 0xFF);
                tableaubyte[7] = (byte)((Nbexistant / 0x100) & 0xFF);
                tableaubyte[8] = (byte)((Nbexistant) & 0xFF);

                //raz basse et haute Badge
                for (int i = 0; i < 5; i++)
                    tableaubyte[20 + i] = 0;
                //remise du num mod 65536 !!!!
                tableaubyte[23] = (byte)((BadgeCalcul / 0x1000000) & 0xFF);
                // With the line before it, bytes 20 to 23 receive the badge least significant byte
                // first, the reverse of bytes 1 to 4, while byte 24, cleared by the loop, stays 0.
                // Badge 66051 gives 3, 2, 1, 0.
                tableaubyte[22] = (byte)((BadgeCalcul / 0x10000) & 0xFF);
                tableaubyte[21] = (byte)((BadgeCalcul / 0x100) & 0xFF);
                tableaubyte[20] = (byte)(BadgeCalcul & 0xFF);
                tableaubyte[56] = 0;//empreinte reçu donc pas de flooding !!!!
            }

            // The caller converts this same array back to text with Encoding.Default.
            return tableaubyte;
        }

        /// <summary>
        /// Returns the first template column of one badge as text.
        /// </summary>
        public string GetEmprunteByBadge(long badge)
        {
            string query = "SELECT Empreinte1 FROM Badge WHERE Badge=" + badge;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return db.ExecuteScalar(query).ToString();
            
        }

        /// <summary>
        /// Stores the last command index the controller has applied; GetListeCommandes reads it
        /// back to return only later commands.
        /// </summary>
        public void UpdateCompteurCommande(int centrale, int dernierIndex)
        {
            string query = 	"UPDATE centrale SET compteurCommande=" + dernierIndex 
                            + " WHERE centrale=" + centrale;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Rows[0] throws when no controller has this id; the caller gets the live row of a freshly
        /// loaded DataSet.
        /// </summary>
        public DataRow GetCentraleById(int centrale)
        {
            string query = 	"SELECT Centrale, Réseau, Adresse, TypeCentrale, ImageActuelle, prochainEvt, AncienNbEvtCent, compteurCommande, prochainEvtJB, AncienNbEvtCJB, activeConnexion FROM Centrale WHERE Centrale=" + centrale;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return db.GetDataSet(query).Tables[0].Rows[0];
        }

        /// <summary>
        /// Rebuilds the Réseau and Centrale tables for posteActuel, replacing the three fields each
        /// call, and links them with a relation. The tables are added as copies because a DataTable
        /// can belong to only one DataSet, and the loaded ones already belong to the sets that
        /// GetDataSet returned.
        /// </summary>
        public DataSet GetRéseauxEtCentrales()
        {
            dsRéseauxEtCentrales = new DataSet();
            string query = 	"SELECT Réseau, Libellé, Type, Argument FROM Réseau WHERE poste=" + posteActuel;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            dtRéseaux = db.GetDataSet(query).Tables[0];
            dtRéseaux.TableName = "Réseau";
            query = "SELECT Centrale, c.Réseau, Adresse, TypeCentrale, ImageActuelle, prochainEvt, AncienNbEvtCent, compteurCommande, prochainEvtJB, AncienNbEvtCJB, activeConnexion " +
                        " FROM Centrale as c, Réseau as r Where c.Réseau = r.Réseau and r.Poste = " + posteActuel;

            dtCentrales = db.GetDataSet(query).Tables[0];
            dtCentrales.TableName = "Centrale";
            dsRéseauxEtCentrales.Tables.Add(this.dtCentrales.Copy());
            dsRéseauxEtCentrales.Tables.Add(this.dtRéseaux.Copy());

            // Relations.Add creates a unique constraint on Réseau.Réseau and a foreign key on
            // Centrale.Réseau by default. A duplicate network id, or a controller whose network is
            // missing, makes this call throw. The centrale query joins on the same poste, which
            // keeps the second case from arising.
            dsRéseauxEtCentrales.Relations.Add("relationCentralesRéseaux", dsRéseauxEtCentrales.Tables["Réseau"].Columns["Réseau"], dsRéseauxEtCentrales.Tables["Centrale"].Columns["Réseau"]);
            
            return dsRéseauxEtCentrales;
        }

        /// <summary>
        /// After the state update, the current time is saved under the StatutCentrales install
        /// parameter.
        /// </summary>
        public void UpdateStatutCentrale(int centrale, int statutCentral)
        {
            string query = 	"UPDATE centrale SET EtatCentrale=" + statutCentral +  " WHERE centrale=" + centrale;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            db.ExecuteNonQuery(query);

            this.EcritureParamInstall("StatutCentrales", System.DateTime.Now.ToString());
            
		}

        /// <summary>
        /// Zeroes the command, template and event counters of one controller and moves its
        /// CommandeCentrale rows to Centrale 0. It also clears its CommandeCom rows and logs the
        /// reset in Journal. The next GetListeCommandes call for this controller then returns every
        /// command with a positive index, including the ones it was excluded from before.
        /// </summary>
        public void UpdateInitialisationCentrale(int centrale)
        {
            string query = 	"UPDATE centrale SET CompteurCommande=0, CompteurEmpreinte=0, ProchainEvtJB=0, ProchainEvt=0, AncienNbEvtCent=0, AncienNbEvtCJB=0 WHERE centrale=" + centrale;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
		    db.ExecuteNonQuery(query);
            query = "UPDATE CommandeCentrale SET Centrale=0 WHERE Centrale=" + centrale;
			db.ExecuteNonQuery(query);
            query = "DELETE FROM CommandeCom WHERE Centrale=" + centrale;
			db.ExecuteNonQuery(query);
            // The date is written as a #year/month/day time# literal, and the time part uses the
            // current culture's long time pattern. The action logged is "SInit" followed by the
            // controller id, and the user column is always 1.
            query = "INSERT INTO Journal([DateOpé], [Utilisateur], [Action]) VALUES (#" + System.DateTime.Now.Year + "/" + System.DateTime.Now.Month + "/" + System.DateTime.Now.Day + " " + System.DateTime.Now.ToString("T") + "#,1,'SInit " + centrale + "')";
			db.ExecuteNonQuery(query);
        }

        public void UpdateVersionCentrale(int centrale, int versionCentrale)
        {
            string query = 	"UPDATE centrale SET Version = " + versionCentrale + " WHERE centrale=" + centrale;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);

		}

        public void UpdateNuméroSérie(int centrale, int numéroSérie)
        {
            string query = 	"UPDATE centrale SET NuméroSérie=" + numéroSérie + " WHERE centrale=" + centrale;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Uses the Update helper of DataAccess with table, key column, key value, target column
        /// and new value, instead of building a query here.
        /// </summary>
        public void UpdateImageEntete(int centrale, string imageEntete)
        {
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            db.Update("Centrale", "Centrale", centrale, "ImageActuelle", imageEntete);
        }

        /// <summary>
        /// Non-JB counterpart of UpdateCompteursEvènementsJB, writing prochainEvt and
        /// AncienNbEvtCent.
        /// </summary>
        public void UpdateCompteursEvènements(int centrale, int nombreEvènements, int compteurEvènements)
        {
            string query = 	"UPDATE centrale SET prochainEvt=" + nombreEvènements
                            + ", AncienNbEvtCent=" + compteurEvènements
                            + " WHERE centrale=" + centrale;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Translates a reader position on a controller into the reader id, or 0 when no reader
        /// sits at that position.
        /// </summary>
        private int GetNumLecteur(int centrale, int positionLecteur)
        {
            string query = "SELECT lecteur FROM lecteur WHERE centrale=" + centrale + " AND [position]=" + positionLecteur;
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            object retValue = db.ExecuteScalar(query);
            if (retValue == null)
                return 0;
            else
                return int.Parse(retValue.ToString());
        }

        /// <summary>
        /// Records one event. For controllers past type 18, or type 18 at version 64 or later, the
        /// lecteur argument packs the profile above the low four bits: 35 gives profile 2 and
        /// position 3. The position is then turned into a reader id. dateEvt and heure go into the
        /// SQL as given, so they must already be valid SQL literals.
        /// </summary>
        public void InsérerEvènements(int centrale, string dateEvt, int lecteur, int nature, long numéroBadge, string heure)
        {
            int ProfilBadge = 0;
            int type = this.GetTypeCentraleByCentrale(centrale);
            int version = 0;
            // The version is looked up only for a non-zero controller, while the type lookup runs
            // even for controller 0.
            if (centrale > 0)
                version = this.GetVersionCentraleByCentrale(centrale);

            // The nested test reduces to: type above 18, or type 18 with version 64 or later, on a
            // non-zero controller.
            if ((centrale != 0) && (type >= 18) && ((type > 18) || ((type == 18) && (version >= 64))))
            {
                ProfilBadge = lecteur / 16;
                lecteur = lecteur & 15;
            }
            string query = "INSERT INTO Evènement(Centrale, DateEvt, Lecteur, TypeEvènement, Badge, Heure, ProfilBadge) VALUES (" + centrale + "," + dateEvt + "," + this.GetNumLecteur(centrale, lecteur) +
                            "," + nature + "," + numéroBadge + "," + heure + "," + ProfilBadge + ")";
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// Lists the controllers whose DemandeCréationImage flag is non-zero.
        /// </summary>
        public DataSet GetDemandeCréationImage()
        {
            string query = "SELECT centrale FROM centrale WHERE DemandeCréationImage<>0";
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
            return db.GetDataSet(query);
        }

        /// <summary>
        /// Sets or clears the image request flag; controller 0 applies it to every controller row.
        /// </summary>
        public void UpdateDemandeCréationImage(int centrale, bool demandée)
        {
            string query = 	"UPDATE centrale SET DemandeCréationImage=" + (demandée ? 1 : 0) +
                            "  WHERE centrale=" + centrale;
            if (centrale == 0)
                query = "UPDATE centrale SET DemandeCréationImage=" + (demandée ? 1 : 0);
            DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			db.ExecuteNonQuery(query);
        }

        /// <summary>
        /// These three getters return the arrays held in the fields, not copies, so a caller sees
        /// and shares the buffers the builders fill.
        /// </summary>
        public byte [] GetImageFutureRésiduelle()
        {
            return this.ImageFutureResid;
        }

        public byte[] GetImageFutureSPI()
        {
            return this.ImageFutureSPI;
        }

        public byte[] GetImageFuture()
        {
            return this.ImageFuture;
        }

		/// <summary>
		/// Allocates a new vein image, fills every byte with 0xFF, then zeroes the first 112 bytes
		/// before the builders start. Judging by its calls and the comment in
		/// ThreadAutomatismeBioVein, InitImage takes the fill value, the length, then the start
		/// offset.
		/// </summary>
		public void SetImageCentraleBioVein(int Centrale)
		{
            ImageFutureSPI = new byte[TAILLE_IMAGE_BIOVEIN];
            // All four builder methods read _centrale, so it has to be set before any thread
            // starts.
            _centrale = Centrale;
			//init image a zéro sauf en code AS CII
			for (int i=0 ; i<ImageFutureSPI.Length; i++ ) 
				ImageFutureSPI[i] = 0xFF;
			InitImage( ref ImageFutureSPI, 0, 112, 0 ) ;
	
			//Creation des trhreads pour télécharger chaque image en //
			try 
			{
                // The four builders run at the same time on the shared ImageFutureSPI, and the
                // method returns only once all of them have been joined. This catch covers
                // creating, starting and joining the threads; an exception thrown inside a
                // builder's own thread does not reach it.
                System.Threading.ThreadStart imageCentraleLecteurBioVein = new System.Threading.ThreadStart(this.ThreadCentraleLecteurBioVein);
				System.Threading.ThreadStart imageGroupeBioVein = new System.Threading.ThreadStart(this.ThreadGroupeBioVein);
				System.Threading.ThreadStart imageAutomatismeBioVein = new System.Threading.ThreadStart(this.ThreadAutomatismeBioVein);
				System.Threading.ThreadStart imagePlageBioVein = new System.Threading.ThreadStart(this.ThreadPlageBioVein);
				System.Threading.Thread threadCentraleLecteurBioVein = new System.Threading.Thread(imageCentraleLecteurBioVein);
				threadCentraleLecteurBioVein.Start() ;
				System.Threading.Thread threadGroupeBioVein = new System.Threading.Thread(imageGroupeBioVein) ;
				threadGroupeBioVein.Start() ;
				System.Threading.Thread threadAutomatismeBioVein = new System.Threading.Thread(imageAutomatismeBioVein) ;
				threadAutomatismeBioVein.Start() ;
				System.Threading.Thread threadPlageBioVein = new System.Threading.Thread(imagePlageBioVein) ;
				threadPlageBioVein.Start() ;
				threadCentraleLecteurBioVein.Join() ;
				threadAutomatismeBioVein.Join() ;
				threadPlageBioVein.Join() ;
				threadGroupeBioVein.Join() ;
			}
			catch ( Exception e) {TracageErreurs.TraceErreur.TracerErreur(e);}
		}
		
		/// <summary>
		/// Fills the controller header bytes 0 to 16 from the Centrale row and the first
		/// TypeLecteurCentrale row, and copies up to four password bytes into ImageFuture. It then
		/// zeroes bytes 32 to 63 and writes the first reader's settings from byte 32. Each stage is
		/// in its own try, so a bad field leaves the remaining bytes of that stage as prefilled.
		/// </summary>
		public void ThreadCentraleLecteurBioVein()
		{
			int Version;
		
			// Chargement de la table Centrale
			DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			DataSet dsCentrale = db.GetDataSet("SELECT * FROM Centrale WHERE Centrale = " + _centrale) ;
			try 
			{	//comparaison des versions					 
				// A missing row or unparsable version gives 0, which is then passed on to
				// ChargementProfilsLecteur.
				Version = int.Parse( dsCentrale.Tables[0].Rows[0]["version"].ToString() );
                
			} 
			catch	{	Version = 0;	}
			try 
			{			
				if ( dsCentrale.Tables[0].Rows.Count > 0 ) 
				{
					int			valdefaut = 0;
					string		motdepasse;
			
					motdepasse = dsCentrale.Tables[0].Rows[0]["motpasse"].ToString();
					if ( motdepasse != null )
					{
						// At most 4 password bytes; a shorter password leaves the rest at 0.
						// These bytes go to ImageFuture, not to the vein image.
						for( int i=0; i<4 && i<System.Text.Encoding.Default.GetBytes(motdepasse).Length; i++ )
							ImageFuture[ 12+i ] = System.Text.Encoding.Default.GetBytes(motdepasse)[i]  ;
					}
					ImageFutureSPI[0] = byte.Parse( dsCentrale.Tables[0].Rows[0]["EffractionBoitier"].ToString() );
					ImageFutureSPI[1] = byte.Parse( dsCentrale.Tables[0].Rows[0]["TestAlimentation"].ToString() );
					//valeur de la positin buzzer
					valdefaut = int.Parse( dsCentrale.Tables[0].Rows[0]["APB"].ToString() );
					ImageFutureSPI[2] = (byte)valdefaut;
					// bool.Parse accepts only the text "True" or "False" in any case; anything
					// else throws and ends this stage early.
					ImageFutureSPI[3] = bool.Parse( dsCentrale.Tables[0].Rows[0]["ModeHeureEteHiver"].ToString() ) ? (byte)1 : (byte)0;
					valdefaut = int.Parse( dsCentrale.Tables[0].Rows[0]["NiveauAlerte"].ToString() );
					ImageFutureSPI[4] = (byte)valdefaut;
				}
			}			
			catch (Exception ex) { TracageErreurs.TraceErreur.TracerErreur(ex);}

			int		curseur = 0;

			DataSet dsTypeLecteurCentrale = db.GetDataSet("SELECT * FROM TypeLecteurCentrale WHERE Centrale = " + _centrale + " ORDER BY [position]") ;
			// Only the first row, the lowest position, is read. Any failing parse leaves the rest
			// of bytes 5 to 16 at their prefilled values.
			try 
			{	
				int	sortieSERA;
	
				// Chargement des tempos de securité eventuelles
				sortieSERA = (int)dsTypeLecteurCentrale.Tables[0].Rows[0]["TempoSECUR"];
				if( sortieSERA != 0 )
				{
					ImageFutureSPI[5] = (byte)sortieSERA;
				}
				else
				{
					ImageFutureSPI[5] = (byte)0;
				}

				// Chargement du type du lecteur biovein
				int		typeLecteur;
				// The reader type is read from install parameters before the branch, but only the
				// collector branch uses it.
				typeLecteur = this.ParamInstall( "TypeLecteurBioVein" + _centrale, 0 );
				// Values 0 and 1 are copied as is; 2 or more select a collector mode from the
				// reader type.
				if( int.Parse( dsTypeLecteurCentrale.Tables[0].Rows[0]["SortiesCollecteur"].ToString() ) < 2 )
				{
					ImageFutureSPI[6] = byte.Parse( dsTypeLecteurCentrale.Tables[0].Rows[0]["SortiesCollecteur"].ToString() );
				}
				else	// 2 ou 3 : collecteur architecture SPI ou CAB SIT
				{
					int codeSite;
					// Only the low byte of the site code is stored, so site 300 gives 44; with no
					// CentraleCodeSite row the code is 0.
					codeSite = GetCodeSite();
					switch( typeLecteur )
					{
						case 136 :	// code 0x88 = typeLecteur B9 mode collecteur SPI
							ImageFutureSPI[6] = (byte)3;							// 3 : collecteur SPI
							ImageFutureSPI[7] = (byte)( codeSite & 0xFF );			// code site
							break;
						case 137 :	// code 0x89 = typeLecteur B9 mode collecteur SYNCHRO
							ImageFutureSPI[6] = (byte)5;							// 5 : collecteur CAB
							ImageFutureSPI[7] = (byte)( codeSite & 0xFF );			// code site
							break;
						default :
							ImageFutureSPI[6] = (byte)4;							// 4 : collecteur MASTER
							ImageFutureSPI[7] = (byte)( codeSite & 0xFF );			// code site
							break;
					}
				}
				// Nouveau code refus à partir de la version 36
				int codeRefus = int.Parse( dsTypeLecteurCentrale.Tables[0].Rows[0]["CodeRefus"].ToString() );
				// The refusal code is stored big-endian, so 1000 gives 3 and 232.
				ImageFutureSPI[8] = (byte)((codeRefus / 0x100) & 0xFF );
				ImageFutureSPI[9] = (byte)(codeRefus & 0xFF ) ;

				// Langue des messages du lecteur
				ImageFutureSPI[10] = (byte)this.ParamInstall( "Langue", 0);

				// Chargement des tempo de passage
				 
				long tempo, tempo2;
				// Each delay keeps only its low 16 bits, high byte first, so 1000 becomes 3 then
				// 232.
				tempo = long.Parse( dsTypeLecteurCentrale.Tables[0].Rows[0]["TempoSENS"].ToString() );
				tempo2 = long.Parse( dsTypeLecteurCentrale.Tables[0].Rows[0]["TempoSENS2"].ToString() );
				ImageFutureSPI[11] = (byte)((tempo/0x100) & 0xFF );
				ImageFutureSPI[12] = (byte)(tempo & 0xFF );
				ImageFutureSPI[13] = (byte)((tempo2/0x100) & 0xFF );
				ImageFutureSPI[14] = (byte)(tempo2 & 0xFF );
				
				if( bool.Parse( dsTypeLecteurCentrale.Tables[0].Rows[0]["BuzzerBioVein"].ToString() ) == true )
				{
					ImageFutureSPI[15] = 1;
				}
				else
				{
					ImageFutureSPI[15] = 0;
				}
				// byte.Parse throws above 255, leaving byte 16 at its prefilled value.
				ImageFutureSPI[16] = byte.Parse( dsTypeLecteurCentrale.Tables[0].Rows[0]["NbreEnrolement"].ToString() ); //rajout du param nb enroll !

			} 
			catch (Exception ex) { TracageErreurs.TraceErreur.TracerErreur(ex);}
			// Chargement des paramètres de chaque lecteur
			InitImage( ref ImageFutureSPI, 0, 32, 32 ) ;
			// Reader settings start at offset 32, in the 32-byte block zeroed just above; only the
			// first Lecteur row of the controller is used.
			curseur = 32;
			DataSet  dsLecteur = db.GetDataSet("SELECT * FROM Lecteur WHERE Centrale = " + _centrale) ;
			try 
			{	
	
				ImageFutureSPI[curseur] = byte.Parse( dsLecteur.Tables[0].Rows[0]["ModeAPB"].ToString() );
	
				// The top bit flags CG control: RessCG 5 gives 5 without control and 133 with it.
				if( (bool)dsLecteur.Tables[0].Rows[0]["ControleCG"] == false )
					ImageFutureSPI[curseur+1] = (byte)(int.Parse(dsLecteur.Tables[0].Rows[0]["RessCG"].ToString())) ;	// sans controle CG
				else
					ImageFutureSPI[curseur+1] = (byte)(int.Parse(dsLecteur.Tables[0].Rows[0]["RessCG"].ToString()) + 0x80);	// avec controle CG
				ImageFutureSPI[curseur+2] = byte.Parse( dsLecteur.Tables[0].Rows[0]["TempoCG"].ToString() );
				ImageFutureSPI[curseur+3] = byte.Parse( dsLecteur.Tables[0].Rows[0]["RessBP"].ToString() );
				ImageFutureSPI[curseur+4] = byte.Parse( dsLecteur.Tables[0].Rows[0]["RessCP"].ToString() );
				ImageFutureSPI[curseur+5] = byte.Parse( dsLecteur.Tables[0].Rows[0]["TempoCP"].ToString() );
				ImageFutureSPI[curseur+6] = byte.Parse( dsLecteur.Tables[0].Rows[0]["RessDV"].ToString() );
				ImageFutureSPI[curseur+7] = byte.Parse( dsLecteur.Tables[0].Rows[0]["RessAA"].ToString() );
				ImageFutureSPI[curseur+8] = byte.Parse( dsLecteur.Tables[0].Rows[0]["TempoAA"].ToString() );
				//-----------------		Spécial témoin de vie		--------------------------------
				ImageFutureSPI[curseur+9] = byte.Parse( dsLecteur.Tables[0].Rows[0]["PlageAccompagnateur"].ToString() );
				ImageFutureSPI[(curseur+10)] = byte.Parse( dsLecteur.Tables[0].Rows[0]["TempoAccompagnateur"].ToString() );
				// The profile loader receives 20 as its offset argument, not the 32 of the reader
				// block.
				curseur = 20;

				ChargementProfilsLecteur( int.Parse( dsLecteur.Tables[0].Rows[0]["Lecteur"].ToString()), curseur, Version, false ) ;

				// Prise en compte de la télécommande
				if( int.Parse( dsLecteur.Tables[0].Rows[0]["Télécommande"].ToString() ) >= 4 )
				{
					// A value of 4 or more triggers an opening and is then lowered by 4 in the
					// database. Télécommande 6 becomes 2, so the next build does not open the
					// reader again.
					OuvertureLecteur( _centrale, int.Parse( dsLecteur.Tables[0].Rows[0]["Position"].ToString() ) );
					int	opentel = int.Parse( dsLecteur.Tables[0].Rows[0]["Télécommande"].ToString() ) - 4;
					string query = 	"UPDATE lecteur SET Télécommande=" + opentel.ToString() + 
						" WHERE lecteur=" + (int)dsLecteur.Tables[0].Rows[0]["Lecteur"];
					db.ExecuteNonQuery( query );
				}
				ChargementTypeLecteur( _centrale, int.Parse( dsLecteur.Tables[0].Rows[0]["Lecteur"].ToString() ), 0xFE30 ) ;
			} 
			catch (Exception ex) { TracageErreurs.TraceErreur.TracerErreur(ex);}

		}
		/// <summary>
		/// Returns the controller's site code, or 0 when there is no row or the value cannot be
		/// parsed.
		/// </summary>
		private int GetCodeSite()
		{
			int codesite = 0;
			DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			DataSet dsCodeSite = db.GetDataSet("SELECT CodeSite From CentraleCodeSite Where Centrale = " + _centrale );
			try 
			{
				if ( dsCodeSite.Tables[0].Rows.Count > 0 ) 
				{
					codesite = int.Parse( dsCodeSite.Tables[0].Rows[0]["CodeSite"].ToString() );
				} 	
			}			
			catch ( Exception ex ) { TracageErreurs.TraceErreur.TracerErreur(ex);}
			return codesite;
		}

		/// <summary>
		/// Writes one 64-byte slot per Automatisme row, starting at offset 64. Each slot is zeroed,
		/// then gets a 1-based slot number, plus 128 when DésactiveAuto is 1, followed by the chain
		/// text. The slot number is written back to IndexCentrale. Everything runs in one try, so a
		/// failing row stops the remaining ones.
		/// </summary>
		public void ThreadAutomatismeBioVein()
		{
			int nbGroupeSD = 1; //reinit index centrale à 1
			string chaineAuto;
			int indexmemoirefinal = 64;//pour index au départ à lecture du première #
			// Chargement de la table Automatisme

			//init image a 0xFF, up to the time slots at 4144
			InitImage( ref ImageFutureSPI, 0xFF, 4080, 64 );
			DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			DataSet  dsAutomatisme = db.GetDataSet("SELECT * FROM Automatisme where Centrale = " + _centrale) ;
			try 
			{	//premier index == 64 pour lister les Auto d'une centrale !!!
				for( int i=0; i< dsAutomatisme.Tables[0].Rows.Count ; i++ )
				{
					InitImage( ref ImageFutureSPI, 0, 64, indexmemoirefinal) ; // on init à zero 
					// The second row, if disabled, writes 2 + 128 = 130 at offset 128.
					ImageFutureSPI[indexmemoirefinal] = (byte)( nbGroupeSD + (int.Parse( dsAutomatisme.Tables[0].Rows[i]["DésactiveAuto"].ToString() )==1 ? 128 : 0 )) ;
					chaineAuto = dsAutomatisme.Tables[0].Rows[i]["Chaine"].ToString(); ;
					for ( int compteur = 0; compteur < System.Text.Encoding.Default.GetBytes(chaineAuto).Length ; compteur++ )
						ImageFutureSPI[indexmemoirefinal + compteur + 1 ] = System.Text.Encoding.Default.GetBytes(chaineAuto)[compteur];

					// Storing the slot number keeps each database row matched to the slot it
					// occupies in the image.
					string query = "Update Automatisme set IndexCentrale = " + nbGroupeSD + " where centrale = " + _centrale
                        + " AND Automatisme=" + int.Parse(dsAutomatisme.Tables[0].Rows[i]["Automatisme"].ToString());

					db.ExecuteNonQuery( query );
					nbGroupeSD = nbGroupeSD + 1;
					indexmemoirefinal += 64; // ajout des 64 octets !!!!
				}
			}
			catch (Exception ex) { TracageErreurs.TraceErreur.TracerErreur(ex);}
		}

		/// <summary>
		/// Prefills the group area at 0xB230 and the label area at 0xBE30 with 0xFF, then writes
		/// every Groupe row, not only this controller's. Each group gets a 3-byte entry at 45616 +
		/// (group - 1) * 3 and a label slot at 48688 + (group - 1) * 16, which are 0xB230 and
		/// 0xBE30 in decimal. Two flags per group go into ImageFuture. A failing row ends the loop
		/// for all later groups.
		/// </summary>
		public void ThreadGroupeBioVein()
		{
			int pointeuraimage = 0xB230 ;
			//init image a 0xFF
			InitImage( ref ImageFutureSPI, 0xFF, 3072, pointeuraimage ) ; 
			//libellé
			InitImage( ref ImageFutureSPI, 0xFF, 0x4000, 0xBE30 ) ;

			DataAccess.DataAccess db = DataAccess.DataProvider.GetDataAccess(connectionString, providerName);
			DataSet dsGroupe = db.GetDataSet("SELECT * FROM Groupe ORDER BY Groupe") ;
			int maxCompteur = 0;
			int indexdebut = 0;
			try 
			{	

				for( int i=0; i<dsGroupe.Tables[0].Rows.Count; i++ )
				{
					int groupe = int.Parse( dsGroupe.Tables[0].Rows[i]["Groupe"].ToString() );

					// Group 2, for instance, starts at 45619.
					pointeuraimage = 45616 + (groupe - 1)*3;
		
					//reassocation des plages liées au groupe!!!!
					CalculPlageGroupe(pointeuraimage,_centrale,groupe) ;

					//mise en place du compteur associé au groupe
					maxCompteur = int.Parse (dsGroupe.Tables[0].Rows[i]["MaxCompteur"].ToString());
					// The assignment inside the index moves pointeuraimage forward first, so the
					// counter lands high byte first just after the entry start, at 45620 and 45621
					// for group 2. MaxCompteur 513 gives 2 and 1.
					ImageFutureSPI[pointeuraimage = pointeuraimage+1] = (byte)((maxCompteur / 0x100) & 0xFF);
					ImageFutureSPI[pointeuraimage = pointeuraimage+1] = (byte)(maxCompteur & 0xFF);
					
					//mise en place de l'auto groupe en postion deja a 0
					indexdebut = (groupe - 1)*4;
					// ImageFuture holds four bytes per group from offset 176; only the first and
					// fourth are set here, to 1 or 0.
					ImageFuture[176+indexdebut]		= (byte)( bool.Parse(dsGroupe.Tables[0].Rows[i]["Interdit"].ToString()) == true ? 1 : 0 ); //Bio4 -> Auto
					ImageFuture[176+indexdebut+3]	= (byte)( bool.Parse(dsGroupe.Tables[0].Rows[i]["Interdittrasite"].ToString()) == true ? 1 : 0 ); //Biois pour BioPass

					//mise en place du libellé
					pointeuraimage = 48688 + (groupe - 1)*16;
					string libelle;
					libelle = dsGroupe.Tables[0].Rows[i]["Libellé"].ToString();
					int tailleLibelle;
					tailleLibelle = System.Text.Encoding.Default.GetBytes(libelle).Length;
					// Labels longer than 16 encoded bytes are cut to 16, copied from one byte past
					// the slot start.
					if( tailleLibelle > 16 )
						System.Array.Copy( System.Text.Encoding.Default.GetBytes(libelle), 0, ImageFutureSPI, pointeuraimage+1, 16 );
					else
						System.Array.Copy( System.Text.Encoding.Default.GetBytes(libelle), 0, ImageFutureSPI, pointeuraimage+1, tailleLibelle);
				}
			}
				//traitemt sur la table Groupe
			catch (Exception ex) { TracageErreurs.TraceErreur.TracerErreur(ex);}
		}
    }

}
