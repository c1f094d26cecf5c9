/*
 * Runs SQL through sqlite-net's low-level SQLite3 calls and maps each result row through a
 * caller-given function. Each Row holds the column values by name, and typed getters read them.
 * The statement is prepared, bound, stepped and always finalized inside Select.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Bradano.Meps.Jwpub.Database
{
    /// <summary>
    /// One result row, by column name.
    /// </summary>
    internal sealed class Row
    {
        /// <summary>
        /// Column lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Narrows the long with a plain cast.
        /// </summary>
        public int Int(string column) => (int)Long(column);
        /// <summary>
        /// Throws KeyNotFoundException for a missing column; a NULL value converts to 0.
        /// </summary>
        public long Long(string column) => Convert.ToInt64(_values[column]);
        /// <summary>
        /// Null for a missing column or a NULL value.
        /// </summary>
        public int? IntOrNull(string column) => _values.TryGetValue(column, out var value) && value != null ? Convert.ToInt32(value) : (int?)null;
        /// <summary>
        /// Null for a missing column, a NULL value or a value that is not a string.
        /// </summary>
        public string Text(string column) => _values.TryGetValue(column, out var value) ? value as string : null;

        /// <summary>
        /// Runs a query whose parameters are bound from args (int, long, string or null) and maps
        /// each row.
        /// </summary>
        internal static List<T> Select<T>(SQLiteConnection db, Func<Row, T> map, string sql, params object[] args)
        {
            var stmt = SQLite3.Prepare2(db.Handle, sql);
            try
            {
                // SQLite parameter indexes are 1-based, so args[0] binds to parameter 1.
                for (var i = 0; i < args.Length; i++)
                {
                    // The switch result is discarded; it exists only to pick the bind call for
                    // each type.
                    _ = args[i] switch
                    {
                        null => SQLite3.BindNull(stmt, i + 1),
                        string text => SQLite3.BindText(stmt, i + 1, text, -1, new IntPtr(-1)),
                        var number => SQLite3.BindInt64(stmt, i + 1, Convert.ToInt64(number)),
                    };
                }
                var rows = new List<T>();
                // Stepping stops at the first result other than Row.
                while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                {
                    var row = new Row();
                    for (var column = 0; column < SQLite3.ColumnCount(stmt); column++)
                    {
                        // Integer columns read as long, float as double and text as string; any
                        // other type, such as blob or NULL, reads as null.
                        row._values[SQLite3.ColumnName16(stmt, column)] = SQLite3.ColumnType(stmt, column) switch
                        {
                            SQLite3.ColType.Integer => SQLite3.ColumnInt64(stmt, column),
                            SQLite3.ColType.Float => SQLite3.ColumnDouble(stmt, column),
                            SQLite3.ColType.Text => SQLite3.ColumnString(stmt, column),
                            _ => null,
                        };
                    }
                    // The map runs while the statement is still open, one new Row per result row.
                    rows.Add(map(row));
                }
                return rows;
            }
            finally
            {
                // Finalizes even when binding or the map throws.
                SQLite3.Finalize(stmt);
            }
        }
    }
}
