using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    /// <summary>
    /// Marks the property of a monitor's data class that is sent with the number of samples of each group.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class SampleCountAttribute : System.Attribute
    {
    }
}
