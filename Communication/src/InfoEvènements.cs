using System;

namespace Communication
{
    /// <summary>
    /// Cette classe est utilisée lors d'un déclenchement d'un évènement correspondant à la transmission
    /// d'un évènement provenant d'une c4+. 
    /// </summary>
    /// <see cref="Communication.Centrale.DéclencherOnEvènementReceiving">DéclencherOnEvènementReceiving</see>
    /// <see cref="Communication.Centrale.OnEvènementReceiving">OnEvènementReceiving</see>
    public class InfoEvènements : System.EventArgs
    {
        /// <summary>
        /// Variable membre décrivant la date de l'évènement au format YYYY-MM-DD
        /// </summary>
        public string DateEvt;
        /// <summary>
        /// Variable membre décrivant l'identifiant de l'automate à l'origine de l'évènement
        /// </summary>
        public int Lecteur;
        /// <summary>
        /// Variable membre décrivant la nature de l'évènement
        /// </summary>
        public int Nature;
        /// <summary>
        /// Variable membre décrivant l'identifiant du badge (si applicable) à l'origine de l'évènement
        /// </summary>
        public long NuméroBadge;
        /// <summary>
        /// Variable membre décrivant l'heure de l'évènement au format HH:MM:SS (à noter la présence des '#', 
        /// ce format est utilisé de manière récurrent dans les méthodes de manipulation des BD.
        /// </summary>
        public string Heure;

        /// <summary>
        /// Constructeur de la classe InfoEvènements
        /// </summary>
        /// <param name="dateEvt">Date de l'évènement déclenché</param>
        /// <param name="lecteur">Identifiant de l'automate à l'origine de l'évènement</param>
        /// <param name="nature">Nature de l'évènement sous forme d'entier</param>		
        /// <param name="numéroBadge">Numero de badge associé à l'évènement (si applicable)</param>
        /// <param name="heure">Heure de l'évènement</param>
        public InfoEvènements(string dateEvt, int lecteur, int nature, long numéroBadge, string heure)
        {
            // Values are stored as given; the date and time strings keep the # delimiters added by
            // the caller.
            DateEvt = dateEvt;
            Lecteur = lecteur;
            Nature = nature;
            NuméroBadge = numéroBadge;
            Heure = heure;
        }
    }
}
