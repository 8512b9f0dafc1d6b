// Stand-in for the maker's MilleCommons library: conversions of option values.
namespace Eu.Teltaza.MilleCommons.Beans.Beans
{
    public static class GenericExtensionMethods
    {
        /// <summary>
        /// Valore logico di un'opzione scritta come testo: "si", "sì", "s", "yes", "y", "true", "1"
        /// (senza badare a maiuscole e spazi) sono veri, tutto il resto (anche null) è falso.
        /// </summary>
        public static bool StringToLogic(this string self)
        {
            switch ((self ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "si":
                case "sì":
                case "s":
                case "yes":
                case "y":
                case "true":
                case "1":
                    return true;
                default:
                    return false;
            }
        }
    }
}
