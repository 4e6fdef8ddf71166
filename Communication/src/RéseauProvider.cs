/*
 * Creates the Réseau subclass that matches a TypeRéseau: serial port, IP, modem or USB, each given
 * the same name, index, argument and type. Any other type value falls back to a serial port
 * network, so this never returns null.
 */
namespace Communication
{
    public class RéseauProvider
    {
        private RéseauProvider(){ }

        public static Réseau GetRéseau(string nomRéseau, int indexRéseau, string argumentRéseau, TypeRéseau typeRéseau)
        {
            Réseau réseau = null;
            switch (typeRéseau)
            {
                case TypeRéseau.PortSérie :  réseau = new Réseau_PortSérie(nomRéseau, indexRéseau, argumentRéseau, typeRéseau); break;
                case TypeRéseau.IP: réseau = new Réseau_IP(nomRéseau, indexRéseau, argumentRéseau, typeRéseau); break;

                case TypeRéseau.Modem: réseau = new Réseau_Modem(nomRéseau, indexRéseau, argumentRéseau, typeRéseau); break;

                case TypeRéseau.USB: réseau = new Réseau_USB(nomRéseau, indexRéseau, argumentRéseau, typeRéseau); break;

                default: réseau = new Réseau_PortSérie(nomRéseau, indexRéseau, argumentRéseau, typeRéseau); break;
            }
            return réseau;
        }
    }
}
