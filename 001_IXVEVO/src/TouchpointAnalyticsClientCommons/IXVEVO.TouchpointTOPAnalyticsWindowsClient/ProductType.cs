namespace IXVEVO.TouchpointTOPAnalyticsWindowsClient
{
    /// <summary>
    /// The bitness of a process's executable.
    /// </summary>
    public enum ProductType
    {
        PtProductType32Bit,
        PtProductType64Bit
    }
}
