/*
 * Builds the byte image ImageFuture, and a smaller ImageFutureResid, that describes one
 * controller, reading everything from the database through DataAccess. SetImageCentraleC4PlusFX
 * stores the controller number in _centrale and sets the FXPresente and C4PlusPresente flags
 * through TypeLecteurPresence. It then runs ThreadCentraleLecteur to completion, starts the badge,
 * group, I/O card and automation builders on four threads, and joins them all. Each builder writes
 * its own fixed offsets of the shared ImageFuture array. Most steps sit in try blocks that trace
 * exceptions through TraceErreur and carry on, so one failing step leaves only its own bytes
 * incomplete.
 */
using DataAccess;
using Exportation;
using TracageErreurs;
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace MappingServiceBdd
{
    public partial class Mappage
    {
        /// <summary>
        /// Calcul de la structure des automatismes, des plages automatismes et des jours fériés
        /// </summary>
        private void ThreadAutomatisme()
        {
            int adresse;
            // Each method here asks DataProvider for its own DataAccess from connectionString and
            // providerName, so the builders running on separate threads each query through their
            // own object.
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            try
            {
                // Automation records start at offset 128. The arguments 1536 and 128 give 128 +
                // 1536 = 1664, where the automation time ranges start. 1536 is room for 32 records
                // of 48 bytes.
                InitImage(ref ImageFuture, 0, 1536, 128);
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }

            //préfixe des automatismes de la centrale
            int Prefixe = 1;
            DataSet dsPrefixe = dataAccess.GetDataSet("Select PrefixeAuto From Centrale Where Centrale = " + _centrale);
            try
            {
                // Prefixe falls back to 1 when the stored prefix is 0 or when reading it fails (no
                // row, non-numeric text), because the catch leaves the initial 1 in place. The
                // modulo keeps it within a byte, so 300 becomes 44.
                if (int.Parse(dsPrefixe.Tables[0].Rows[0]["PrefixeAuto"].ToString()) != 0)
                {
                    Prefixe = int.Parse(dsPrefixe.Tables[0].Rows[0]["PrefixeAuto"].ToString());
                }
                else
                {
                    Prefixe = 1;
                }
                Prefixe %= 256;
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }

            //chaînes des automatismes, 48 octets chacun
            string Chaine = "";
            int IndexAutomatisme = 1;
            // Rows are sorted by Automatisme, so the 1-based IndexAutomatisme is the automation's
            // rank within this controller. The same rank is both the record's first byte and the
            // value written back to IndexCentrale.
            DataSet dsAutomatismes = dataAccess.GetDataSet("SELECT * FROM Automatisme WHERE Centrale = " + _centrale + " ORDER BY Automatisme");
            try
            {
                for (int i = 0; i < dsAutomatismes.Tables[0].Rows.Count; i++)
                {
                    Chaine = dsAutomatismes.Tables[0].Rows[i]["Chaine"].ToString();
                    // Encoding.Default uses the platform's default encoding, so the byte count
                    // written below can differ from the character count of Chaine.
                    byte[] ChaineOctets = Encoding.Default.GetBytes(Chaine);

                    // Record layout, 48 bytes: byte 0 the rank, byte 1 the prefix, the text from
                    // byte 2, and the prefix again in byte 47 (2 + 45). Example: the third
                    // automation sits at 128 + 48 × 2 = 224, with the rank at 224, the prefix at
                    // 225 and 271, and its text from 226.
                    adresse = 128 + 48 * (IndexAutomatisme - 1);
                    ImageFuture[adresse] = (byte)IndexAutomatisme;
                    adresse++;
                    ImageFuture[adresse] = (byte)Prefixe;
                    adresse++;
                    Array.Copy(ChaineOctets, 0, ImageFuture, adresse, ChaineOctets.Length);
                    adresse += 45;
                    ImageFuture[adresse] = (byte)Prefixe;

                    //on mémorise l'index de l'automatisme dans la centrale
                    ExecuteAction("UPDATE automatisme SET IndexCentrale=" + IndexAutomatisme + " WHERE centrale=" + _centrale + " AND Automatisme=" + dsAutomatismes.Tables[0].Rows[i]["Automatisme"].ToString());
                    IndexAutomatisme++;
                }
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }

            //plages des automatismes
            adresse = 1664;
            int IndexPlage = 0;
            InitImage(ref ImageFuture, 0, 2304, adresse);
            // Only range numbers 1 to 16 are read, matching the 16 slots of 144 bytes (16 × 144 =
            // 2304) cleared just above.
            DataSet dsPlagesAutom = dataAccess.GetDataSet("SELECT * FROM PlageAutom where PlageAutom <= 16 ORDER BY PlageAutom");
            try
            {
                for (int i = 0; i < dsPlagesAutom.Tables[0].Rows.Count; i++)
                {
                    // Index 0 to 6 hold Monday to Sunday and index 7 the holidays;
                    // CalculPlageAutomC4PlusEX gives each index its own day flag, so this order
                    // fixes which bit each day gets.
                    string[] TabeCrenau = new string[8];
                    TabeCrenau[0] = dsPlagesAutom.Tables[0].Rows[i]["Lundi"].ToString();
                    TabeCrenau[1] = dsPlagesAutom.Tables[0].Rows[i]["Mardi"].ToString();
                    TabeCrenau[2] = dsPlagesAutom.Tables[0].Rows[i]["Mercredi"].ToString();
                    TabeCrenau[3] = dsPlagesAutom.Tables[0].Rows[i]["Jeudi"].ToString();
                    TabeCrenau[4] = dsPlagesAutom.Tables[0].Rows[i]["Vendredi"].ToString();
                    TabeCrenau[5] = dsPlagesAutom.Tables[0].Rows[i]["Samedi"].ToString();
                    TabeCrenau[6] = dsPlagesAutom.Tables[0].Rows[i]["Dimanche"].ToString();
                    TabeCrenau[7] = dsPlagesAutom.Tables[0].Rows[i]["Feriés"].ToString();

                    // The slot comes from the range number, not from the row order, so a number
                    // with no row leaves its slot as initialised. Example: range 3 goes to 1664 +
                    // 2 × 144 = 1952.
                    IndexPlage = int.Parse(dsPlagesAutom.Tables[0].Rows[i]["plageAutom"].ToString()) - 1;
                    adresse = 1664 + IndexPlage * 144;
                    CalculPlageAutomC4PlusEX(TabeCrenau, IndexPlage, adresse);
                }
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }

            //jours fériés : date de début et de fin sur 6 octets
            adresse = 17792;
            // Up to 32 holidays, ordered by start date, take 6 bytes each (32 × 6 = 192) from
            // 17792: the start, then the end, each as day, month and two-digit year.
            InitImage(ref ImageFuture, 0, 192, adresse);
            DataSet dsFeries = dataAccess.GetDataSet("SELECT TOP 32 * FROM Férié ORDER BY Date");
            try
            {
                for (int i = 0; i < dsFeries.Tables[0].Rows.Count; i++)
                {
                    // Dates holds 12 decimal digits. Each pair is parsed as hexadecimal, so the
                    // digits land as two-digit BCD: a day 25 gives the byte 0x25, that is 37. A
                    // null Date or Au makes the cast throw, which ends the loop and leaves the
                    // later holidays unwritten.
                    string Dates = ((DateTime)dsFeries.Tables[0].Rows[i]["Date"]).ToString("ddMMyy") + ((DateTime)dsFeries.Tables[0].Rows[i]["Au"]).ToString("ddMMyy");
                    for (int Octet = 0; Octet < 6; Octet++)
                    {
                        ImageFuture[adresse + i * 6 + Octet] = byte.Parse(Dates.Substring(Octet * 2, 2), NumberStyles.HexNumber);
                    }
                }
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }
        }

        /// <summary>
        /// Calcul de la structure des groupes
        /// </summary>
        private void ThreadGroupe()
        {
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            // Group records take 18 bytes each from 17984. The 4500 bytes hold 250 of them, and
            // 17984 + 4500 = 22484 stays below the I/O card area at 24016.
            int adresse = 17984;
            InitImage(ref ImageFuture, 0, 4500, adresse);
            bool Interdit = false;

            DataSet dsGroupes = dataAccess.GetDataSet("Select Groupe,Interdit From Groupe Order by Groupe Asc");
            try
            {
                for (int i = 0; i < dsGroupes.Tables[0].Rows.Count; i++)
                {
                    // bool.Parse needs the column text to be True or False. Any other text throws,
                    // and the catch then ends the loop for the remaining groups.
                    Interdit = bool.Parse(dsGroupes.Tables[0].Rows[i]["Interdit"].ToString());
                    int Groupe = int.Parse(dsGroupes.Tables[0].Rows[i]["groupe"].ToString());
                    //18 octets par groupe
                    adresse = 17984 + (Groupe - 1) * 18;
                    // The slot comes from the group number: group 10 lands at 17984 + 9 × 18 =
                    // 18146. Byte 0 gets the Interdit flag, and bytes 1 to 17 get the permissions
                    // computed by CalculGroupeC4PlusNouvelleEX.
                    CalculGroupeC4PlusNouvelleEX(_centrale, adresse, Interdit, Groupe);
                }
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }
        }

        /// <summary>
        /// Calcul de la structure des cartes entrées-sorties
        /// </summary>
        private void ThreadCarteIO()
        {
            // I/O card masks are four 13-byte blocks, one per reader, from 24016, using 52 of the
            // 100 cleared bytes. There is no try block on this path, so an exception from
            // CalculCarteIOC4PlusEX is not traced inside this thread.
            int adresse = 24016;
            InitImage(ref ImageFuture, 0, 100, adresse);
            CalculCarteIOC4PlusEX(_centrale, adresse);
        }

        /// <summary>
        /// Calcul de la structure des badges, des compteurs, des codes site et des badges à remettre à zéro en anti-passback
        /// </summary>
        private void ThreadBadge()
        {
            // Badges form a chain of series from 24128. Each series has an 8-byte header (type,
            // first badge number on 3 bytes, badge count on 2 bytes, absolute offset of the next
            // series on 2 bytes, 0 for the last), followed by one record per badge. Records are 2
            // bytes when TypeSérie is 0 and 4 otherwise. TailleBadge must match that size, because
            // it computes where the next series starts.
            int NombreSeries = 0;
            int TailleBadge = 2;
            int TypeSerie = 2;
            int Statut = 0;
            int StatutAPB = 0;
            long NumeroBadge = 0;
            // Position is the write cursor inside the current series, counted from its header;
            // starting at 8 skips the header.
            int Position = 8;
            int adresse = 24128;
            int NombreBadges = 0;
            long AdresseSuivante = 0;
            int[] CodesSite = new int[16];

            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            try
            {
                int APBGlobal = ParamInstall("APBGlobal", 0);
                // Ordering by Série then IndexSérie keeps each series contiguous. A row with
                // IndexSérie 0 opens a new series, so each series has to begin with such a row for
                // its badges to land under their own header.
                DataSet dsBadges = dataAccess.GetDataSet("SELECT * FROM Badge ORDER BY Série, IndexSérie");

                for (int i = 0; i < dsBadges.Tables[0].Rows.Count; i++)
                {
                    DataRow Badge = dsBadges.Tables[0].Rows[i];

                    //premier badge d'une série : en-tête de 8 octets
                    if (int.Parse(Badge["IndexSérie"].ToString()) == 0)
                    {
                        // Closing the previous series: with 10 two-byte badges at 24128, the next
                        // series starts at 24128 + 8 + 2 × 10 = 24156, stored as 94 and 92 (94 ×
                        // 256 + 92). Only the low 16 bits of the offset are kept.
                        if (NombreSeries > 0)
                        {
                            //on referme la série précédente
                            ImageFuture[adresse + 4] = (byte)(NombreBadges / 256 & 255);
                            ImageFuture[adresse + 5] = (byte)(NombreBadges & 255);
                            AdresseSuivante = adresse + 8 + TailleBadge * NombreBadges;
                            ImageFuture[adresse + 6] = (byte)(AdresseSuivante / 256 & 255);
                            ImageFuture[adresse + 7] = (byte)(AdresseSuivante & 255);
                            adresse = (int)AdresseSuivante;
                            Position = 8;
                        }
                        NombreBadges = 0;
                        NombreSeries++;

                        // The header keeps the raw TypeSérie byte, while TailleBadge reduces it to
                        // the record size: 0 gives 2 bytes, and any other type gives 4 (two status
                        // bytes plus two value bytes).
                        ImageFuture[adresse] = byte.Parse(Badge["TypeSérie"].ToString());
                        TailleBadge = int.Parse(Badge["TypeSérie"].ToString());
                        if (TailleBadge == 0)
                        {
                            TailleBadge = 2;
                        }
                        else
                        {
                            TailleBadge = 4;
                        }

                        // The series' first badge number is stored on 3 bytes, high byte first;
                        // bits above the 24th are dropped.
                        NumeroBadge = long.Parse(Badge["Badge"].ToString());
                        ImageFuture[adresse + 1] = (byte)(NumeroBadge / 65536 & 255);
                        ImageFuture[adresse + 2] = (byte)(NumeroBadge / 256 & 255);
                        ImageFuture[adresse + 3] = (byte)(NumeroBadge & 255);
                    }

                    //statut du badge
                    Statut = 0;
                    // Status codes depend on FXPresente. Under FX, an active badge (Statut 0)
                    // carries its group modulo 250, and states 1 and 2 map to 252 and 253.
                    // Otherwise the group is taken modulo 101, and the states map to 102 and 103.
                    // Any other Statut gives 0. Example: group 260 under FX gives 10.
                    switch (int.Parse(Badge["Statut"].ToString()))
                    {
                        case 0:
                            Statut = int.Parse(Badge["groupe"].ToString()) % (FXPresente ? 250 : 101);
                            break;
                        case 1:
                            Statut = FXPresente ? 252 : 102;
                            break;
                        case 2:
                            Statut = FXPresente ? 253 : 103;
                            break;
                    }

                    //badge hors validité ou supprimé
                    int StatutInvalide = FXPresente ? 254 : 104;
                    DateTime Validite;
                    if (DateTime.TryParse(Badge["DébutValidité"].ToString(), out Validite))
                    {
                        if (DateTime.Now.CompareTo(Validite) <= 0)
                        {
                            Statut = StatutInvalide;
                        }
                    }
                    if (DateTime.TryParse(Badge["FinValidité"].ToString(), out Validite))
                    {
                        if (DateTime.Now.CompareTo(Validite) >= 0)
                        {
                            Statut = StatutInvalide;
                        }
                    }
                    if (bool.Parse(Badge["supprimé"].ToString()))
                    {
                        Statut = StatutInvalide;
                    }

                    // Without FX, the first byte adds 128 for alarm activation (group 5 with alarm
                    // gives 133). The second byte packs the access range above the anti-passback
                    // state.
                    if (!FXPresente)
                    {
                        Statut += bool.Parse(Badge["ActivationAlarme"].ToString()) ? 128 : 0;
                        ImageFuture[adresse + Position] = (byte)Statut;
                        Position++;

                        // Only when APBGlobal is above 0 is StatutAPB kept as stored. Otherwise
                        // state 3 is passed on and every other value becomes 0, the same rule the
                        // FX branch applies below.
                        if (APBGlobal > 0)
                        {
                            StatutAPB = int.Parse(Badge["StatutAPB"].ToString());
                        }
                        else
                        {
                            StatutAPB = int.Parse(Badge["StatutAPB"].ToString()) == 3 ? 3 : 0;
                        }

                        //plage d'accès et anti-passback
                        if (int.Parse(Badge["PlageAccès"].ToString()) == 255)
                        {
                            ImageFuture[adresse + Position] = (byte)StatutAPB;
                        }
                        else
                        {
                            // PlageAccès 255 stores the anti-passback state alone. Any other value
                            // is looked up in TablePlages, and its slot number is shifted left two
                            // bits above the state, so slot 3 with state 1 gives 3 × 4 + 1 = 13.
                            ImageFuture[adresse + Position] = (byte)(TablePlages[int.Parse(Badge["PlageAccès"].ToString())] * 4 + StatutAPB);
                        }
                        Position++;
                    }
                    else
                    {
                        // Under FX the status takes a whole byte. The second byte combines alarm
                        // activation as bit 7 with the anti-passback state, so alarm plus state 3
                        // gives 131.
                        ImageFuture[adresse + Position] = (byte)Statut;
                        Position++;

                        //alarme et anti-passback
                        Statut = bool.Parse(Badge["ActivationAlarme"].ToString()) ? 128 : 0;
                        if (APBGlobal > 0)
                        {
                            StatutAPB = int.Parse(Badge["StatutAPB"].ToString());
                        }
                        else
                        {
                            StatutAPB = int.Parse(Badge["StatutAPB"].ToString()) == 3 ? 3 : 0;
                        }
                        ImageFuture[adresse + Position] = (byte)(StatutAPB | Statut);
                        Position++;
                    }

                    //passages restants ou code selon le type de série
                    TypeSerie = int.Parse(Badge["TypeSérie"].ToString());
                    // Types other than 0 add two bytes, high byte first: the remaining passages
                    // for type 2, the code for any other type. Example: 300 is stored as 1 and 44.
                    if (TypeSerie != 0)
                    {
                        int Valeur;
                        if (TypeSerie == 2)
                        {
                            Valeur = int.Parse(Badge["PassagesRestant"].ToString());
                        }
                        else
                        {
                            Valeur = int.Parse(Badge["Code"].ToString());
                        }
                        ImageFuture[adresse + Position] = (byte)(Valeur / 256 & 255);
                        Position++;
                        ImageFuture[adresse + Position] = (byte)(Valeur & 255);
                        Position++;
                    }
                    NombreBadges++;
                }

                //dernière série, sans série suivante
                ImageFuture[adresse + 4] = (byte)(NombreBadges / 256 & 255);
                ImageFuture[adresse + 5] = (byte)(NombreBadges & 255);
                ImageFuture[adresse + 6] = 0;
                ImageFuture[adresse + 7] = 0;
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }

            //codes site de la centrale
            DataSet dsCodesSite = dataAccess.GetDataSet("SELECT CodeSite From CentraleCodeSite Where Centrale = " + _centrale);
            try
            {
                // At most 16 site codes are read into CodesSite; entries without a row stay 0.
                for (int i = 0; i < dsCodesSite.Tables[0].Rows.Count && i < 16; i++)
                {
                    CodesSite[i] = int.Parse(dsCodesSite.Tables[0].Rows[i]["CodeSite"].ToString());
                }
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }

            //compteurs sur 4 octets
            adresse = 44144;
            int[] Compteurs = new int[32];
            DataSet dsCompteurs = dataAccess.GetDataSet("Select Valeurs, [Position] From Compteur Where Centrale=" + _centrale);
            try
            {
                for (int i = 0; i < dsCompteurs.Tables[0].Rows.Count; i++)
                {
                    // A Position outside 1 to 32 throws. That skips the counter write and also the
                    // ImageFutureResid steps below, since they share this try block.
                    Compteurs[int.Parse(dsCompteurs.Tables[0].Rows[i]["Position"].ToString()) - 1] = int.Parse(dsCompteurs.Tables[0].Rows[i]["Valeurs"].ToString());
                }

                for (int i = 0; i < 32; i++)
                {
                    int Valeur = Compteurs[i] > 0 ? Compteurs[i] : 0;
                    ImageFuture[adresse + i * 4] = (byte)(Valeur / 16777216 & 255);
                    ImageFuture[adresse + i * 4 + 1] = (byte)(Valeur / 65536 & 255);
                    ImageFuture[adresse + i * 4 + 2] = (byte)(Valeur / 256 & 255);
                    ImageFuture[adresse + i * 4 + 3] = (byte)(Valeur & 255);
                }

                // ImageFutureResid begins with the site codes, two bytes each, high byte first.
                // The loop writes entries 0 to 14 into bytes 0 to 29.
                InitImage(ref ImageFutureResid, 0, 32, 0);
                for (int i = 0; i < 15; i++)
                {
                    ImageFutureResid[i * 2] = (byte)(CodesSite[i] / 256 & 255);
                    ImageFutureResid[i * 2 + 1] = (byte)(CodesSite[i] & 255);
                }
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }

            //badges à remettre à zéro en anti-passback, 16 au maximum
            adresse = 32;
            long BadgeRaz = 0;
            DataSet dsBadgesRaz = dataAccess.GetDataSet("Select Badge, BadgeRazApb From Badge Where BadgeRazApb <> 0");
            try
            {
                for (int i = 0; i < dsBadgesRaz.Tables[0].Rows.Count; i++)
                {
                    // The badge number is parsed as an int, so a value outside int range throws
                    // and ends the loop.
                    BadgeRaz = int.Parse(dsBadgesRaz.Tables[0].Rows[i]["Badge"].ToString());
                    if (i >= 16)
                    {
                        ExecuteAction("UPDATE Badge Set BadgeRAZAPB = 0 where Badge = " + BadgeRaz);
                    }
                    else
                    {
                        ImageFutureResid[adresse + 3 * i] = (byte)(BadgeRaz / 65536 & 255);
                        ImageFutureResid[adresse + 3 * i + 1] = (byte)(BadgeRaz / 256 & 255);
                        ImageFutureResid[adresse + 3 * i + 2] = (byte)(BadgeRaz & 255);
                    }
                }
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }
        }

        /// <summary>
        /// Création de la structure de mapping
        /// </summary>
        /// <param name="Centrale">numérique de la centrale</param>
        public void SetImageCentraleC4PlusFX(int Centrale)
        {
            // création d'un chronomètre
            Stopwatch ChronoScript = new Stopwatch();
            ChronoScript.Start();
            // ThreadAutomatisme, ThreadGroupe, ThreadCarteIO and ThreadBadge all read _centrale,
            // so it must be set before any thread starts.
            _centrale = Centrale;
            // on teste le type de lecteur des centrales
            try
            {
                // TypeLecteurPresence has to run first: it sets FXPresente, which the badge and
                // group encodings read on the worker threads.
                this.TypeLecteurPresence();


                //Définition des Threads
                ThreadStart BadgesStart = new ThreadStart(ThreadBadge);
                ThreadStart GroupesStart = new ThreadStart(ThreadGroupe);
                ThreadStart CentraleLecteurStart = new ThreadStart(ThreadCentraleLecteur); //Lecteurs matériels
                ThreadStart CarteIOStart = new ThreadStart(ThreadCarteIO); //Adresse de cartes entrées-sorties
                ThreadStart AutomatismeStart = new ThreadStart(ThreadAutomatisme);

                //Lancement des Threads
                Thread CentraleLecteurthread = new Thread(CentraleLecteurStart);

                //Lancement des threads
                CentraleLecteurthread.Start();
                //les lecteurs doivent être terminés avant les autres threads
                CentraleLecteurthread.Join();

                //pour les Badges
                Thread BadgesThread = new Thread(BadgesStart);
                // From here the four builders run concurrently on ImageFuture. They stay apart
                // only through their fixed offsets, and ThreadBadge is the one writing
                // ImageFutureResid.
                BadgesThread.Start();

                //Groupes
                Thread GroupesThread = new Thread(GroupesStart);
                GroupesThread.Start();

                //Cartes entrées sorties
                Thread CarteIOThread = new Thread(CarteIOStart);
                CarteIOThread.Start();

                //Automatisme
                Thread AutomatismeThread = new Thread(AutomatismeStart);

                //lancement des threads
                AutomatismeThread.Start();
                //attente de la fin de tous les threads
                AutomatismeThread.Join();
                // All four threads are joined before the method returns, so ImageFuture is
                // complete on return whatever the join order. An exception thrown inside a worker
                // is not delivered to the catch below, which only covers the calling thread.
                BadgesThread.Join();
                CarteIOThread.Join();
                GroupesThread.Join();
            }
            catch (Exception Erreur)
            {
                TraceErreur.TracerErreur(Erreur);
            }

            // The elapsed time is written to the console whatever the outcome of the threads.
            ChronoScript.Stop();
            System.Console.WriteLine("L'exécution du code a pris : {0}", ChronoScript.Elapsed.ToString());


        }






        /// <summary>
        /// calcul des adresses des cartes i/o C4Plus 40 caractères
        /// </summary>
        /// <param name="CentraletoLoad">centrale</param>
        /// <param name="adresse">position structurale</param>
        private void CalculCarteIOC4PlusEX(int CentraletoLoad, int adresse)
        {
            // Builds one 13-byte mask per reader. CarteIOT[card, reader] is 1 when that I/O card
            // address (1 to 10) is linked to the reader through GroupeCarteIO.
            byte[,] CarteIOT = new byte[10, 4]; //tableau de chacun des bits
            int[] TableauLecteur = new int[4];

            int lecteurEncours = 0;

            // Keypads are excluded, and only the first four readers by Position are kept. Unused
            // slots stay 0 in TableauLecteur, and the later query then asks for reader 0.
            string Req = "Select Lecteur From Lecteur Where Centrale = " + CentraletoLoad + " And EstUnClavier = 0 Order By [Position] ";

            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet dsCarteLecteurs = dataAccess.GetDataSet(Req);

            int i;
            int J;
            //on rempli le tableau des Id de lecteur
            for (i = 0; i < dsCarteLecteurs.Tables[0].Rows.Count && i < 4; i++)
            {
                lecteurEncours = int.Parse(dsCarteLecteurs.Tables[0].Rows[i]["Lecteur"].ToString());
                TableauLecteur[i] = lecteurEncours;
            }

            //on initialise le tableau de byte
            for (i = 0; i < 10; i++)
            {
                for (J = 0; J < 4; J++)
                {
                    CarteIOT[i, J] = 0;
                }
            }

            for (i = 0; i < 4; i++)
            {
                Req = "Select Adresse From CarteIO Inner Join  GroupeCarteIO on(GroupeCarteIO.CarteIO = CarteIO.CarteIO) Where  CarteIO.Centrale = " + CentraletoLoad + " And GroupeCarteIO.Lecteur = " + TableauLecteur[i] + " Order By Adresse";
                DataSet dsCarteIO = dataAccess.GetDataSet(Req);
                for (J = 0; J < dsCarteIO.Tables[0].Rows.Count; J++)
                {
                    // An Adresse outside 1 to 10 throws IndexOutOfRangeException, which no try
                    // block in this method catches.
                    CarteIOT[int.Parse(dsCarteIO.Tables[0].Rows[J]["Adresse"].ToString()) - 1, i] = 1;
                }
            }

            int cpt = 0;
            string bits;
            //on le transforme en décimal
            for (cpt = 0; cpt < 4; cpt++)
            {
                // The mask string is 4 zero characters, then 10 characters per card, all 1 when
                // the card is linked: 104 characters for 13 bytes.
                bits = "0000";
                for (i = 0; i < 10; i++)
                {
                    if (int.Parse(CarteIOT[i, cpt].ToString()) >= 1)
                    {
                        bits += "1111111111";
                    }
                    else
                    {
                        bits += "0000000000";
                    }
                }
                for (i = 0; i < 104; i += 8)
                {
                    // Bytes are cut from the end of the string, each through ConvB2DInv2: i = 0
                    // takes characters 96 to 103 into the block's first byte, and i = 96 takes
                    // characters 0 to 7 into its last. Reader slot r therefore fills from adresse
                    // + 13r.
                    ImageFuture[adresse + i / 8] = (byte)ConvB2DInv2(bits.Substring(96 - i, 8));
                }
                adresse += 13;
            }
        }

        /// <summary>
        /// Calcul du tableau des autorisations des lecteurs selon les groupes et les plages horaires
        /// </summary>
        /// <param name="pCentrale">centrale en cours</param>
        /// <param name="pAdresse">position mapping</param>
        /// <param name="Etat">etat du groupe</param>
        /// <param name="Groupe">groupe que l'on met à jour</param>
        private void CalculGroupeC4PlusNouvelleEX(int pCentrale, int pAdresse, bool Etat, int Groupe)
        {

            // GroupeFPByte holds the 17 permission bytes: the leading bytes hold reader access by
            // reader position, and bytes 4 to 16 hold the I/O card output mask.
            string[] TabCarte = new String[10];
            byte[] TabBytes = new byte[4];
            byte[] GroupeFPByte = new byte[17];

            int pos = 0;
            string chaineSorties = "";
            string Req;

            //Carte I/O
            Req = "Select  CarteIO.Adresse ,GroupeCarteIO.CodeSortie  From GroupeCarteIO Inner Join CarteIO  On(CarteIO.CarteIO = GroupeCarteIO.CarteIO)  Where GroupeCarteIO.Groupe=" + Groupe + "  And CarteIO.Centrale= " + pCentrale;

            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);
            DataSet DsCarteIO = dataAccess.GetDataSet(Req);

            // If this group has no I/O card row on this controller, bytes 4 to 16 stay 0.
            if (DsCarteIO.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < 10; i++)
                {
                    TabCarte[i] = "0000000000";
                }

                for (int IndexCarteIO = 0; IndexCarteIO < DsCarteIO.Tables[0].Rows.Count; IndexCarteIO++)
                {
                    pos = int.Parse(DsCarteIO.Tables[0].Rows[IndexCarteIO]["Adresse"].ToString());
                    // Each card's CodeSortie text is left-padded with zeros to 10 characters and
                    // placed by card Adresse (1 to 10). Cards without a row stay all zeros.
                    TabCarte[pos - 1] = DsCarteIO.Tables[0].Rows[IndexCarteIO]["CodeSortie"].ToString().PadLeft(10, '0');

                }
                chaineSorties = "0000";
                for (int Cpt = 0; Cpt < 10; Cpt++)
                {
                    chaineSorties = chaineSorties + TabCarte[Cpt];
                }


                //Compose les groupes des 17 octets après
                for (int Ind = 0; Ind < 104; Ind += 8)
                {
                    // As in CalculCarteIOC4PlusEX, the 104-character string is cut from the end:
                    // Ind = 0 takes characters 96 to 103 into byte 4, and Ind = 96 takes
                    // characters 0 to 7 into byte 16.
                    GroupeFPByte[Ind / 8 + 4] = byte.Parse(ConvB2DInv2(chaineSorties.Substring(96 - Ind, 8)).ToString());
                }

            }



            //Lecteurs
            bool CentraleFX = true;
            int A = 0;

            //on liste les sites
            Req = "Select PlageHoraire, Lecteur From GroupePlageLecteur Where Groupe = " + Groupe;
            DataSet existFX = dataAccess.GetDataSet(Req);

            //liste des plages groupe lecteurs pour ce groupe
            if (existFX.Tables[0].Rows.Count > 0)
            {
                // CentraleFX ends up false only when the group has at least one GroupePlageLecteur
                // row, on any controller. The FX branch below therefore runs only under FX and
                // only for such groups; all other cases take the flag branch.
                CentraleFX = false;
            }

            int Index = 0;
            if (FXPresente && !CentraleFX)
            {
                //on liste les sites
                Req = "Select PlageHoraire,l.[Position] as pos From GroupePlageLecteur as g, Lecteur as l, centrale as c WHERE g.lecteur=l.lecteur AND  l.centrale=c.centrale AND g.Groupe=" + Groupe + " AND c.centrale=" + pCentrale;
                DataSet Ds = dataAccess.GetDataSet(Req);

                //liste des plages groupe lecteurs pour ce groupe
                for (A = 0; A < Ds.Tables[0].Rows.Count; A++)
                {
                    // Under FX, a reader at Position p gets byte p − 1, holding the range's
                    // TablePlages slot, or 255 (always open) when TablePlages holds 0 for that
                    // range. Rows with Position 0 or below are skipped.
                    Index = int.Parse(Ds.Tables[0].Rows[A]["pos"].ToString());
                    if (Index > 0)
                    {
                        if (TablePlages[int.Parse(Ds.Tables[0].Rows[A]["PlageHoraire"].ToString())] != 0)
                        {
                            GroupeFPByte[Index - 1] = (byte)TablePlages[int.Parse(Ds.Tables[0].Rows[A]["PlageHoraire"].ToString())];
                        }
                        else
                        {
                            //toujours ouvert
                            GroupeFPByte[Index - 1] = 255;
                        }
                    }
                }
            }
            else
            {
                //en C4plus plus on liste les sites
                Req = "Select Lecteur.Lecteur, Lecteur.[Position]  From Lecteur Inner Join GroupePlageLecteur On(GroupePlageLecteur.Lecteur=Lecteur.Lecteur) Where Centrale =" + pCentrale + " And GroupePlageLecteur.Groupe=" + Groupe;
                DataSet Ds = dataAccess.GetDataSet(Req);
                for (A = 0; A < Ds.Tables[0].Rows.Count; A++)
                {
                    // Here only a flag per reader is kept. Each linked reader at Position 1 to 4
                    // marks TabBytes, and bytes 0 to 3 become 255 for linked readers and 0 for the
                    // rest. A Position outside 1 to 4 throws, and the catch in ThreadGroupe then
                    // ends its loop.
                    Index = int.Parse(Ds.Tables[0].Rows[A]["Position"].ToString()) - 1;
                    TabBytes[Index] = 1; //flag des autorisations pour la lecture
                }
                //on met à jour la structure
                for (A = 0; A < +4; A++)
                {
                    GroupeFPByte[A] = (byte)(TabBytes[A] * 255);
                }
            }



            //état normal ouverture
            if (Etat)
            {
                // Byte 0 of the group record holds Etat as 1 or 0, followed by the 17 permission
                // bytes at offsets 1 to 17.
                ImageFuture[pAdresse] = 1;
            }
            else
            {
                ImageFuture[pAdresse] = 0;
            }

            //rempli les bytes des autorisations
            for (int i = 0; i < 17; i++)
            {
                ImageFuture[pAdresse + i + 1] = GroupeFPByte[i];
            }
        }

        /// <summary>
        /// relevé d'une plage horaires
        /// </summary>
        /// <param name="PlageHoraire">plage que l'on souhaite connaître</param>
        /// <returns>index de la plage</returns>
        private byte RecherchePlage(int PlageHoraire)
        {
            // Returns the stored PlageHoraire of the matching row, which equals the argument, or 0
            // when no row matches. byte.Parse throws for numbers above 255.
            string Req = "Select * From PlageHoraire Where PlageHoraire = " + PlageHoraire;


            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);

            DataSet ds = dataAccess.GetDataSet(Req);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return byte.Parse(ds.Tables[0].Rows[0]["PlageHoraire"].ToString());
            }
            return 0;
        }
        /// <summary>
        /// calcul de la structure de plages horaires C4Plus EX
        /// </summary>
        /// <param name="adresse">position structure</param>
        /// <param name="centrale">centrale</param>
        private void CalculPlageC4PlusNouvelleEX(int adresse, int centrale)
        {
            int i = 0;
            int IndexDebutTablePlage = adresse;

            string[] TabeCrenau = new string[8];

           
            //lecture de la table des plages
            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);

            // TablePlages is sized MAX(PlageHoraire) + 1 so it can be indexed directly by range
            // number. When the scalar's text is empty, the array is not replaced.
            object MaxPlage = dataAccess.ExecuteScalar("SELECT MAX(PlageHoraire) FROM PlageHoraire");

            if (MaxPlage.ToString()!="")
            TablePlages = new int[int.Parse(MaxPlage.ToString())+1];
            if (!FXPresente)
            {
                int index = 0;
                int PlageEnCours = 0;
                //lit la table des plages C4+
                DataSet dsPlages = dataAccess.GetDataSet("Select * From PlageHoraire Order by PlageHoraire");

                for (i = 0; i < dsPlages.Tables[0].Rows.Count; i++)
                {
                    TabeCrenau[0] = dsPlages.Tables[0].Rows[i]["Lundi"].ToString();
                    TabeCrenau[1] = dsPlages.Tables[0].Rows[i]["Mardi"].ToString();
                    TabeCrenau[2] = dsPlages.Tables[0].Rows[i]["Mercredi"].ToString();
                    TabeCrenau[3] = dsPlages.Tables[0].Rows[i]["Jeudi"].ToString();
                    TabeCrenau[4] = dsPlages.Tables[0].Rows[i]["Vendredi"].ToString();
                    TabeCrenau[5] = dsPlages.Tables[0].Rows[i]["Samedi"].ToString();
                    TabeCrenau[6] = dsPlages.Tables[0].Rows[i]["Dimanche"].ToString();
                    TabeCrenau[7] = dsPlages.Tables[0].Rows[i]["Feriés"].ToString();

                    PlageEnCours = int.Parse(dsPlages.Tables[0].Rows[i]["PlageHoraire"].ToString());
                    // Ranges are packed in ascending number order into consecutive 144-byte slots
                    // from the start address. TablePlages maps each number to its 1-based slot,
                    // with 0 meaning no range. Example: ranges 2, 5 and 9 take slots at adresse,
                    // +144 and +288, and TablePlages[2], [5] and [9] become 1, 2 and 3.
                    adresse = IndexDebutTablePlage + index * 144;

                    CalculPlageAutomC4PlusEX(TabeCrenau, PlageEnCours, adresse);
                    index++;
                    TablePlages[PlageEnCours] = index;
                }
            }
            else
            {
                int index=0;

                DataSet dsPlages = dataAccess.GetDataSet("Select * From PlageHoraire Order by PlageHoraire");

                for (i = 0; i < dsPlages.Tables[0].Rows.Count; i++)
                {
                    TabeCrenau[0] = dsPlages.Tables[0].Rows[i]["Lundi"].ToString();
                    TabeCrenau[1] = dsPlages.Tables[0].Rows[i]["Mardi"].ToString();
                    TabeCrenau[2] = dsPlages.Tables[0].Rows[i]["Mercredi"].ToString();
                    TabeCrenau[3] = dsPlages.Tables[0].Rows[i]["Jeudi"].ToString();
                    TabeCrenau[4] = dsPlages.Tables[0].Rows[i]["Vendredi"].ToString();
                    TabeCrenau[5] = dsPlages.Tables[0].Rows[i]["Samedi"].ToString();
                    TabeCrenau[6] = dsPlages.Tables[0].Rows[i]["Dimanche"].ToString();
                    TabeCrenau[7] = dsPlages.Tables[0].Rows[i]["Feriés"].ToString();

                    //on rajoute dans la structure
                    adresse = IndexDebutTablePlage + index * 144;

                    // The FX branch packs and maps ranges the same way, but passes the 0-based
                    // slot rather than the range number as the Plage argument.
                    CalculPlageAutomC4PlusEX(TabeCrenau, index, adresse);
                    index++;
                    //on rajoute le new index
                    TablePlages[int.Parse(dsPlages.Tables[0].Rows[i]["PlageHoraire"].ToString())] = index;

                }
            }
        
        }



        /// <summary>
        /// calcul des calques des plages horaires automatismes C4Plus EX
        /// </summary>
        /// <param name="TabeCrenau">plages des 8 jours</param>
        /// <param name="Plage">plage à enregistrer</param>
        /// <param name="adresse">adresse structure</param>
        private void CalculPlageAutomC4PlusEX(string[] TabeCrenau, int Plage, int adresse)
        {

            #region mapping

            //on va remplir C4_Plages les plages C4Plus
            int X = 0;
            int Y = 0;
            string TmpTx = "";
            int[] TableauPlage = new int[144];

            //création du tableau
            //converti les crénaux du tableau en tableau d'entiers
            for (int Jour = 0; Jour <= 7; Jour++)
            {
                // Each day string is read one hex digit per character into TabPlage. Only the even
                // positions are tested, and a digit equal to 1 adds the day's flag to byte i / 2.
                // Byte k of the result thus gathers, one flag per day (Monday first, holidays
                // last), the days whose slot k is active.
                X = exp(2, Jour); //un bit par jour
                TmpTx = TabeCrenau[Jour];
                // Each day starts from no slot, so an empty day string sets none of its bits.
                int[] TabPlage = new int[288];
                for (int i = 0; i < TmpTx.Length; i++)
                {
                    // A string longer than 288 characters throws IndexOutOfRangeException, and a
                    // non-hex character throws FormatException; neither is caught in this method.
                    TabPlage[i] = int.Parse(TmpTx.Substring(i, 1), System.Globalization.NumberStyles.HexNumber);
                }

                for (int i = 0; i <= 287; i += 2)
                {
                    Y = i / 2;
                    // Example: a Tuesday string with '1' at character 20 adds exp(2, 1) to byte
                    // 10, while a '1' at character 21 is never looked at.
                    if (TabPlage[i] == 1)
                    {
                        TableauPlage[Y] = TableauPlage[Y] | X;
                    }
                }
            }



            //puis adresse dans la structure
            int Indice = 0;
            //144 octets de 0 à 143
            for (int Cpt = 0; Cpt < 144; Cpt++)
            {
                //plage de 0 à 287 => il faut placer 144 plages 
                ImageFuture[adresse + Cpt] = (byte)TableauPlage[Cpt];
                Indice = Indice + 2;
            }

            #endregion
        }

        #region PropriétésPrivéesHardware

        /// <summary>
        /// Vérification présence lecteur Ilios C4+ FX C1 Twin
        /// </summary>
        /// <returns>état de la présence</returns>
        private bool CentraleAvecLecteurPassage()
        {
            // Always reports true; no data is read.
            return true;
        }

        /// <summary>
        /// nombre de cartes I/O
        /// </summary>
        /// <returns>nombre de cartes</returns>
        private int NombredesCartesIO()
        {
            // Counts the CarteIO rows with Mode 0 over the whole table, with no filter on a
            // controller.
            int NombredCarte=0;

            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);

            //on les compte pour mettre à jour la structure
            DataSet dsCompteCarteIO = dataAccess.GetDataSet("SELECT COUNT(CarteIO) as Nombre FROM CarteIO WHERE Mode = 0");
            NombredCarte = int.Parse(dsCompteCarteIO.Tables[0].Rows[0]["Nombre"].ToString());
            return NombredCarte;
        }

        /// <summary>
        /// teste de la présence c4+ ou fx
        /// </summary>
        private void TypeLecteurPresence()
        {
            // Scans every Centrale row, not only _centrale. FX starts true. The first type of 17
            // or below marks C4Plus and stops the scan. Types 22, 49 and 58 set C1P2 and FX, 18
            // sets FX, 19 clears FX, and other types change nothing, so the last such row decides
            // FX: types 19 then 18 leave it true, 18 then 19 leave it false.
            bool FX = true;
            bool C4Plus = false;
            bool C1P2 = false;

            int TypeCentrale = 0;
            string Req = "Select TypeCentrale,Version From Centrale";

            DataAccess.DataAccess dataAccess = DataProvider.GetDataAccess(connectionString, providerName);

            DataSet ds = dataAccess.GetDataSet(Req);

            for (int boucleFX = 0; boucleFX < ds.Tables[0].Rows.Count; boucleFX++)
            {
                TypeCentrale = int.Parse(ds.Tables[0].Rows[boucleFX]["typecentrale"].ToString());
                if (TypeCentrale <= 17)
                {
                    //il y a un c4Plus
                    C4Plus = true;
                    FX = false;
                    break;
                }
                else
                {
                    if (TypeCentrale == 18 || TypeCentrale == 19 || TypeCentrale == 22 || TypeCentrale == 49 || TypeCentrale == 58)
                    {
                        if (TypeCentrale == 22 || TypeCentrale == 49 || TypeCentrale == 58)
                        {
                            C1P2 = true;
                            FX = true;
                        }
                        else if (TypeCentrale == 18)
                        {
                            //mais il y a potentiellement aussi du FX
                            FX = true;
                        }
                        else
                        {
                            FX = false;

                        }
                    }


                }
            }
            this.C4PlusPresente = C4Plus;
            this.FXPresente = FX;

            // Once a C4Plus controller has been seen, both C1P2FXPresente and FXPresente end
            // false; otherwise they take the C1P2 and FX values from the scan.
            if (!C4PlusPresente)
            {
                C1P2FXPresente = C1P2;

            }
            else
            {
                C1P2FXPresente = false;
            }
            if (!C4PlusPresente)
            {
                this.FXPresente = FX;
            }
            else
            {
                this.FXPresente = false;
            }
        }
        #endregion
    }
}
