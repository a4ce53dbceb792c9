namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    public static class ProviderExtension
    {
        /// <summary>
        /// The resource that produced a provider's data: the provider and the version of its plug-in, e.g.
        /// "SystemProvider/1.2.0.0".
        /// </summary>
        public static string GetProviderResourceId(this Provider provider)
        {
            if (provider == null) return null;
            return $"{provider.Name}/{provider.GetType().Assembly.GetName().Version}";
        }
    }
}
