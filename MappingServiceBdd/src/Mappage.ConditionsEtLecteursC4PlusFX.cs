/*
 * Evaluates automation conditions against the database and the current clock, and builds the byte
 * image of a controller's reader configuration. The private condition checks each answer one test
 * (date, time, event, badge, group, reader, counter, zone occupancy or presence, schedule,
 * automation state), and CalculOpération joins two such results. Most checks open a data access
 * from the shared connectionString and providerName, run one query and return false when no row
 * matches. ThreadCentraleLecteur fills the shared ImageFuture buffer in three guarded stages for
 * the controller in _centrale: header codes, controller parameters, then one block per reader. It
 * ends by handing the buffer to InitImage and CalculPlageC4PlusNouvelleEX.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using DataAccess;
using TracageErreurs;



namespace MappingServiceBdd
{
    #region Mappage
    
    public partial class Mappage
    {
        #region Conditionel
        /// <summary>
        /// Compares today, taken at midnight, with DateToCheck: state 2 means the same day, 0 means
        /// the date is still ahead, and 1 means it has passed. DateTime.Compare uses the full time
        /// of day, so state 2 only matches a DateToCheck whose time part is midnight. Any other
        /// state returns false.
        /// </summary>
        private bool EtatDateCorrespondant(DateTime DateToCheck, long EtatToCheck)
        {
            switch (EtatToCheck)
            {
                case 2:
                    return (DateTime.Compare(DateTime.Today, DateToCheck) == 0);
                case 0:
                    return (DateTime.Compare(DateTime.Today, DateToCheck) < 0);
                case 1:
                    return (DateTime.Compare(DateTime.Today, DateToCheck) > 0);
            }
            return false;
        }

        /// <summary>
        /// Matches an event against one condition. The event type must equal Ressource, and
        /// SousRessource must name the event's reader or be 0, which accepts any reader. Type 1
        /// needs nothing more, 129 also compares the badge itself and 193 compares the badge's
        /// group, both through BadgeExistant. For example, type 193 with SousRessource 0 passes for
        /// any reader when the badge's Groupe equals Etat. Other condition types give false.
        /// </summary>
        private bool EtatEvtCorrespondant(int TypeEvt, int LecteurEvt, long BadgeEvt, int TypeCondition, int SousRessource, long Ressource, long Etat)
        {
            bool Result = false;
            if (TypeCondition == 1)
            {
                if (TypeEvt == Ressource)
                {
                    if ((SousRessource == LecteurEvt) || (SousRessource == 0))
                        Result = true;
                    else
                        Result = false;
                }
                else
                    Result = false;
            }

            if (TypeCondition == 129)
            {
                if (TypeEvt == Ressource)
                {
                    if ((SousRessource == LecteurEvt) || (SousRessource == 0))
                        Result = BadgeExistant(BadgeEvt, Etat, false);
                    else
                        Result = false;
                }
                else
                    Result = false;
            }

            if (TypeCondition == 193)
            {
                if (TypeEvt == Ressource)
                {
                    if ((SousRessource == LecteurEvt) || (SousRessource == 0))
                        Result = BadgeExistant(BadgeEvt, Etat, true);
                    else
                        Result = false;
                }
                else
                    Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Combines two condition results by operator code: 61 is OR, 62 is AND and 63 is exclusive
        /// OR. Any other code gives false, whatever the members are.
        /// </summary>
        private bool CalculOpération(int OperateurToValid, bool Membre1, bool Membre2)
        {
            bool Result = false;
            switch (OperateurToValid)
            {
                case 61: // =ou
                    Result = Membre1 || Membre2;
                    break;
                case 62: //=et
                    Result = Membre1 && Membre2;
                    break;
                case 63: //=ou-Ex
                    Result = Membre1 ^ Membre2;
                    break;
            }
            return Result;
        }

        /// <summary>
        /// Reads the schedule row PlageToCheck for today and tests the digit of the current
        /// five-minute slot against EtatToChack. It returns false when the row is missing or
        /// today's column is empty.
        /// </summary>
        private bool TestPlageActivite(long PlageToCheck, long EtatToChack)
        {
            int day;
            string Plage = "";
            // The DayOfWeek hash is its enum value, so Sunday is 0 through Saturday 6, which
            // matches the column switch below.
            day = (DateTime.Now.DayOfWeek).GetHashCode();

            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);

            DataSet dsFerie;

            // A holiday row whose span from Date to Au covers today replaces the weekday with 8,
            // so the "Feriés" column is read instead of the weekday column.
            dsFerie = dataAccess.GetDataSet("Select * From Férié Where Date <= #" + DateTime.Now.ToString("yyyy/MM/dd") + "# And " +
                                "Au >= #" + DateTime.Now.ToString("yyyy/MM/dd") + "#");
            if(dsFerie.Tables[0].Rows.Count>0)
            {
                day=8;
            }

            DataSet ds=dataAccess.GetDataSet("Select * From PlageAutom Where PlageAutom="+PlageToCheck);
            if (ds.Tables[0].Rows.Count > 0)
            {
                switch (day)
                {
                    case 0:
                        Plage = ds.Tables[0].Rows[0]["Dimanche"].ToString();
                        break;
                    case 1:
                        Plage = ds.Tables[0].Rows[0]["Lundi"].ToString();
                        break;
                    case 2:
                        Plage = ds.Tables[0].Rows[0]["Mardi"].ToString();
                        break;
                    case 3:
                        Plage = ds.Tables[0].Rows[0]["Mercredi"].ToString();
                        break;
                    case 4:
                        Plage = ds.Tables[0].Rows[0]["Jeudi"].ToString();
                        break;
                    case 5:
                        Plage = ds.Tables[0].Rows[0]["Vendredi"].ToString();
                        break;
                    case 6:
                        Plage = ds.Tables[0].Rows[0]["Samedi"].ToString();
                        break;
                    case 8:
                        Plage = ds.Tables[0].Rows[0]["Feriés"].ToString();
                        break;
                }
            }

            // An empty string here covers both a missing schedule row and an empty column for the
            // day.
            if (Plage == "") { return false;};

            // Slots run from 0 at 00:00 to 287 at 23:55, one character each in the 288 of the
            // schedule text, as the images read it.
            int Minute = (DateTime.Now.Hour * 12) + (DateTime.Now.Minute / 5);

            // 14:37 gives slot 14*12 + 37/5 = 175, so character 175 is read and compared as a
            // digit against the wanted state.
            return int.Parse(Plage.Substring(Minute, 1)) == EtatToChack;

        }

        /// <summary>
        /// True when the badge exists with exactly the given Statut.
        /// </summary>
        private bool EtatBadgeCorrespondant(long BadgeToCheck, long StatutBadge)
        {
            bool Result = false;
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet data = dataAccess.GetDataSet("Select Statut From Badge Where Badge = " + BadgeToCheck + " And Statut = " + StatutBadge);
            if (data.Tables[0].Rows.Count > 0)
            {
                Result = true;
            }
            return Result;
        }

        /// <summary>
        /// The query uses &lt;&gt;, so this is true when the group exists and its Interdit value
        /// differs from EtatGroupe.
        /// </summary>
        private bool EtatGroupeCorrespondant(long GroupeToCheck, long EtatGroupe)
        {
            bool Result = false;
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet data = dataAccess.GetDataSet("Select Interdit From Groupe Where Groupe = " + GroupeToCheck + " And Interdit <> " + EtatGroupe);
            if (data.Tables[0].Rows.Count > 0)
            {
                Result = true;
            }
            return Result;
        }

        /// <summary>
        /// True when the reader exists and its Télécommande value equals EtatLecteur.
        /// </summary>
        private bool EtatLecteurCorrespondant(long LecteurToCheck, long EtatLecteur)
        {
            bool Result = false;
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet data = dataAccess.GetDataSet("Select Télécommande From Lecteur Where Lecteur = " + LecteurToCheck + " And Télécommande = " + EtatLecteur);
            if (data.Tables[0].Rows.Count > 0)
            {
                Result = true;
            }
            return Result;
        }

        /// <summary>
        /// State 0 tests that the counter is below ValeurToChack, and any other state tests that it
        /// is at or above it. With a stored value of 7 and a threshold of 10, state 0 gives true
        /// and state 1 gives false. A missing counter gives false.
        /// </summary>
        private bool EtatCompteurCorrespondant(int CompteurToChack, long ValeurToChack, long EtatToChack)
        {
            bool Result = false;
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet data = dataAccess.GetDataSet("Select Valeurs From Compteur Where Compteur = "
                + CompteurToChack);

            if (data.Tables[0].Rows.Count > 0)
            {
                if(EtatToChack==0)
                    Result = int.Parse(data.Tables[0].Rows[0]["Valeurs"].ToString()) < ValeurToChack;
                else
                    Result = int.Parse(data.Tables[0].Rows[0]["Valeurs"].ToString()) >= ValeurToChack;
            }
            return Result;
        }

        /// <summary>
        /// Same rule as EtatCompteurCorrespondant, applied to the Valeur column of a global
        /// counter.
        /// </summary>
        private bool EtatCompteurGlobalCorrespondant(int CompteurToCheck, long valeurToCheck, long EtatToCheck)
        {
            bool Result = false;
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet data = dataAccess.GetDataSet("SELECT Valeur From CompteurGlobal Where CompteurGlobal = " + CompteurToCheck);
            if (data.Tables[0].Rows.Count > 0)
            {
                if (EtatToCheck == 0)
                    Result = int.Parse(data.Tables[0].Rows[0]["Valeur"].ToString()) < valeurToCheck;
                else
                    Result = int.Parse(data.Tables[0].Rows[0]["Valeur"].ToString()) >= valeurToCheck;
            }
            return Result;
        }

        /// <summary>
        /// Counts badges whose last reader belongs to the zone and is in mode 1, with StatutAPB 1.
        /// A nonzero group also restricts the count to that group.
        /// </summary>
        private bool EtatZoneCorrespondant(int ZoneToCheck, long GroupeToCheck, long OccupationToCheck)
        {
            bool Result = false;
            string SQL="Select Count(Badge) As Nb From Badge Where DernierLecteur In(Select Lecteur From ZoneLecteur Where [Zone] = " +
                ZoneToCheck + " And Lecteur In(Select Lecteur From Lecteur Where ModeAPB = 1)) And StatutAPB = 1";

            if (GroupeToCheck != 0)
                SQL = SQL + " And Groupe = " + GroupeToCheck;

            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet data = dataAccess.GetDataSet(SQL);
            
            // A COUNT query returns one row even when no badge matches, so this branch runs with
            // nb equal to 0. The lookup of "nb" finds the "Nb" alias because DataRow column names
            // are matched without regard to case.
            if (data.Tables[0].Rows.Count > 0)
            {
                // Values up to 65535 mean "fewer than"; a value above that carries 65536 plus a
                // threshold. For example, 65546 is true once the count reaches 10, and 5 is true
                // while the count is below 5.
                if (OccupationToCheck <= 65535)
                    Result = int.Parse(data.Tables[0].Rows[0]["nb"].ToString()) < OccupationToCheck;
                else
                    Result = (65536 + int.Parse(data.Tables[0].Rows[0]["nb"].ToString())) >= OccupationToCheck;
            }

            return Result;
        }

        /// <summary>
        /// State 0 is strictly before HeureToCheck:MinuteToCheck, state 1 is at or after it, and
        /// state 2 is that exact minute. With 14:30, the time 14:29 passes state 0 and 14:30 passes
        /// states 1 and 2. Other states give false.
        /// </summary>
        private bool EtatHeureCorrespondant(int HeureToCheck, int MinuteToCheck, long EtatToCheck)
        {
            bool Result = false;
            switch (EtatToCheck)
            {
                    
                case 0:
                    if (DateTime.Now.Hour < HeureToCheck)
                    {
                        Result = true;
                    }
                    else if (DateTime.Now.Hour == HeureToCheck)
                    {
                        if (DateTime.Now.Minute < MinuteToCheck)
                        {
                            Result = true;
                        }
                        else
                            Result = false;
                    }
                    else
                        Result = false;
                break;

                case 1:
                    if (DateTime.Now.Hour > HeureToCheck)
                    {
                        Result = true;
                    }
                    else if (DateTime.Now.Hour == HeureToCheck)
                    {
                        if (DateTime.Now.Minute >= MinuteToCheck )
                        {
                            Result = true;
                        }
                        else
                        {
                            Result = false;
                        }
                    }
                    else
                        Result = false;                    
                    break;
                case 2:
                    Result = ((DateTime.Now.Minute == MinuteToCheck) && (DateTime.Now.Hour == HeureToCheck));
                    break;
                
            }
            return Result;
        }

        /// <summary>
        /// Returns false when the badge is not in the Badge table. If the badge exists and typeBG
        /// is false, the result compares the two parameters Badge and EtatBadge. If typeBG is true,
        /// the result compares the row's Groupe with EtatBadge.
        /// </summary>
        private bool BadgeExistant(long Badge, long EtatBadge, bool typeBG)
        {
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet data = dataAccess.GetDataSet("SELECT Badge, Groupe From Badge Where Badge = " 
                + Badge);

            if (data.Tables[0].Rows.Count > 0)
            {
                if (typeBG == false)
                    return Badge == EtatBadge;
                else
                    return ((int.Parse(data.Tables[0].Rows[0]["Groupe"].ToString())) == EtatBadge);
            }


            return false;
        }

        /// <summary>
        /// A database null turns into an empty string through ToString, so the empty-string test
        /// keeps int.Parse away from a null automation state.
        /// </summary>
        private bool EtatAutoCorrespondant(long AutomatismeToCheck, long EtatAutomatisme)
        {
            bool Result = false;
            string SQL = "Select EtatAuto From Automatisme Where Automatisme="+AutomatismeToCheck;
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet data = dataAccess.GetDataSet(SQL);
            if (data.Tables[0].Rows.Count > 0
                && data.Tables[0].Rows[0]["EtatAuto"] != null 
                && data.Tables[0].Rows[0]["EtatAuto"].ToString() != "")
            {
                Result = int.Parse(data.Tables[0].Rows[0]["EtatAuto"].ToString()) == EtatAutomatisme;
            }
            return Result;
        }

        /// <summary>
        /// GroupeToCheck picks whether valeurToCheck is a group or a single badge. In both cases
        /// only badges in APB status 1, with a last passage recorded at a zone reader in mode 1,
        /// are considered.
        /// </summary>
        private bool EtatPresenceZoneCorrespondant(int ZoneToCheck, bool GroupeToCheck, long valeurToCheck, long duree)
        {
            bool Result = false;
            string SQLAll;
            if (GroupeToCheck == true)
            {
                SQLAll = "Select DateDernierPassage From Badge Where Groupe = " + valeurToCheck +
                    " And StatutAPB = 1 And DateDernierPassage IS NOT NULL" +
                    " And DernierLecteur In (Select Lecteur.Lecteur From Lecteur Inner Join ZoneLecteur on(Lecteur.Lecteur=ZoneLecteur.Lecteur)" +
                        " Where  Lecteur.ModeAPB = 1 And ZoneLecteur.[Zone] = " + ZoneToCheck + ") ";
            }
            else
            {
                SQLAll = "Select DateDernierPassage From Badge Where Badge=" + valeurToCheck +
                " And StatutAPB= 1 And DateDernierPassage IS NOT NULL And DernierLecteur In " +
                "(Select Lecteur.Lecteur From Lecteur" +
                " Inner Join ZoneLecteur on(Lecteur.Lecteur=ZoneLecteur.Lecteur) Where  Lecteur.ModeAPB = 1 And ZoneLecteur.[Zone] = " + ZoneToCheck + ") ";
            }
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet dataAll = dataAccess.GetDataSet(SQLAll);
            // The first qualifying row ends the scan. With no rows, the result stays false.
            for (int i = 0; i < dataAll.Tables[0].Rows.Count; i++)
            {
                // True when the last passage is more than duree minutes in the past.
                if (DateTime.Now.Subtract((DateTime)dataAll.Tables[0].Rows[i]["DateDernierPassage"]).TotalMinutes > duree)
                {
                    Result = true;
                    break;
                }
            }
            return Result;
        }

        #endregion // Conditionel

        #region Public
        /// <summary>
        /// Builds ImageFuture from scratch for _centrale. Each of the three try blocks traces its
        /// error and lets the next stage run. An exception inside the reader loop drops the
        /// remaining readers and skips the final InitImage and CalculPlageC4PlusNouvelleEX calls.
        /// </summary>
        public void ThreadCentraleLecteur()
        {
            // A fresh buffer means every byte not written below starts at zero.
            ImageFuture = new byte[TAILLE_IMAGE];

            int linecarteIO = 36;
            int Version = 0;
            bool lecteur;
            int PositionLecteur;
            int PositionRessCG;
            // At most 16 site codes are kept; only the first one is written to the image.
            int[] TabCodeSite = new int[16];
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);

            int ligneParam = 32;
            DataSet dsCodeSite = dataAccess.GetDataSet("SELECT CodeSite From CentraleCodeSite Where Centrale = " + _centrale);
            try
            {
                for (int i = 0; i < dsCodeSite.Tables[0].Rows.Count; i++)
                {
                    if (i == 16)
                        break;
                    TabCodeSite[i] = int.Parse(dsCodeSite.Tables[0].Rows[i]["CodeSite"].ToString());
                }
                int CodeDistributeur = ParamInstall("CodeDistributeur", 0);
                
                // Two-byte values go high byte first. For example, a distributor code of 300
                // becomes 1 then 44.
                ImageFuture[ligneParam] = (byte)(CodeDistributeur / 256 & 255);
                ImageFuture[ligneParam + 1] = (byte)(CodeDistributeur & 255);
                // A first site code of 0, or no site code rows at all, leaves bytes 34 and 35 at
                // zero.
                if (TabCodeSite[0] != 0)
                {
                     ImageFuture[ligneParam + 2] = (byte)(TabCodeSite[0] / 256 & 255);
                     ImageFuture[ligneParam + 3] = (byte)(TabCodeSite[0] & 255);
                }
                
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }

            DataSet ds = dataAccess.GetDataSet("SELECT * FROM Centrale WHERE Centrale = " + _centrale);

            try
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    int mot = 0;
                    string motPasse = ds.Tables[0].Rows[0]["motpasse"].ToString();
                    // Bytes 12 to 15 take the first four bytes of the password in the system
                    // default encoding. A password shorter than four bytes gives four zero bytes
                    // instead.
                    if (Encoding.Default.GetBytes(motPasse).Length >= 4)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            ImageFuture[12 + i] = (Encoding.Default.GetBytes(motPasse))[i];
                        }
                    }
                    else
                    {
                        ImageFuture[12] = 0x00;
                        ImageFuture[13] = 0x00;
                        ImageFuture[14] = 0x00;
                        ImageFuture[15] = 0x00;
                    }

                    // Version is kept for the reader loop, where 33 and above selects the combined
                    // info byte.
                    Version = int.Parse(ds.Tables[0].Rows[0]["version"].ToString());
                    linecarteIO = 36;

                    ImageFuture[linecarteIO] = byte.Parse(ds.Tables[0].Rows[0]["EffractionBoitier"].ToString());
                    ImageFuture[linecarteIO + 1] = byte.Parse(ds.Tables[0].Rows[0]["TestAlimentation"].ToString());
                    mot = int.Parse(ds.Tables[0].Rows[0]["APB"].ToString());
                    ImageFuture[linecarteIO + 2] = (byte)mot;
                    // ATB is multiplied by 60 before splitting, so an ATB of 5 gives 300, which is
                    // written as 1 then 44 in bytes 39 and 40.
                    int ATB = ((int)(ds.Tables[0].Rows[0]["ATB"]))*60;
                    ImageFuture[linecarteIO + 3] = (byte)(ATB / 256);
                    ImageFuture[linecarteIO + 4] = (byte)(ATB & 255);
                    // Bytes 42 and 43 are filled later from AdresseCartesEntrees, so only 41 and
                    // 44 follow in this block.
                    int CarteIO = NombredesCartesIO();
                    ImageFuture[linecarteIO + 5] = (byte)(CarteIO);

                    //Type Lecteur
                    int temp = int.Parse(ds.Tables[0].Rows[0]["TypeLecteur"].ToString());
                    int codeFor = int.Parse(ds.Tables[0].Rows[0]["TypeLecteur"].ToString());
                    
                    // Only the low seven bits choose the range. For 4 to 7, the byte becomes 4,
                    // plus 128 when the raw value is above 128; for 8 to 15 it becomes 136; for 20
                    // and up it becomes 20. Other values pass through unchanged. For example, 133
                    // has low bits 5 and becomes 132.
                    if (((temp & 0x7F) >= 4) && ((temp & 0x7F) < 8))//memory+C4
                        temp = 4 + ((codeFor > 128) ? 128 : 0);
                    else if (((temp & 0x7F) >= 8) && ((temp & 0x7F) < 16))//memory+C4+Mifare
                        temp = 8 + 128;
                    else if ((temp & 0x7F) >= 20)//two state
                        temp = 20;
                    ImageFuture[linecarteIO + 8] = (byte)(temp);


                    //C4

                    linecarteIO = 45;

                    // Bytes 45 to 58 copy the C4 bit-layout columns in order. byte.Parse throws
                    // for values outside 0 to 255, which ends this whole stage.
                    ImageFuture[linecarteIO] = byte.Parse(ds.Tables[0].Rows[0]["NombreBit"].ToString());
                    ImageFuture[linecarteIO + 1] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitDebutCodeSite"].ToString());
                    ImageFuture[linecarteIO + 2] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitFinCodeSite"].ToString());
                    ImageFuture[linecarteIO + 3] = byte.Parse(ds.Tables[0].Rows[0]["IndexDebutCodeDistributeur"].ToString());
                    ImageFuture[linecarteIO + 4] = byte.Parse(ds.Tables[0].Rows[0]["IndexFinCodeDistributeur"].ToString());
                    ImageFuture[linecarteIO + 5] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitDebutNumeroBadge"].ToString());
                    ImageFuture[linecarteIO + 6] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitFinNumeroBadge"].ToString());
                    ImageFuture[linecarteIO + 7] = byte.Parse(ds.Tables[0].Rows[0]["Parite"].ToString());
                    ImageFuture[linecarteIO + 8] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitDébutParité1"].ToString());
                    ImageFuture[linecarteIO + 9] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitFinParité1"].ToString());
                    ImageFuture[linecarteIO + 10] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitDébutParité2"].ToString());
                    ImageFuture[linecarteIO + 11] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitFinParité2"].ToString());
                    ImageFuture[linecarteIO + 12] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitParite1"].ToString());
                    ImageFuture[linecarteIO + 13] = byte.Parse(ds.Tables[0].Rows[0]["IndexBitParite2"].ToString());

                }

                int AdresseCartesEntrees = this.AdresseCartesEntrees(_centrale);
                ImageFuture[42] = (byte)(AdresseCartesEntrees / 256);
                ImageFuture[43] = (byte)(AdresseCartesEntrees & 0xFF);

                // Byte 59 is the last header byte written before the 64-byte header is handed to
                // InitImage.
                ImageFuture[59] = (FXPresente == true) ? (byte)1 : (byte)0;
                this.InitImage(ref ImageFuture, 0, 64, 64);

            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }


            int LigneLecteur = 64;
            int OriPlage = 0;
            int positionCG = 0;
            DataSet data = dataAccess.GetDataSet("SELECT * FROM Lecteur WHERE Centrale = "
                + _centrale);
            try
            {
                // Each row writes a 16-byte block at 64 + 16 × (Position − 1), so position 1
                // starts at byte 64 and position 3 starts at byte 96.
                for (int k = 0; k < data.Tables[0].Rows.Count; k++)
                {
                    if (!bool.Parse(data.Tables[0].Rows[k]["EstUnClavier"].ToString()))
                    {
                        lecteur = bool.Parse(data.Tables[0].Rows[k]["EntryProx"].ToString());
                        PositionLecteur = int.Parse(data.Tables[0].Rows[k]["Position"].ToString()) - 1;
                        LigneLecteur = 64 + (16 * PositionLecteur);
                        positionCG = int.Parse(data.Tables[0].Rows[k]["RessCG"].ToString());

                        // Finds the readers of this controller that share this reader's RessCG and
                        // takes the lowest Position among them, along with its free-access range.
                        // With no match, both values fall back to 0.
                        DataSet dsCG = dataAccess.GetDataSet("SELECT [Position] As RessourceCommandeGache, " +
                            "PlageAccèsLibre as PlageOri FROM Lecteur WHERE Centrale = " +
                            _centrale +
                            " And RessCG = " + positionCG +
                            " Order By [Position]");
                        if (dsCG.Tables[0].Rows.Count > 0)
                        {
                            PositionRessCG = int.Parse(dsCG.Tables[0].Rows[0]["RessourceCommandeGache"].ToString());
                            OriPlage = int.Parse(dsCG.Tables[0].Rows[0]["PlageOri"].ToString());
                        }
                        else
                        {
                            PositionRessCG = 0;
                            OriPlage = 0;
                        }
                        // From version 33, byte 0 adds 16 for testgroupe and 32 for TestPlage to
                        // ModeAPB. For example, ModeAPB 1 with both flags set gives 49.
                        if (Version >= 33)
                        {
                            int Info = int.Parse(data.Tables[0].Rows[k]["ModeAPB"].ToString());
                            Info += (!bool.Parse(data.Tables[0].Rows[k]["testgroupe"].ToString())) ? 0 : 16;
                            Info += (!bool.Parse(data.Tables[0].Rows[k]["TestPlage"].ToString())) ? 0 : 32;
                            ImageFuture[LigneLecteur] = (byte)Info;
                        }
                        else
                            ImageFuture[LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["ModeAPB"].ToString());
                        // Byte 1 holds the free-access range (or OriPlage); the cursor moves to it
                        // and the following ++ writes continue from there.
                        if (OriPlage < 0)
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["PlageAccèsLibre"].ToString());
                        else
                            ImageFuture[++LigneLecteur] = (byte)OriPlage;

                        // Byte 2 depends on the reader kind. A fingerprint reader stores its
                        // fingerprint range, a plain reader stores its code range (0 when 255 or
                        // more), and an integrated keypad stores its keypad range.
                        bool exigeEmpreinte = bool.Parse(data.Tables[0].Rows[k]["ExigeEmpreinte"].ToString());

                        if (!lecteur) //si ce n'est pas un clavier intégré
                        {
                            if (exigeEmpreinte)
                                ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["PlageEmpreinte"].ToString());
                            else
                                if (int.Parse(data.Tables[0].Rows[k]["PlageCode"].ToString()) >= 255)
                                    ImageFuture[++LigneLecteur] = 0;
                                else
                                    ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["PlageCode"].ToString());
                        }
                        else
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["PlageClavierIntegrer"].ToString());

                        // Byte 3 is RessCG with bit 7 set when ControleCG is true.
                        ImageFuture[++LigneLecteur] = (byte)(int.Parse(data.Tables[0].Rows[k]["RessCG"].ToString())
                            + (bool.Parse(data.Tables[0].Rows[k]["ControleCG"].ToString()) ? 128 : 0));
                        ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["TempoCG"].ToString());
                        ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["RessBP"].ToString());
                        ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["RessCP"].ToString());
                        // TempoCP is scaled by 15 before the byte cast, which keeps only the low
                        // eight bits. For example, 4 gives 60.
                        ImageFuture[++LigneLecteur] = (byte)((int.Parse(data.Tables[0].Rows[k]["TempoCP"].ToString())) * 15);
                        ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["RessDV"].ToString());

                        // Bytes 9 to 12 hold the button and auxiliary resources for a plain
                        // reader. For an integrated keypad they hold entry delay, attempt count
                        // and lock delay, followed by a zero byte.
                        if (!lecteur)
                        {
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["RessPB"].ToString());
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["TempoPB"].ToString());
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["RessAA"].ToString());
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["TempoAA"].ToString());
                        }
                        else
                        {
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["DélaiSaisie"].ToString());
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["NombreEssais"].ToString());
                            ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["DélaiBlocage"].ToString());
                            ImageFuture[++LigneLecteur] = 0;
                        }

                        ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["TempoCarteIO"].ToString());

                        // A database null reaches here as DBNull and gives no keypad.
                        if (data.Tables[0].Rows[k]["RessourceDigicode"] is DBNull)
                        {
                            ImageFuture[++LigneLecteur] = 0;
                        }
                        else if (int.Parse(data.Tables[0].Rows[k]["RessourceDigicode"].ToString()) > 0)
                        {
                            // Byte 14 is the first term plus 16 times the second, which places the
                            // second term in the high four bits while both stay below 16. Here the
                            // first term comes from the keypad resource and the second from
                            // PositionRessCG.
                            ImageFuture[++LigneLecteur] = (byte)((exp(2, (int.Parse(data.Tables[0].Rows[k]["RessourceDigicode"].ToString()) - 1))) + (16 * (exp(2, (PositionRessCG - 1)))));// positionCG de la ressource pilotée par le clavier.
                        }else if (lecteur)
                        {
                            // An integrated keypad with no keypad resource uses its own position
                            // for both halves of byte 14.
                            ImageFuture[++LigneLecteur] = (byte)(exp(2, PositionLecteur) + (16 * exp(2, PositionLecteur)));
                        }
                        else if (PositionRessCG != 0)
                        {
                            ImageFuture[++LigneLecteur] = (byte)(16 * (exp(2, (PositionRessCG - 1))));// positionCG de la ressource pilotée par le clavier.
                        }
                        else
                            ImageFuture[++LigneLecteur] = 0;


                        // A Télécommande of 4 or more triggers OuvertureLecteur for the reader's
                        // 1-based position, then stores the value minus 4. The mode byte below
                        // still reads the value loaded before this update.
                        if (int.Parse(data.Tables[0].Rows[k]["Télécommande"].ToString()) >= 4)
                        {
                            OuvertureLecteur(_centrale, PositionLecteur + 1);
                            int mode = int.Parse(data.Tables[0].Rows[k]["Télécommande"].ToString()) - 4;
                            this.ExecuteAction("UPDATE Lecteur Set Télécommande = " + mode +
                              " Where Lecteur = " + int.Parse(data.Tables[0].Rows[k]["Lecteur"].ToString()));
                        }
                        // Byte 15 is the reader mode. Télécommande is ORed with 128, 16 for
                        // badge-without-code (or without-fingerprint), 8 for ReagitPassage, and 4
                        // for counting when ExistePlusdeUneCentraleAvecLecteurPassage returns
                        // false.
                        int Mode = 0;
                        if (!exigeEmpreinte)//sans empreite
                        {
                            if (lecteur)// si c un clavier integrer
                            {
                                // An integrated keypad always adds 32. For example, Télécommande 1
                                // with badge-without-code and ReagitPassage gives 1|128|32|16|8 =
                                // 185.
                                Mode = int.Parse(data.Tables[0].Rows[k]["Télécommande"].ToString()) | 128 | 32;
                                Mode |= bool.Parse(data.Tables[0].Rows[k]["AutoriserBadgeSansCode"].ToString()) ? 16 : 0;
                                Mode |= (bool.Parse(data.Tables[0].Rows[k]["AutoriseComptage"].ToString()) && (!ExistePlusdeUneCentraleAvecLecteurPassage())) ? 4 : 0;
                                Mode |= bool.Parse(data.Tables[0].Rows[k]["ReagitPassage"].ToString()) ? 8 : 0;

                                ImageFuture[++LigneLecteur] = (byte)Mode;

                            }
                            else
                            {
                                // A plain reader adds 32 only when it has a positive keypad
                                // resource.
                                Mode = int.Parse(data.Tables[0].Rows[k]["Télécommande"].ToString()) | 128;
                                Mode |= (!(data.Tables[0].Rows[k]["RessourceDigicode"] is DBNull) && int.Parse(data.Tables[0].Rows[k]["RessourceDigicode"].ToString()) > 0) ? 32 : 0;
                                Mode |= bool.Parse(data.Tables[0].Rows[k]["AutoriserBadgeSansCode"].ToString()) ? 16 : 0;
                                Mode |= (bool.Parse(data.Tables[0].Rows[k]["AutoriseComptage"].ToString()) && (!ExistePlusdeUneCentraleAvecLecteurPassage())) ? 4 : 0;
                                Mode |= bool.Parse(data.Tables[0].Rows[k]["ReagitPassage"].ToString()) ? 8 : 0;
                                ImageFuture[++LigneLecteur] = (byte)Mode;
                            }
                        }
                        else
                        {
                            // A fingerprint reader adds 96, which sets both bit 6 and bit 5.
                            Mode = int.Parse(data.Tables[0].Rows[k]["Télécommande"].ToString()) | 128;
                            Mode |= exigeEmpreinte ? 96 : 0;
                            Mode |= bool.Parse(data.Tables[0].Rows[k]["AutoriseSansEmpreinte"].ToString()) ? 16 : 0;
                            Mode |= (bool.Parse(data.Tables[0].Rows[k]["AutoriseComptage"].ToString()) && (!ExistePlusdeUneCentraleAvecLecteurPassage())) ? 4 : 0;
                            Mode |= (bool.Parse(data.Tables[0].Rows[k]["ReagitPassage"].ToString())) ? 8 : 0;                            
                            ImageFuture[++LigneLecteur] = (byte)Mode;

                        }
                    }
                    else// SI clavier Primaire
                    {
                        // A primary keypad fills only bytes 0 to 2, 14 and 15 of its block. The
                        // gap comes from offsets 12 and 13 being added to a cursor already at byte
                        // 2.
                        int digicode = 0;
                        PositionLecteur = int.Parse(data.Tables[0].Rows[k]["Position"].ToString()) - 1;
                        LigneLecteur = 64 + (16 * PositionLecteur);
                        // Looks up the reader that points at this keypad through
                        // RessourceDigicode, and turns its position into the value written at byte
                        // 14.
                        DataSet dsDigicode = dataAccess.GetDataSet("Select RessourceDigicode, Lecteur, [Position] From Lecteur Where EstUnClavier = 0 And RessourceDigicode = " +
                            (PositionLecteur + 1) + " And Centrale = " + _centrale);
                        if (dsDigicode.Tables[0].Rows.Count > 0)
                        {
                            if (dsDigicode.Tables[0].Rows[0]["RessourceDigicode"] != null)
                                digicode = exp(2, int.Parse(dsDigicode.Tables[0].Rows[0]["Position"].ToString()) - 1);
                            else
                                digicode = 0;
                        }

                        ImageFuture[LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["TempoPB"].ToString());
                        ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["RessAA"].ToString());
                        ImageFuture[++LigneLecteur] = byte.Parse(data.Tables[0].Rows[k]["TempoAA"].ToString());
                        // Byte 15 of a keypad block is fixed at 128 + 64 = 192.
                        ImageFuture[LigneLecteur+12] = (byte)digicode;
                        ImageFuture[LigneLecteur+13] = (byte)(128+64);

                        
                    }
                }
                // 62 × 16 × 4 gives 3968, the offset passed to both InitImage and
                // CalculPlageC4PlusNouvelleEX.
                LigneLecteur = 62 * 16 * 4;
                this.InitImage(ref ImageFuture, 0, 13824, LigneLecteur);
                // Runs only when every reader row was written without an exception, because it
                // shares the loop's try block.
                CalculPlageC4PlusNouvelleEX(LigneLecteur, _centrale);
            }
            catch (Exception ex)
            {
                TracageErreurs.TraceErreur.TracerErreur(ex);
            }
        }
        #endregion // Public    
    }

    #endregion // Class Mappage    
}
