/*
 * Copies a DataTable into a new local temporary table on an open connection so SQL can read its
 * rows, and drops that table on request. Column types come from the type map, with a text
 * fallback. The table is created first, then each row is inserted by its own parameterised
 * command. Callers keep the returned name and pass it to DropTable on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Eip.DAL
{
    /// <summary>
    /// 数据库的共用操作: 把 DataTable 放进连接上的临时表
    /// </summary>
    public static class DatabaseService
    {
        // 字段的 .NET 类型 -> SQL Server 类型, 参数的 DbType; 其他类型当作文字
        private static readonly Dictionary<Type, Tuple<string, DbType>> SqlTypes = new Dictionary<Type, Tuple<string, DbType>>
        {
            { typeof(bool), Tuple.Create("BIT", DbType.Boolean) },
            { typeof(byte), Tuple.Create("TINYINT", DbType.Byte) },
            { typeof(short), Tuple.Create("SMALLINT", DbType.Int16) },
            { typeof(int), Tuple.Create("INT", DbType.Int32) },
            { typeof(long), Tuple.Create("BIGINT", DbType.Int64) },
            { typeof(decimal), Tuple.Create("DECIMAL(38, 10)", DbType.Decimal) },
            { typeof(double), Tuple.Create("FLOAT", DbType.Double) },
            { typeof(float), Tuple.Create("REAL", DbType.Single) },
            { typeof(DateTime), Tuple.Create("DATETIME", DbType.DateTime) },
            { typeof(Guid), Tuple.Create("UNIQUEIDENTIFIER", DbType.Guid) }
        };
        /// <summary>
        /// Used for string and for any type missing from SqlTypes, so such values are bound as
        /// DbType.String.
        /// </summary>
        private static readonly Tuple<string, DbType> TextType = Tuple.Create("NVARCHAR(4000)", DbType.String);

        /// <summary>
        /// 在已打开的连接上建立本地临时表(#开头), 字段与 table 相同, 写入每一行
        /// </summary>
        /// <returns>临时表的名称</returns>
        public static string DataTableToSqlTmpTable(Database database, DbConnection connection, DataTable table)
        {
            // A # prefix makes SQL Server keep the table private to this connection. The 32 hex
            // digits of the GUID keep names from clashing.
            string tableName = "#" + Guid.NewGuid().ToString("N");
            var columns = table.Columns.Cast<DataColumn>().ToList();
            // Kept in column order, so types[i] gives both the SQL type for CREATE and the DbType
            // for @pi.
            var types = columns.Select(c => SqlTypes.ContainsKey(c.DataType) ? SqlTypes[c.DataType] : TextType).ToList();

            Execute(connection, string.Format("CREATE TABLE {0} ({1})", QuoteName(tableName),
                string.Join(", ", columns.Select((c, i) => QuoteName(c.ColumnName) + " " + types[i].Item1))));

            // Built once and reused for every row. For an int column named id it reads INSERT INTO
            // [#...] ([id]) VALUES (@p0).
            string insertSql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", QuoteName(tableName),
                string.Join(", ", columns.Select(c => QuoteName(c.ColumnName))),
                string.Join(", ", columns.Select((c, i) => "@p" + i)));
            // An empty table still leaves a created, empty temporary table.
            foreach (DataRow row in table.Rows)
            {
                using (DbCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = insertSql;
                    for (int i = 0; i < columns.Count; i++)
                        database.AddInParameter(cmd, "@p" + i, types[i].Item2, row[i]);
                    cmd.ExecuteNonQuery();
                }
            }
            return tableName;
        }

        /// <summary>
        /// 删除连接上的表
        /// </summary>
        public static void DropTable(DbConnection connection, string tableName)
        {
            Execute(connection, "DROP TABLE " + QuoteName(tableName));
        }

        private static void Execute(DbConnection connection, string sql)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static string QuoteName(string name)
        {
            // Doubling ] keeps a name inside the brackets: a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
