// Stand-in for the maker's Beans library: a row of the Millewin user options table (user_opzioni).
namespace Beans
{
    public class user_opzioni
    {
        public string valore { get; set; }
    }
}
