/*
 * Seeds an in-memory SQLite database with Goods rows and UserRight grants, fills a QueryManager
 * with a search screen's values, and maps each value to a Goods column. It then prints the
 * generated SQL, its parameters and the rows found. GetConditionSQL builds the text, SetParameter
 * binds the parameters onto the same command, and Dispose runs while the connection is still open.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common;
using Torvoza.Eip.DAL;

namespace Example
{
    // A query screen's search on Goods. SQL Server is not on these machines, so an in-memory
    // SQLite connection stands in for it; Database is the Enterprise Library stand-in (stubs/).
    internal class Program
    {
        private static void Main()
        {
            // The database exists only while this connection is open, so all work stays inside
            // this block.
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                Execute(connection, "CREATE TABLE Goods (idGoods INT, Name NVARCHAR(50), Price DECIMAL(18, 2), Made DATETIME)");
                Execute(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UserRight.sql")));
                for (int i = 1; i <= 30; i++)
                {
                    // For i = 4 this gives 'Tea 4', price 9.5, made 2026-01-04. Odd ids cost 12.
                    Execute(connection, string.Format("INSERT INTO Goods VALUES ({0}, 'Tea {0}', {1}, '2026-01-{2:00} 10:00:00')", i, i % 2 == 0 ? "9.5" : "12", i));
                    // Ids 3, 6, ..., 30 are granted to U01 under the Goods right type.
                    if (i % 3 == 0)
                        Execute(connection, string.Format("INSERT INTO UserRight VALUES ('U01', {0}, '{1}')", (int)Right.RightType.Goods, i));
                }

                // What the user entered on the screen
                var picked = new DataTable();
                picked.Columns.Add("idGoods", typeof(int));
                for (int i = 2; i <= 28; i++)
                    picked.Rows.Add(i);
                var query = new QueryManager("goods");
                // Together the conditions ask for even ids made on days 5 to 24, within 2 to 28
                // and granted to U01: ids 6, 12, 18 and 24.
                query.AddCondition("Name", "Tea");
                query.AddCondition("Price", "9.5");
                query.AddCondition("MadeBegin", new DateTime(2026, 1, 5));
                query.AddCondition("MadeEnd", new DateTime(2026, 1, 24));
                query.AddCondition("idGoods", picked);
                query.AddCondition(QueryManager.ID_USER, "U01");

                // These are set before GetConditionSQL because a long id list is put in a
                // temporary table on this connection, which must be the one that runs the query.
                query.Database = new Database();
                query.Connection = connection;
                query.AddSQLCondition("Name", "Goods.Name", DbType.String);
                query.AddSQLCondition("Price", "Goods.Price", DbType.Decimal);
                query.AddSQLCondition("MadeBegin", "Goods.Made", DbType.DateTime);
                query.AddSQLCondition("MadeEnd", "Goods.Made", DbType.DateTime);
                query.AddSQLCondition("idGoods", "Goods.idGoods", DbType.Int32);
                query.AddSQLCondition(Right.RightType.Goods, QueryManager.ID_USER, "Goods.idGoods", DbType.Int32);

                using (DbCommand cmd = connection.CreateCommand())
                {
                    // WHERE 1 = 1 lets each generated condition begin with AND.
                    cmd.CommandText = "SELECT idGoods, Name, Price, Made FROM Goods WHERE 1 = 1\n" + query.GetConditionSQL();
                    query.SetParameter(cmd);
                    Console.WriteLine(cmd.CommandText);
                    foreach (DbParameter p in cmd.Parameters)
                        Console.WriteLine("@{0} ({1}) = {2}", p.ParameterName, p.DbType, p.Value);
                    Console.WriteLine("Rows found:");
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            Console.WriteLine("  {0}  {1}  {2}  {3}", reader[0], reader[1], reader[2], reader[3]);
                    }
                }
                // Drops the temporary table, so it has to run before the connection closes.
                query.Dispose();
            }
        }

        private static void Execute(DbConnection connection, string sql)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
