namespace Cirrious.MvvmCross.Plugins.Sqlite
{
    using System.Collections.Generic;

    /// <summary>
    /// The rows of one table, read when enumerated.
    /// </summary>
    public interface ITableQuery<T> : IEnumerable<T> where T : new()
    {
    }
}
