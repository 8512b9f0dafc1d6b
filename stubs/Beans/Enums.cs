// Stand-in for the maker's Beans library: names shared by the queue code.
namespace Beans
{
    public static class Enums
    {
        /// <summary>Nomi dei parametri di una riga di coda (DataExt).</summary>
        public enum QueueParameters
        {
            Progetto,
            IdTitolareAssistitoMw,
            IdIntestatarioMw
        }
    }
}
