/*
 * Builds the Centrale subclass that matches a TypeCentrale value, each one bound to the given
 * network, address and number. A type without a case gives null, so callers such as
 * Réseau.AjouterCentrale receive null rather than an exception.
 */
namespace Communication
{
    public class CentraleProvider
    {
        /// <summary>
        /// Private, so no instance is ever created and only the static factory is used.
        /// </summary>
        private CentraleProvider(){  }

        /// <summary>
        /// Each constructor gets the same three arguments, and any exception one throws, such as
        /// from reading its configuration file, reaches the caller.
        /// </summary>
        public static Centrale GetCentrale(TypeCentrale typeCentrale, Réseau réseau, int adresseCentrale, int numéroCentrale)
        {
            Centrale centrale = null;

            switch (typeCentrale)
            {
                case TypeCentrale.C1P2FX: centrale = new Centrale_C1P2FX(réseau, adresseCentrale, numéroCentrale); break;
                    //Centrale C4 Plus FX
                case TypeCentrale.C4PlusFX: centrale = new Centrale_C4PlusFX(réseau, adresseCentrale, numéroCentrale); break;
                    //Centrale C4 Plus I/O
                case TypeCentrale.C4PlusIO: centrale = new Centrale_C4PlusIO(réseau, adresseCentrale, numéroCentrale); break;
                    //Centrale C4 Plus
                case TypeCentrale.C4Plus: centrale = new Centrale_C4Plus(réseau, adresseCentrale, numéroCentrale); break;
                    //Centrale C4 Plus Bio
                case TypeCentrale.C4PlusBio: centrale = new Centrale_C4PlusBio(réseau, adresseCentrale, numéroCentrale); break;
                case TypeCentrale.C4PlusFX4_0: centrale = new Centrale_C4PlusFX4_0(réseau, adresseCentrale, numéroCentrale); break;
                case TypeCentrale.C1BioVein: centrale = new Centrale_BioVein(réseau, adresseCentrale, numéroCentrale); break;
                    //Centrale Genius
                case TypeCentrale.Genius: centrale = new Centrale_Genius(réseau, adresseCentrale, numéroCentrale); break;
                    //Centrale Nulle
                default: centrale = null; break;
            }

            return centrale;
        }
    }
}
