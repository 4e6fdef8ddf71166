/*
 * Configures a Genius unit on the generic C1P2FX base with ETX 6, mapping version 0x10, minimum
 * version 0, and both a main and an SPI image file under the workingDirectory from connexion.xml;
 * it adds no behaviour of its own.
 */
using System.Windows.Forms;
using System.Data;
using TracageErreurs;

namespace Communication
{
    internal class Centrale_Genius : Centrale_C1P2FXGénérique
    {

        #region CONSTRUCTEUR

        public Centrale_Genius(Réseau réseau, int adresseCentrale, int numéroCentrale)
            : base(réseau, adresseCentrale, numéroCentrale)
        {
            ETX = 6;
            this.typeCentrale = TypeCentrale.Genius;

            // INITIALISATION DE VARIABLES //
            imageEntête = new byte[16];
            versionMapping = 0x10;
            VersionMinimale = 0;

            DataSet ds = new DataSet();
            ds.ReadXml(répertoireConfig + "connexion.xml");
            string workingDirectory = ds.Tables[0].Rows[0]["workingDirectory"].ToString();
            fichierImage = workingDirectory + "\\Centrale_" + numéroCentrale + ".imgedn";
            fichierImageSPI = workingDirectory + "\\Centrale_" + numéroCentrale + "_SPI.imgedn";
        }

        #endregion

    }
}
