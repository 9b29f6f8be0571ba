namespace SQLite
{
    /// <summary>
    /// A raw SQL where-clause fragment and the values of its "?" placeholders, in order.
    /// </summary>
    public class RawWhereQuery
    {
        /// <summary>
        /// Creates the fragment; null values mean the fragment has no placeholders.
        /// </summary>
        /// <param name="where">Where-clause fragment, without the WHERE keyword.</param>
        /// <param name="args">Values bound to the placeholders of the fragment, in order.</param>
        public RawWhereQuery(string where, object[] args)
        {
            this.Where = where;
            this.Args = args ?? new object[0];
        }

        /// <summary>
        /// Where-clause fragment, without the WHERE keyword.
        /// </summary>
        public string Where { get; }

        /// <summary>
        /// Values bound to the placeholders of the fragment, in order.
        /// </summary>
        public object[] Args { get; }
    }
}
