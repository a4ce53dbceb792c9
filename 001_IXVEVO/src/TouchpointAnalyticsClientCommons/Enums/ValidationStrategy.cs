namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    /// <summary>
    /// How the server certificate of a web request is validated.
    /// </summary>
    public enum ValidationStrategy
    {
        /// <summary>The usual chain and name validation only.</summary>
        Default = 0,
        /// <summary>Also, the certificate chain must include a certificate of the pinset.</summary>
        InclusionValidation = 1
    }
}
