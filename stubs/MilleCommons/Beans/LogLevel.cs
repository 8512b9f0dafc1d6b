// Stand-in for the maker's MilleCommons library: the level names passed to the debug message log.
namespace Eu.Teltaza.MilleCommons.Beans
{
    public static class LogLevel
    {
        public const string Error = "Error";
        public const string SEVERE = "SEVERE";
    }
}
