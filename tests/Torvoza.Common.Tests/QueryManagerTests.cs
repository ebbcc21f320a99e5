/*
 * Exercises QueryManager from condition entry to SQL. Each test adds condition values and maps IDs
 * to columns, DbTypes and optional operators. It then checks the generated WHERE lines, the
 * collected parameters, or the ids a query returns on an in-memory Goods table. Helpers build
 * single-column lists, seed Goods and UserRight, count rows, and run a query the way callers do,
 * with GetConditionSQL first and SetParameter after. Other tests cover passing condition sets
 * between managers, reading values back, and inputs that add no condition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common;
using Torvoza.Eip.DAL;
using Xunit;

namespace Torvoza.Common.Tests
{
    // SQL Server is not on these machines: the SQL runs on in-memory SQLite, and the ISNULL parts,
    // which SQLite does not take, are checked as text.
    public class QueryManagerTests
    {
        // Typed data: subclasses are taken as a table and a set too
        private class GoodsTable : DataTable { }
        private class GoodsSet : DataSet { }

        private static string[] Lines(string sql)
        {
            // Splitting on both \r and \n and dropping empties compares each condition line
            // whatever newline GetConditionSQL uses. An empty string gives an empty array.
            return sql.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Builds one column named id of the given type, with rows in the order given. With no
        /// values it gives an empty list.
        /// </summary>
        private static DataTable List(Type type, params object[] values)
        {
            var table = new DataTable();
            table.Columns.Add("id", type);
            foreach (var value in values)
                table.Rows.Add(value);
            return table;
        }

        // Goods 1..30, Tea n, price 10 for even ids and 20 for odd ones
        private static SqliteConnection OpenGoods()
        {
            // An in-memory database lives only as long as this connection, so each test opens its
            // own and disposes it.
            var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            Execute(connection, "CREATE TABLE Goods (idGoods INT, Name NVARCHAR(50), Price DECIMAL(18, 2))");
            // UserRight.sql must sit in the test output folder.
            Execute(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UserRight.sql")));
            for (int i = 1; i <= 30; i++)
                Execute(connection, string.Format("INSERT INTO Goods VALUES ({0}, 'Tea {0}', {1})", i, i % 2 == 0 ? 10 : 20));
            return connection;
        }

        private static void Execute(DbConnection connection, string sql)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
        /// </summary>
        private static long Count(DbConnection connection, string sql)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                return (long)cmd.ExecuteScalar();
            }
        }

        // Runs the conditions on Goods as a caller does and returns the ids found
        private static List<int> Select(QueryManager qm, DbConnection connection)
        {
            var ids = new List<int>();
            using (var cmd = connection.CreateCommand())
            {
                // ORDER BY makes the id list comparable with an ordered expectation.
                cmd.CommandText = "SELECT idGoods FROM Goods WHERE 1 = 1\n" + qm.GetConditionSQL() + " ORDER BY idGoods";
                qm.SetParameter(cmd);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        ids.Add(reader.GetInt32(0));
            }
            return ids;
        }

        [Fact]
        public void OneValueConditionsGiveSqlAndParameters()
        {
            var qm = new QueryManager();
            qm.AddCondition("Name", "Tea");
            qm.AddCondition("Price", 12.5m);
            qm.AddCondition("MadeBegin", new DateTime(2026, 1, 1));
            qm.AddCondition("MadeEnd", new DateTime(2026, 1, 31));
            qm.AddCondition("Active", "√");
            qm.AddSQLCondition("Name", "G.Name", DbType.String);
            qm.AddSQLCondition("Price", "G.Price", DbType.Decimal);
            qm.AddSQLCondition("MadeBegin", "G.Made", DbType.DateTime);
            qm.AddSQLCondition("MadeEnd", "G.Made", DbType.DateTime);
            qm.AddSQLCondition("Active", "G.Active", DbType.Boolean);

            // Parameter names are the IDs in lower case. The operator follows the DbType or, for
            // MadeBegin and MadeEnd, the ID's ending.
            Assert.Equal(new[] {
                "   AND G.Name LIKE @name",
                "   AND G.Price = @price",
                "   AND G.Made >= @madebegin",
                "   AND G.Made <= @madeend",
                "   AND ISNULL(G.Active,0) = @active" }, Lines(qm.GetConditionSQL()));
            Assert.Equal(new[] { "name", "price", "madebegin", "madeend", "active" }, qm.Parameters.Select(p => p.Name));
            Assert.Equal(new[] { DbType.String, DbType.Decimal, DbType.DateTime, DbType.DateTime, DbType.Boolean }, qm.Parameters.Select(p => p.DbType));
            // Every value is text. Name is wrapped in %, the end date moves to 23:59:59.997 (the
            // last datetime tick before midnight on SQL Server), and √ becomes true.
            Assert.Equal(new object[] { "%Tea%", "12.5", "2026-01-01 00:00:00", "2026-01-31 23:59:59.997", "true" }, qm.Parameters.Select(p => p.Value));
        }

        [Fact]
        public void ListOfFewValuesGivesInList()
        {
            var qm = new QueryManager();
            qm.AddCondition("idGoods", List(typeof(string), "A1", "O'B"));
            qm.AddSQLCondition("idGoods", "G.idGoods", DbType.String);

            // Short lists are written inline with quotes and ' doubled, so no parameter is added.
            Assert.Equal(new[] { "   AND G.idGoods IN ('A1', 'O''B')" }, Lines(qm.GetConditionSQL()));
            Assert.Empty(qm.Parameters);
        }

        [Fact]
        public void ListOfMoreThan20ValuesGoesThroughTemporaryTable()
        {
            using (var connection = OpenGoods())
            {
                var qm = new QueryManager { Database = new Database(), Connection = connection };
                // Range(5, 21) gives ids 5 to 25, which is 21 values, so the list goes to a
                // temporary table on the connection.
                qm.AddCondition("idGoods", List(typeof(int), Enumerable.Range(5, 21).Cast<object>().ToArray()));
                qm.AddSQLCondition("idGoods", "Goods.idGoods", DbType.Int32);

                Assert.Equal(Enumerable.Range(5, 21), Select(qm, connection));
                Assert.Empty(qm.Parameters);
                // SQLite treats a # name as an ordinary table, so it shows up in sqlite_master.
                // Dispose must drop it.
                Assert.Equal(1, Count(connection, "SELECT COUNT(*) FROM sqlite_master WHERE name LIKE '#%'"));
                qm.Dispose();
                Assert.Equal(0, Count(connection, "SELECT COUNT(*) FROM sqlite_master WHERE name LIKE '#%'"));
            }
        }

        [Fact]
        public void RightsConditionKeepsOnlyTheUsersRows()
        {
            using (var connection = OpenGoods())
            {
                // O'Neil holds Goods ids 2 and 4 plus a type 3 grant for 6, and U02 holds 8. Only
                // 2 and 4 should survive the type and user filters.
                Execute(connection, "INSERT INTO UserRight VALUES ('O''Neil', 1, '2'), ('O''Neil', 1, '4'), ('O''Neil', 3, '6'), ('U02', 1, '8')");
                var qm = new QueryManager("goods") { Database = new Database(), Connection = connection };
                qm.AddCondition(QueryManager.ID_USER, "O'Neil");
                qm.AddSQLCondition(Right.RightType.Goods, QueryManager.ID_USER, "Goods.idGoods", DbType.Int32);

                Assert.Equal(new[] { 2, 4 }, Select(qm, connection));
                // The user number, with its quote doubled, is part of the SQL text rather than a
                // parameter.
                Assert.Empty(qm.Parameters);
            }
        }

        [Fact]
        public void SetParameterBindsParametersOntoTheCommandThatRuns()
        {
            using (var connection = OpenGoods())
            {
                var qm = new QueryManager { Database = new Database(), Connection = connection };
                qm.AddCondition("Name", "Tea 1");
                qm.AddCondition("Price", "20");
                qm.AddSQLCondition("Name", "Name", DbType.String);
                qm.AddSQLCondition("Price", "Price", DbType.Decimal);
                using (var cmd = connection.CreateCommand())
                {
                    // The result is discarded, but the call comes before SetParameter, as in
                    // Select.
                    qm.GetConditionSQL();
                    qm.SetParameter(cmd);
                    // Names carry no @, and Price stays the text 20, bound as Decimal.
                    Assert.Equal(new[] { "name:String:%Tea 1%", "price:Decimal:20" },
                        cmd.Parameters.Cast<DbParameter>().Select(p => p.ParameterName + ":" + p.DbType + ":" + p.Value));
                }
                // %Tea 1% matches 1 and 10 to 19, and price 20 keeps only odd ids: 1, 11, 13, 15,
                // 17, 19.
                Assert.Equal(new[] { 1, 11, 13, 15, 17, 19 }, Select(qm, connection));
            }
        }

        [Fact]
        public void ConditionSetsAreNestedHandedOnAndCleared()
        {
            var qm = new QueryManager("goods");
            var nested = new GoodsSet();
            nested.Tables.Add(List(typeof(string), "T1"));
            // The table is named after the manager's name and the lower-case ID, the name the next
            // assert looks for in QueryCondition.
            nested.Tables[0].TableName = "__goods__$idtype$";
            qm.AddCondition("idType", "Type", nested, "tea");
            qm.AddSQLCondition("idType", "G.idType", DbType.String, "=");
            Assert.Equal(new[] { "   AND G.idType = @idtype" }, Lines(qm.GetConditionSQL()));
            Assert.True(qm.QueryCondition.Tables.Contains("__goods__$idtype$"));

            Assert.True(QueryManager.ContainsConditionTable(qm.QueryCondition, "goods"));
            // A copy of the condition set starts the new manager with idType already in it. Adding
            // Name therefore makes two conditions, and the data tea is read back.
            var received = new QueryManager(qm.QueryCondition.Copy(), "goods");
            received.AddCondition("Name", "Tea");
            Assert.Equal(2, received.ConditionCount);
            Assert.Equal("tea", received.GetDataByID("idType"));

            var data = new DataSet();
            // A hand-built set needs a table named CONDITION_TABLENAME_DEFAULT with ID, Caption
            // and Data columns and an int ConditionType column. Its row is kept and looked up
            // without regard to case.
            var table = data.Tables.Add(QueryManager.CONDITION_TABLENAME_DEFAULT);
            foreach (var column in new[] { "ID", "Caption", "Data" })
                table.Columns.Add(column);
            table.Columns.Add("ConditionType", typeof(int));
            table.Rows.Add("name", "", "Tea", 0);
            var plain = new QueryManager(data);
            plain.AddCondition("Price", "10");
            Assert.Equal(2, plain.ConditionCount);
            Assert.Equal("Tea", plain.GetDataByID("Name"));

            qm.Clear();
            // Clear removes the nested table, leaving one, and the manager can then be reused for
            // a fresh condition.
            Assert.Single(qm.QueryCondition.Tables);
            qm.AddCondition("idType", "T2");
            qm.AddSQLCondition("idType", "G.idType", DbType.String, "=");
            Assert.Equal(new[] { "   AND G.idType = @idtype" }, Lines(qm.GetConditionSQL()));
            Assert.Equal("T2", qm.Parameters.Single().Value);
        }

        [Fact]
        public void ConditionsAreReadBack()
        {
            var qm = new QueryManager();
            qm.AddCondition("Name", "Tea");
            qm.AddCondition("Active", "是");
            qm.AddCondition("Deleted", "0");
            qm.AddCondition("Checked", true);
            qm.AddCondition("idGoods", List(typeof(int), 1, 2));

            // Lookups ignore case. A missing ID gives an empty string and type Default, and a list
            // is of type Many.
            Assert.Equal("Tea", qm.GetDataByID("NAME"));
            Assert.Equal("", qm.GetDataByID("Missing"));
            Assert.Equal(QueryManager.ConditionType.Many, qm.GetConditionTypeByID("idGoods"));
            Assert.Equal(QueryManager.ConditionType.Default, qm.GetConditionTypeByID("Missing"));
            // 是 and the boolean true read as true, while 0 reads as false.
            Assert.True(qm.GetBooleanDataByID("Active"));
            Assert.True(qm.GetBooleanDataByID("Checked"));
            Assert.False(qm.GetBooleanDataByID("Deleted"));
            Assert.True(qm.ExistsByID("idgoods"));
            Assert.False(qm.ExistsByID("Missing"));
            // The list counts as one of the five conditions.
            Assert.Equal(5, qm.ConditionCount);
        }

        /// <summary>
        /// Each row gives ID, condition type, DbType, operator, value, expected SQL line and
        /// expected parameter value. An explicit operator wins, and Equal keeps = even for 12%,
        /// while EqualSmart uses LIKE for %12. The [空] marker tests for null or empty, and
        /// Customize writes AND 1 = 1. A MadeEnd value with a time keeps that time, and boolean
        /// text maps to true or false.
        /// </summary>
        [Theory]
        [InlineData("F", QueryManager.ConditionType.Default, DbType.Guid, "", "12", "   AND F = @f", "12")]
        [InlineData("F", QueryManager.ConditionType.Default, DbType.Int32, ">", "12", "   AND F > @f", "12")]
        [InlineData("F", QueryManager.ConditionType.Equal, DbType.String, "", "12%", "   AND F = @f", "12%")]
        [InlineData("F", QueryManager.ConditionType.Equal, DbType.String, "", " [空] ", "   AND ISNULL(F, '') = ''", " [空] ")]
        [InlineData("F", QueryManager.ConditionType.EqualSmart, DbType.String, "", "12", "   AND F = @f", "12")]
        [InlineData("F", QueryManager.ConditionType.EqualSmart, DbType.String, "", " [空] ", "   AND ISNULL(F, '') = ''", " [空] ")]
        [InlineData("F", QueryManager.ConditionType.EqualSmart, DbType.String, "", "%12", "   AND F LIKE @f", "%12")]
        [InlineData("F", QueryManager.ConditionType.Customize, DbType.String, "", "12", " AND 1 = 1", "12")]
        [InlineData("F", QueryManager.ConditionType.Customize, DbType.DateTime, "", "2026-01-31 10:30:00", " AND 1 = 1", "2026-01-31 10:30:00")]
        [InlineData("F", QueryManager.ConditionType.Equal, DbType.DateTime, "", "2026-01-31 10:30:00", "   AND F = @f", "2026-01-31 10:30:00")]
        [InlineData("MadeEnd", QueryManager.ConditionType.Default, DbType.DateTime, "", "2026-01-31 10:30:00", "   AND F <= @madeend", "2026-01-31 10:30:00")]
        [InlineData("F", QueryManager.ConditionType.Default, DbType.Boolean, "", "1", "   AND ISNULL(F,0) = @f", "true")]
        [InlineData("F", QueryManager.ConditionType.Default, DbType.Boolean, "", "是", "   AND ISNULL(F,0) = @f", "true")]
        [InlineData("F", QueryManager.ConditionType.Default, DbType.Boolean, "", "×", "   AND ISNULL(F,0) = @f", "false")]
        [InlineData("F", QueryManager.ConditionType.Default, DbType.Boolean, "", "否", "   AND ISNULL(F,0) = @f", "false")]
        public void OneValueRules(string id, QueryManager.ConditionType type, DbType dbType, string operatorCode, string data, string sql, string value)
        {
            var qm = new QueryManager();
            qm.AddCondition(id, data, type);
            // An empty operator code leaves the choice to the condition type and DbType.
            qm.AddSQLCondition(id, "F", dbType, operatorCode);

            Assert.Equal(new[] { sql }, Lines(qm.GetConditionSQL()));
            // One parameter is still collected even when the SQL does not use it, as with [空] or
            // Customize.
            Assert.Equal(value, qm.Parameters.Single().Value);
        }

        [Fact]
        public void ListRules()
        {
            var qm = new QueryManager();
            // This is 21 values plus the [空] marker, with no connection set. The test expects all
            // 21 inline and the marker as an OR ISNULL branch.
            var values = Enumerable.Range(1, 21).Select(i => (object)("A" + i)).ToList();
            values.Add(" [空] ");
            qm.AddCondition("Marked", List(typeof(string), values.ToArray()));
            // A one-row list turns into an Equal condition with a single parameter, 7.
            qm.AddCondition("Single", List(typeof(int), 7));
            var typed = new GoodsTable();
            typed.Columns.Add("id");
            typed.Rows.Add("T1");
            typed.Rows.Add("T2");
            // Cast to object so the object overload receives it. A DataTable subclass is still
            // read as a list.
            qm.AddCondition("Typed", (object)typed);
            qm.AddSQLCondition("Marked", "M", DbType.String);
            qm.AddSQLCondition("Single", "S", DbType.Int32);
            qm.AddSQLCondition("Typed", "T", DbType.String);

            string inList = string.Join(", ", Enumerable.Range(1, 21).Select(i => "'A" + i + "'"));
            Assert.Equal(new[] {
                "   AND (M IN (" + inList + ") OR ISNULL(M, '') = '')",
                "   AND S = @single",
                "   AND T IN ('T1', 'T2')" }, Lines(qm.GetConditionSQL()));
            Assert.Equal(QueryManager.ConditionType.Equal, qm.GetConditionTypeByID("Single"));
            Assert.Equal("7", qm.Parameters.Single().Value);
        }

        [Fact]
        public void MissingValuesAddNoCondition()
        {
            var qm = new QueryManager();
            // Null, blank and empty-list values each leave the manager with no condition and no
            // SQL.
            qm.AddCondition("Name", "", (string)null);
            qm.AddCondition("Code", "  ");
            qm.AddCondition("Price", (object)null);
            qm.AddCondition("idGoods", List(typeof(int)));

            Assert.Equal(0, qm.ConditionCount);
            Assert.Equal("", qm.GetConditionSQL());
        }
    }
}
