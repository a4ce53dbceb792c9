// Stand-in for the maker's external-app framework library: the contract an external app (a plug-in
// DLL under the ExternalApps data folder) implements so that the client's service can start and stop it.
namespace HPExtAppFrameworkLibrary.Code.Interfaces
{
    public interface IExternalApp
    {
        string Name { get; }

        bool Start();

        bool Stop();
    }
}
