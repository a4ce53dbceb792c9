namespace IXVEVO.TouchpointAnalyticsClient.Commons.Database
{
    /// <summary>
    /// A row model of a local database table: a class with a <see cref="SQLiteDataTable"/> attribute whose
    /// properties are the row's columns.
    /// </summary>
    public interface IAbsDataModel
    {
    }
}
