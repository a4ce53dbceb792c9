// Stand-in for the maker's FusionManagedWrapper catalog methods. The Core only imports this
// class (using static), so it has no members.
namespace FusionManagedWrapper
{
    public static class NativeCatalogMethods
    {
    }
}
