using System;
using HPAExternalAppLib.Model.ExternalConnectors;

namespace IXVEVO.TouchpointAnalyticsClient.Core.PluginCommunication
{
    /// <summary>
    /// An external data-processing plug-in made ready to run: its name, its class and the object made of it.
    /// </summary>
    public class ExternalDataProcessingActivatorsType
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        public IExternalDataProcessingNotifier TypeObject { get; set; }
    }
}
