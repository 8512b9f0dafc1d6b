// Stand-in for the maker's Beans library: what a synchronisation lock holds.
namespace Beans
{
    public enum SyncLockType
    {
        PATIENT
    }
}
