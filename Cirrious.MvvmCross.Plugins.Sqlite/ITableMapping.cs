namespace Cirrious.MvvmCross.Plugins.Sqlite
{
    /// <summary>
    /// A table mapping handed to the connection's and command's mapped queries.
    /// </summary>
    public interface ITableMapping
    {
    }
}
