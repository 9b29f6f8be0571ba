/*
 * Holds a per-type integer map that only this assembly can construct; outside callers can read it
 * but not replace it.
 */
using System;
using System.Collections.Generic;

namespace SQLite
{
    public class CreateTablesResult
    {
        public Dictionary<System.Type, int> Results { get; private set; }

        internal CreateTablesResult ()
        {
            Results = new Dictionary<System.Type, int>();
        }
    }
}
