using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SQLite
{
    /// <summary>
    /// A query on the table of <typeparamref name="T"/> filtered by raw where-clause fragments.
    /// The package's <see cref="AsyncTableQuery{T}"/> keeps its connection and SQL private, so it
    /// cannot take a raw fragment; this query builds its SQL from the table mapping instead.
    /// </summary>
    /// <typeparam name="T">Row type of the table.</typeparam>
    public class AsyncRawTableQuery<T> where T : new()
    {
        private readonly SQLiteAsyncConnection _connection;
        private readonly RawWhereQuery _where;

        /// <summary>
        /// Creates a query on the table of <typeparamref name="T"/> that matches <paramref name="where"/>.
        /// </summary>
        /// <param name="connection">Connection that runs the query.</param>
        /// <param name="where">Filter of the query.</param>
        public AsyncRawTableQuery(SQLiteAsyncConnection connection, RawWhereQuery where)
        {
            this._connection = connection;
            this._where = where;
        }

        /// <summary>
        /// Returns a query that also matches <paramref name="where"/>: the fragment is ANDed in
        /// parentheses onto this query's filter, and its values are bound after this query's.
        /// </summary>
        /// <param name="where">Fragment to add.</param>
        public AsyncRawTableQuery<T> RawQuery(RawWhereQuery where)
        {
            return new AsyncRawTableQuery<T>(this._connection, new RawWhereQuery("(" + this._where.Where + ") AND (" + where.Where + ")", this._where.Args.Concat(where.Args).ToArray()));
        }

        /// <summary>
        /// Runs the query and returns the matching rows.
        /// </summary>
        public async Task<List<T>> ToListAsync()
        {
            TableMapping mapping = await this._connection.GetMappingAsync<T>().ConfigureAwait(false);

            return await this._connection.QueryAsync<T>("SELECT * FROM \"" + mapping.TableName + "\" WHERE " + this._where.Where, this._where.Args).ConfigureAwait(false);
        }
    }
}
