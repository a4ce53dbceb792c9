using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChangeTrigger
{
    /// <summary>
    /// A provider that can be collected on change: its name and the database model (a type with a
    /// <see cref="Database.SQLiteDataTable"/> attribute) its records are saved in.
    /// </summary>
    public interface IOnChangeTriggerDataCollection
    {
        string Name { get; }

        Type DataTable { get; }
    }
}
