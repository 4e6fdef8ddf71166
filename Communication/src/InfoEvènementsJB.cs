using System;

namespace Communication
{
    /// <summary>
    /// Cette classe est utilisée lors du déclenchement d'un Evènement pour transmettre à l'application et
    /// traiter dans la foulée un Evènement provenant d'une JacBox.
    /// </summary>
    public class InfoEvènementsJB : System.EventArgs
    {
        /// <summary>
        /// Date de l'Evènement dans un format chaîne de caractères
        /// </summary>
        public string DateEvt;

        /// <summary>
        /// Numero du badge associé à l'evènement (si applicable)
        /// </summary>
        public long NuméroBadge;

        /// <summary>
        /// Tableau d'octets correspondant à l'empreinte (si applicable)
        /// </summary>
        public byte[] Empreinte;

        /// <summary>
        /// Index de l'empreinte (si applicable)
        /// </summary>
        public int IndexEmpreinte;

        /// <summary>
        /// Nature de l'Evènement 
        /// </summary>
        public int Nature;

        /// <summary>
        /// Constructeur de InfoEvènementsJB
        /// </summary>
        /// <param name="dateEvt">Date de l'Evènement en format chaîne de caractère</param>
        /// <param name="nature">Nature de l'Evènement</param>
        /// <param name="numéroBadge">Numero du badge</param>
        /// <param name="indexEmpreinte">Index de l'empronte</param>
        /// <param name="empreinte">Empreinte</param>
        public InfoEvènementsJB(string dateEvt, long numéroBadge, int indexEmpreinte, int nature, byte[] empreinte)
        {
            // The template array is kept by reference, so changes the caller makes later show up
            // here.
            NuméroBadge = numéroBadge;
            Empreinte = empreinte;
            DateEvt = dateEvt;
            Nature = nature;
            IndexEmpreinte = indexEmpreinte;
        }
    }
}
