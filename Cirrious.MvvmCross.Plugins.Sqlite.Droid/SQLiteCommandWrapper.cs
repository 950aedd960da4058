using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using SQLitePCL;

namespace Cirrious.MvvmCross.Plugins.Sqlite.Droid
{
    using System.Collections;

    public class SQLiteCommandWrapper
        : ISQLiteCommand
    {
        /// <summary>
        /// Passed as the destructor argument of every text and blob bind in BindParameter.
        /// </summary>
        internal static IntPtr NegativePointer = new IntPtr(-1);
        private readonly SQLiteConnection connection;
        /// <summary>
        /// Every Bind call is kept here in call order, and BindAll binds the list again, in that
        /// order, onto each statement that Prepare creates.
        /// </summary>
        private readonly List<Binding> bindings;
        
        public SQLiteCommandWrapper(SQLiteConnection connection, SQLiteCommand command)
        {
            this.connection = connection;
            this.bindings = new List<Binding>();
            this.SqlCommand = command;
        }

        /// <summary>
        /// One recorded parameter; a null Name marks a positional bind, and Index is filled in by
        /// BindAll for the statement being bound.
        /// </summary>
        private class Binding
        {
            public string Name { get; set; }
            public object Value { get; set; }

            public int Index { get; set; }
        }

        public SQLiteCommand SqlCommand { get; set; }

        public string CommandText
        {
            get
            {
                return this.SqlCommand.CommandText;
            }
            set
            {
                this.SqlCommand.CommandText = value;
            }
        }

        public int ExecuteNonQuery()
        {
            return this.SqlCommand.ExecuteNonQuery();
        }

        public IEnumerable<T> ExecuteDeferredQuery<T>()
        {
            return this.SqlCommand.ExecuteDeferredQuery<T>();
        }

        public List<T> ExecuteQuery<T>()
        {
            return this.SqlCommand.ExecuteQuery<T>();
        }

        /// <summary>
        /// The map must be a TableMappingWrapper; any other ITableMapping fails the cast with
        /// InvalidCastException.
        /// </summary>
        public List<T> ExecuteQuery<T>(ITableMapping map)
        {
            return this.SqlCommand.ExecuteQuery<T>(((TableMappingWrapper)map).TableMapping);
        }

        public IEnumerable<T> ExecuteDeferredQuery<T>(ITableMapping map)
        {
            return this.SqlCommand.ExecuteDeferredQuery<T>(((TableMappingWrapper)map).TableMapping);
        }

        public T ExecuteScalar<T>()
        {
            return this.SqlCommand.ExecuteScalar<T>();
        }

        /// <summary>
        /// Binds onto the wrapped command for the pass-through queries and also records the value
        /// for the table-based queries.
        /// </summary>
        public void Bind(string name, object val)
        {
            this.SqlCommand.Bind(name, val);
            this.bindings.Add(new Binding { Name = name, Value = val });
        }

        /// <summary>
        /// Positional values get their index in BindAll, counting only the unnamed bindings, so
        /// named binds between them do not shift the numbering.
        /// </summary>
        public void Bind(object val)
        {
            this.bindings.Add(new Binding { Name = null, Value = val });
            this.SqlCommand.Bind(val);
        }

        #region Reflection

        /// <summary>
        /// Builds the list by running the lazy query to the end, so the statement is finalized
        /// before this returns.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteQuery(string tableName)
        {
            return this.ExecuteDeferredQuery(tableName).ToList();
        }

        /// <summary>
        /// Runs lazily as an iterator: nothing is prepared until the first MoveNext, and the
        /// statement is finalized when the loop ends or the enumerator is disposed early. A null or
        /// empty tableName skips the declared-type lookup, so every column is typed from its
        /// storage class alone.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> ExecuteDeferredQuery(string tableName)
        {
            var dbColumns = this.GetColumns(tableName);

            var stmt = this.Prepare();
            try
            {
                // Column names are read once, before stepping, and are used as dictionary keys and
                // for the case-insensitive match against declared column names.
                var cols = new string[SQLite3.ColumnCount(stmt)];
                SQLite3.ColType[] colTypes = null;
                Type[] targetTypes = null;

                for (int i = 0; i < cols.Length; i++)
                {
                    cols[i] = SQLite3.ColumnName16(stmt, i);
                }

                // The loop stops on any step result other than Row, so reaching the end of the
                // rows ends the sequence without an exception.
                while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                {
                    var result = new Dictionary<string, object>();
                    // Each column's target CLR type is set from the first row. It is the table's
                    // declared type if recognised, otherwise the storage class of the column's
                    // first non-null value.
                    if (colTypes == null)
                    {
                        colTypes = new SQLite3.ColType[cols.Length];
                        targetTypes = new Type[cols.Length];

                        for (int i = 0; i < cols.Length; i++)
                        {
                            var colType = SQLite3.ColumnType(stmt, i);
                            Type adoNetColumnType;
                            // Both sides are upper-cased, so a result column "Price" matches a
                            // declared column "price".
                            if (!this.TryGetDbColumnType(dbColumns, cols[i].ToUpper(), out adoNetColumnType))
                            {
                                adoNetColumnType = this.GetSqliteColumnType(colType);
                            }

                            colTypes[i] = colType;
                            targetTypes[i] = adoNetColumnType;

                            var val = this.ReadCol(stmt, i, colTypes[i], targetTypes[i]);
                            result.Add(cols[i], val);
                        }                        
                    }
                    else
                    {
                        for (int i = 0; i < cols.Length; i++)
                        {
                            // Only a NULL storage class is sampled again; a non-null class, once
                            // seen, is kept for all later rows. ReadCol gets this row's own class,
                            // so a later NULL still reads as null.
                            if (colTypes[i] == SQLite3.ColType.Null)
                            {
                                // The affinity used to declare this column can be
                                // different from data type used to store the value.
                                // There are two reasons for this:
                                // 1. SQLite uses dynamic run-time typing. So
                                //    just because a column is declared to contain
                                //    a particular type doesn't mean that the data
                                //    stored in that column is of the declared type.
                                // 2. Assigning data type based on some prefixes
                                //    including "dec" and "int" in the declared type.
                                // e.g if number 1 get stored into decimalColumn (declared type "decimal(10,4)"),
                                // then 1 get stored as integer value. So 1 != 1.0000
                                colTypes[i] = SQLite3.ColumnType(stmt, i);
                                // A target of object only arises when no declared type was found
                                // and the first row was NULL. Example: for an undeclared column
                                // with NULL in row 1 and 5 in row 2, the target moves from object
                                // to int and 5 is read.
                                if (targetTypes[i] == typeof(object))
                                    targetTypes[i] = this.GetSqliteColumnType(colTypes[i]);
                            }

                            // The current row's storage class is passed, not the saved one, so a
                            // NULL in any row reads as null whatever target type is held.
                            var val = this.ReadCol(stmt, i, SQLite3.ColumnType(stmt, i), targetTypes[i]);
                            result.Add(cols[i], val);
                        }
                    }

                    // A new dictionary is built for each row, so callers may keep rows after the
                    // enumeration moves on.
                    yield return result;
                }
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        /// <summary>
        /// Prepares CommandText on the connection's own handle rather than through SqlCommand, and
        /// returns a bound statement that the caller must finalize.
        /// </summary>
        private sqlite3_stmt Prepare()
        {
            var stmt = SQLite3.Prepare2(this.connection.Handle, this.CommandText);
            try
            {
                this.BindAll(stmt);
            }
            catch
            {
                // The callers' finally is not reached yet, so a failed bind finalizes here.
                SQLite3.Finalize(stmt);
                throw;
            }
            return stmt;
        }

        private void BindAll(sqlite3_stmt stmt)
        {
            // SQLite parameter indexes start at 1. Example: Bind(a), Bind("@x", b), Bind(c) gives
            // a index 1, b the index SQLite reports for "@x", and c index 2.
            var nextIdx = 1;
            foreach (Binding b in this.bindings)
            {
                b.Index = b.Name != null ? SQLite3.BindParameterIndex(stmt, b.Name) : nextIdx++;

                BindParameter(stmt, b.Index, b.Value, this.connection.StoreDateTimeAsTicks);
            }
        }

        /// <summary>
        /// Maps a CLR value onto a SQLite bind call by its runtime type. Small integer types, bool
        /// and enums go through BindInt; UInt32 and Int64 use BindInt64 because UInt32 values can
        /// exceed Int32; Single, Double and Decimal are converted to double. A type not listed
        /// throws NotSupportedException, which Prepare turns into a finalized statement and a
        /// rethrow.
        /// </summary>
        internal static void BindParameter(sqlite3_stmt stmt, int index, object value, bool storeDateTimeAsTicks)
        {
            if (value == null)
            {
                SQLite3.BindNull(stmt, index);
            }
            else
            {
                if (value is Int32)
                {
                    SQLite3.BindInt(stmt, index, (int)value);
                }
                else if (value is String)
                {
                    SQLite3.BindText(stmt, index, (string)value, -1, NegativePointer);
                }
                else if (value is Byte || value is UInt16 || value is SByte || value is Int16)
                {
                    SQLite3.BindInt(stmt, index, Convert.ToInt32(value));
                }
                else if (value is Boolean)
                {
                    SQLite3.BindInt(stmt, index, (bool)value ? 1 : 0);
                }
                else if (value is UInt32 || value is Int64)
                {
                    SQLite3.BindInt64(stmt, index, Convert.ToInt64(value));
                }
                else if (value is Single || value is Double || value is Decimal)
                {
                    SQLite3.BindDouble(stmt, index, Convert.ToDouble(value));
                }
                else if (value is DateTime)
                {
                    // The format chosen here must match the connection's StoreDateTimeAsTicks
                    // setting, which ReadCol also uses. The text form keeps whole seconds only, so
                    // 12:00:00.750 is bound as "… 12:00:00".
                    if (storeDateTimeAsTicks)
                        SQLite3.BindInt64(stmt, index, ((DateTime)value).Ticks);
                    else
                        SQLite3.BindText(stmt, index, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss"), -1, NegativePointer);


                }
                else if (value.GetType().IsEnum)
                {
                    SQLite3.BindInt(stmt, index, Convert.ToInt32(value));
                }
                else if (value is byte[])
                {
                    // The whole array is bound, using its own length.
                    SQLite3.BindBlob(stmt, index, (byte[])value, ((byte[])value).Length, NegativePointer);
                }
                else
                {
                    throw new NotSupportedException("Cannot store type: " + value.GetType());
                }
            }
        }
        #region Handling of Datatype
        /// <summary>
        /// Looks up the declared type of a result column by upper-cased name and succeeds only when
        /// that type maps to a CLR type. A null column list, a name with no match or an empty
        /// declared type return false, so the caller falls back to the storage class.
        /// </summary>
        private bool TryGetDbColumnType(List<TableInfo> dbColumns, string columnName, out Type columnType)
        {
            var colInfo = dbColumns != null ? dbColumns.FirstOrDefault(c => c.name.ToUpper() == columnName) : null;
            var colDataType = colInfo == null ? null : colInfo.type;
            if (!string.IsNullOrEmpty(colDataType))
            {
                columnType = this.StringToColumnType(colDataType.ToLower());
                if (columnType != null)
                {
                    return true;
                }
            }

            columnType = null;
            return false;
        }

        /// <summary>
        /// Expects a lower-cased declared type. Some names must match exactly and others only need
        /// to contain a fragment: "decimal(10,4)" gives decimal and "nvarchar(50)" gives string,
        /// but "integer" or "text" gives null because neither is an exact "int" nor contains a
        /// listed fragment.
        /// </summary>
        private Type StringToColumnType(string columnTypeStr)
        {
            if (columnTypeStr == "int")
            {
                return typeof(int);
            }

            if (columnTypeStr == "tinyint")
            {
                return typeof(byte);
            }

            if (columnTypeStr == "smallint")
            {
                return typeof(short);
            }

            if (columnTypeStr == "bigint")
            {
                return typeof(long);
            }

            if ((columnTypeStr == "bit") || (columnTypeStr == "boolean"))
            {
                return typeof(bool);
            }

            if ((columnTypeStr == "datetime") || (columnTypeStr == "date"))
            {
                return typeof(DateTime);
            }

            if (columnTypeStr.Contains("decimal"))
            {
                return typeof(decimal);
            }

            if (columnTypeStr.Contains("varbinary"))
            {
                return typeof(byte[]);
            }

            if (columnTypeStr.Contains("varchar"))
            {
                return typeof(string);
            }

            return null;
        }

        /// <summary>
        /// Used when no declared type is known. Blob gives byte[]; Null gives object until a later
        /// row gives the column a non-null value.
        /// </summary>
        private Type GetSqliteColumnType(SQLite3.ColType colType)
        {
            switch (colType)
            {
                case SQLite3.ColType.Text:
                    return typeof(string);
                case SQLite3.ColType.Integer:
                    return typeof(int);
                case SQLite3.ColType.Float:
                    return typeof(double);
                case SQLite3.ColType.Blob:
                    return typeof(byte[]);
                default:
                    return typeof(object);
            }
        }
        #endregion

        /// <summary>
        /// Works like ExecuteDeferredQuery but writes each row's values by column position into
        /// reusedCollection and yields that same array every time. Callers must copy what they need
        /// before advancing, and the array must hold at least as many elements as the result has
        /// columns, or an IndexOutOfRangeException is thrown.
        /// </summary>
        public IEnumerable<object[]> ExecuteDeferredQueryWithReusableResultCollection(string tableName, object[] reusedCollection)
        {
            var dbColumns = this.GetColumns(tableName);
            var stmt = this.Prepare();
            try
            {
                var cols = new string[SQLite3.ColumnCount(stmt)];
                SQLite3.ColType[] colTypes = null;
                Type[] targetTypes = null;

                for (int i = 0; i < cols.Length; i++)
                {
                    cols[i] = SQLite3.ColumnName16(stmt, i);
                }

                while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                {
                    if (colTypes == null)
                    {
                        colTypes = new SQLite3.ColType[cols.Length];
                        targetTypes = new Type[cols.Length];

                        for (int i = 0; i < cols.Length; i++)
                        {
                            var colType = SQLite3.ColumnType(stmt, i);
                            Type adoNetColumnType;
                            if (!this.TryGetDbColumnType(dbColumns, cols[i].ToUpper(), out adoNetColumnType))
                            {
                                adoNetColumnType = this.GetSqliteColumnType(colType);
                            }

                            colTypes[i] = colType;
                            targetTypes[i] = adoNetColumnType;

                            reusedCollection[i] = this.ReadCol(stmt, i, colTypes[i], targetTypes[i]);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < cols.Length; i++)
                        {
                            // As in ExecuteDeferredQuery, only a column whose saved storage class
                            // is still NULL is sampled again on later rows.
                            if (colTypes[i] == SQLite3.ColType.Null)
                            {
                                // The affinity used to declare this column can be
                                // different from data type used to store the value.
                                // There are two reasons for this:
                                // 1. SQLite uses dynamic run-time typing. So
                                //    just because a column is declared to contain
                                //    a particular type doesn't mean that the data
                                //    stored in that column is of the declared type.
                                // 2. Assigning data type based on some prefixes
                                //    including "dec" and "int" in the declared type.
                                // e.g if number 1 get stored into decimalColumn (declared type "decimal(10,4)"),
                                // then 1 get stored as integer value. So 1 != 1.0000
                                colTypes[i] = SQLite3.ColumnType(stmt, i);
                                if (targetTypes[i] == typeof(object))
                                    targetTypes[i] = this.GetSqliteColumnType(colTypes[i]);
                            }

                            reusedCollection[i] = this.ReadCol(stmt, i, SQLite3.ColumnType(stmt, i), targetTypes[i]);
                        }
                    }

                    // The yielded reference is always the caller's array, so all yielded items are
                    // the same object.
                    yield return reusedCollection;
                }
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        private List<TableInfo> GetColumns(string tableName)
        {
            if (!string.IsNullOrEmpty(tableName))
            {
                var query = "pragma table_info(\"" + tableName.Replace("\"", "\"\"") + "\")";
                return this.connection.Query<TableInfo>(query);
            }

            return null;
        }

        #region Assistant classes
        public class TableInfo
        {
            public int cid { get; set; }

            public string name { get; set; }

            public string type { get; set; }

            public int notnull { get; set; }

            public string dflt_value { get; set; }

            public int pk { get; set; }
        }
        #endregion

        /// <summary>
        /// Reads one column as clrType. A NULL storage class returns null before clrType is looked
        /// at, so every branch below deals with a non-null value.
        /// </summary>
        private object ReadCol(sqlite3_stmt stmt, int index, SQLite3.ColType type, Type clrType)
        {
            if (type == SQLite3.ColType.Null)
            {
                return null;
            }

            if (clrType == typeof(String))
            {
                return SQLite3.ColumnString(stmt, index);
            }
            else if (clrType == typeof(Int32))
            {
                return SQLite3.ColumnInt(stmt, index);
            }
            else if (clrType == typeof(Boolean))
            {
                // Only the stored value 1 reads as true; 0, 2 or -1 all read as false.
                return SQLite3.ColumnInt(stmt, index) == 1;
            }
            else if (clrType == typeof(double))
            {
                return SQLite3.ColumnDouble(stmt, index);
            }
            else if (clrType == typeof(float))
            {
                return (float)SQLite3.ColumnDouble(stmt, index);
            }
            else if (clrType == typeof(DateTime))
            {
                // Reading must follow the same StoreDateTimeAsTicks setting that BindParameter
                // used when writing, or the value is read in the wrong form.
                if (this.connection.StoreDateTimeAsTicks)
                {
                    return new DateTime(SQLite3.ColumnInt64(stmt, index));
                }
                else
                {
                    var text = SQLite3.ColumnString(stmt, index);
                    if (!string.IsNullOrEmpty(text))
                        return DateTime.Parse(text);
                    else
                        return null;
                }
            }
            else if (clrType.IsEnum)
            {
                // An enum target yields the plain int value, not a value of the enum type.
                return SQLite3.ColumnInt(stmt, index);
            }
            else if (clrType == typeof(Int64))
            {
                return SQLite3.ColumnInt64(stmt, index);
            }
            else if (clrType == typeof(UInt32))
            {
                // Read as 64-bit and then narrowed, so a stored value up to 4294967295 comes back
                // intact.
                return (uint)SQLite3.ColumnInt64(stmt, index);
            }
            else if (clrType == typeof(decimal))
            {
                // Read as double and then converted, so the decimal holds only what the double
                // carried.
                return (decimal)SQLite3.ColumnDouble(stmt, index);
            }
            else if (clrType == typeof(Byte))
            {
                return (byte)SQLite3.ColumnInt(stmt, index);
            }
            else if (clrType == typeof(UInt16))
            {
                return (ushort)SQLite3.ColumnInt(stmt, index);
            }
            else if (clrType == typeof(Int16))
            {
                return (short)SQLite3.ColumnInt(stmt, index);
            }
            else if (clrType == typeof(sbyte))
            {
                return (sbyte)SQLite3.ColumnInt(stmt, index);
            }
            else if (clrType == typeof(byte[]))
            {
                return SQLite3.ColumnByteArray(stmt, index);
            }
            else
            {
                throw new NotSupportedException("Don't know how to read " + clrType);
            }
        }
        #endregion
    }
}
