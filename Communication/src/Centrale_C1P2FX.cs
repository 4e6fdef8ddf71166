/*
 * Configures a C1P2FX central on the shared C1P2FX-family base. It sets the central's type, frame
 * end byte, mapping and minimum version, and builds the paths of its two image files from the
 * working directory named in connexion.xml.
 */
using System.Data;

namespace Communication
{
    internal class Centrale_C1P2FX : Centrale_C1P2FXGénérique
    {
        public Centrale_C1P2FX(Réseau réseau, int adresseCentrale, int numéroCentrale)
            : base(réseau, adresseCentrale, numéroCentrale)
        {
            ETX = 0x06;
            typeCentrale = TypeCentrale.C1P2FX;
            imageEntête = new byte[16];

            versionMapping = 0x11;
            VersionMinimale = 0x14;
            DataSet connexion = new DataSet();
            // The first row of the first table must hold a workingDirectory column, or the
            // constructor throws.
            connexion.ReadXml(répertoireConfig + "connexion.xml");
            string workDir = connexion.Tables[0].Rows[0]["workingDirectory"].ToString();

            fichierImage = workDir + "\\Centrale_" + numéroCentrale + ".imgedn";
            fichierImageSPI = workDir + "\\Centrale_" + numéroCentrale + "_SPI.imgedn";
        }
    }
}
