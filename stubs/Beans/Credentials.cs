// Stand-in for the maker's Beans library: the credentials for the regional prescription service.
namespace Beans
{
    public class Credentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Pin { get; set; }
    }
}
