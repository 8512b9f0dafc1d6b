// Stand-in for the maker's Beans library: a row of the Millewin patients table (pazienti_nos02).
namespace Beans
{
    public class pazienti_nos02
    {
        /// <summary>Codice del medico del paziente.</summary>
        public string pa_medi { get; set; }
    }
}
