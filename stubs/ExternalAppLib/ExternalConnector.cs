// Stand-in for the maker's external-app model library: one external app found by the client, the
// assembly it came from and the app object made from it.
using HPExtAppFrameworkLibrary.Code.Interfaces;

namespace HPAExternalAppLib.Model.ExternalConnectors
{
    public class ExternalConnector
    {
        public string Name { get; set; }

        public string AssemblyPath { get; set; }

        public IExternalApp App { get; set; }

        public override string ToString() => $"{Name} ({AssemblyPath})";
    }
}
