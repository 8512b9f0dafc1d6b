// Stand-in for the maker's MilleCommons resources: the private signing key is the maker's and is not shipped.
namespace Eu.Teltaza.MilleCommons.Resources.Properties
{
    public static class Resources
    {
        /// <summary>
        /// Chiave privata PEM con cui si firmano le chiamate al motore degli algoritmi medici. È della casa e non
        /// è disponibile: resta vuota, così il caricamento della chiave fallisce e la firma non si può fare.
        /// </summary>
        public static byte[] private_key
        {
            get { return new byte[0]; }
        }
    }
}
