/*
 * Scopes a transaction on an ISQLiteConnection: the constructor begins it, Commit commits it, and
 * Dispose rolls it back unless Commit ran first, so a using block undoes the work if it exits
 * early.
 */
namespace Cirrious.MvvmCross.Plugins.Sqlite
{
    using System;

    public class SqlTransaction : IDisposable
    {
        private ISQLiteConnection connection;
        /// <summary>
        /// Set only by Commit; Dispose reads it to skip the rollback.
        /// </summary>
        private bool commited = false;

        public SqlTransaction(ISQLiteConnection connection)
        {
            this.connection = connection;
            connection.BeginTransaction();
        }

        public ISQLiteConnection Connection
        {
            get
            {
                return connection;
            }
        }

        public void Commit()
        {
            connection.Commit();
            commited = true;
        }

        public void Rollback()
        {
            connection.Rollback();
        }

        public void Dispose()
        {
            if (!commited)
                Rollback();
        }
    }
}
