// Stand-in for the maker's external-app model library: the contract of an external data-processing
// connector, a plug-in (a DLL in the Plugins folder beside the Core) that the Core runs on each data run.
namespace HPAExternalAppLib.Model.ExternalConnectors
{
    public interface IExternalDataProcessingNotifier
    {
        string Name { get; }

        /// <summary>Called once per data run of the Core.</summary>
        void Execute();
    }
}
