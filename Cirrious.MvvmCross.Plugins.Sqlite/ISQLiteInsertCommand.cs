namespace Cirrious.MvvmCross.Plugins.Sqlite
{
    /// <summary>
    /// Reusable insert command whose text is prepared once; ExecuteNonQuery takes one insert's
    /// parameter values per call.
    /// </summary>
    public interface ISQLiteInsertCommand
    {
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ISQLiteInsertCommand"/> is initialized.
        /// </summary>
        /// <value><c>true</c> if initialized; otherwise, <c>false</c>.</value>
        bool Initialized { get; set; }

        /// <summary>
        /// Gets or sets the command text.
        /// </summary>
        /// <value>The command text.</value>
        string CommandText { get; set; }

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="source">The source.</param>
        int ExecuteNonQuery(object[] source);
    }
}
