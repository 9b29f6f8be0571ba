using System;
using System.Threading.Tasks;

namespace SQLite
{
    /// <summary>
    /// Members the store calls on <see cref="SQLiteAsyncConnection"/> that the package names differently.
    /// </summary>
    public static class SQLiteAsyncConnectionExtensions
    {
        /// <summary>
        /// Runs <paramref name="action"/> in one transaction on the locked connection: it is
        /// committed when the action returns, and rolled back when it throws (the exception is
        /// rethrown).
        /// </summary>
        /// <param name="connection">Connection to run the transaction on.</param>
        /// <param name="action">Work to do inside the transaction.</param>
        public static Task RunInExplicitTransactionAsync(this SQLiteAsyncConnection connection, Action<SQLiteConnection> action)
        {
            return connection.RunInTransactionAsync(action);
        }
    }
}
