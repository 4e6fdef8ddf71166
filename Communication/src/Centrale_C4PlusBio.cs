/*
 * Sets up a C4Plus BIO panel object on top of the generic C4Plus logic. The constructor sets the
 * type, the 0x03 frame terminator, a 16-byte header, the version thresholds and the two image file
 * paths under the workingDirectory read from connexion.xml. Connecter only marks the panel
 * TypeIncompatible, with no exchange.
 */
using System;
using System.Data;

namespace Communication
{
    class Centrale_C4PlusBio : Centrale_C4PlusGénérique
    {
        public Centrale_C4PlusBio(Réseau réseau, int adresseCentrale, int numéroCentrale) 
            : base( réseau, adresseCentrale, numéroCentrale)
        {
            ETX = 0x03;

            typeCentrale = TypeCentrale.C4PlusBio;
            imageEntête = new byte[16];

            versionMapping = 0x11;	//Version minimale des tables correspondant à la C4Plus BIO
            VersionMinimale = 20;

            DataSet dsConfig = new DataSet();
            dsConfig.ReadXml(répertoireConfig + "connexion.xml");

            String rep = dsConfig.Tables[0].Rows[0]["workingDirectory"].ToString();

            fichierImage = rep + @"\Centrale_" + numéroCentrale + ".imgedn";
            fichierImageSPI = rep + @"\Centrale_" + numéroCentrale + "_SPI.imgedn";
        }

        protected override void Connecter()
        {
            statutCentrale = StatutCentrale.TypeIncompatible;
            return;
        }
    }
}
