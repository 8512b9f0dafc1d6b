// Stand-in for the maker's MilleBridge library: the user lookup of the adapters.
namespace MilleBridge.Adapter.Interface
{
    public interface IUserAdapter<T>
    {
        T GetUserFromCF(string codiceFiscale);
        T GetUserFromId(string idStr);
    }
}
