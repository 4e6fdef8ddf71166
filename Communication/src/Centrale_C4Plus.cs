/*
 * Configures a C4Plus unit on the generic C4Plus base: its type, ETX 3, mapping version 0x03,
 * minimum version 33, and its image file under the workingDirectory read from connexion.xml.
 */
using System.Windows.Forms;
using System.Data;
using TracageErreurs;

namespace Communication
{
    internal class Centrale_C4Plus : Centrale_C4PlusGénérique
    {
        public Centrale_C4Plus(Réseau réseau, int adresseCentrale, int numéroCentrale)
            : base(réseau, adresseCentrale, numéroCentrale)
        {
            this.typeCentrale = TypeCentrale.C4Plus;

            ETX = 3;

            // INITIALISATION DE VARIABLES //

            imageEntête = new byte[16];
            versionMapping = 0x03;
            VersionMinimale = 33;

            DataSet ds = new DataSet();
            ds.ReadXml(répertoireConfig + "connexion.xml");
            string workingDirectory = ds.Tables[0].Rows[0]["workingDirectory"].ToString();
            fichierImage = workingDirectory + "\\Centrale_" + numéroCentrale + ".imgedn";
        }
    }
}
