/*
 * Collects a user's search values in an in-memory DataSet and turns them into an "AND ..." SQL
 * fragment with matching command parameters. Callers first store values with AddCondition, which
 * writes one row per lower-cased id into the condition table (ID is its primary key) and puts
 * multi-value lists into extra tables named by GetDataTableNameByID. AddSQLCondition then binds an
 * id to a column and an operator, or to prebuilt IN / EXISTS SQL for lists (using a temporary
 * database table past 20 values), and registers a Condition under that id. GetConditionSQL walks
 * the condition rows in the order they were added and writes a line only for ids that have both a
 * value and a registered Condition, refilling Parameters, which SetParameter then adds to a
 * DbCommand. Dispose drops the temporary tables named by registered Conditions and releases the
 * DataSet; Clear empties rows and registrations so the object can be reused.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.VisualBasic;
using Torvoza.Core;
using System.Data.Common;
using Torvoza.Eip.DAL;

namespace Torvoza.Common
{
    /// <summary>
    /// 记录查询的类
    /// - 由简单的几行SQL语法组合出需要的查询语句
    /// - 用户自定义几个字段查询条件后,就可以根据这几项进行(AND)查询
    /// 1.id(dataset): 查询管理工作表
    /// 2.caption(dataset): 记录条件的Caption, 设计时可视情况需要(自动产生表头文字等), 可能会有多个条件使用同一个id(Dataset), EX:日期=日期(最小)日期(最大)
    /// 3.data(dataset): 经过计算后的资料,包括短押,短取等等的资料放在这个字段
    /// 4.ConditionType(dataset):记录条件的查询类型, 可区分单一值或是复数值等等的条件，方便进一步处理)
    /// </summary>
    public class QueryManager
    {
        #region Public Members
        /// <summary>
        /// Holds the condition table and any list tables added by AddCondition, each list table
        /// under the name from GetDataTableNameByID.
        /// </summary>
        public DataSet QueryCondition { get; set; }
        /// <summary>
        /// Connection and Database are read only by the temporary-table path of AddSQLCondition, by
        /// SetParameter and by Dispose, so they must be set before those run.
        /// </summary>
        public DbConnection Connection { get; set; }
        public Database Database { get; set; }
        public string ConditionTableName { get; set; }
        public int ConditionCount
        {
            // Counts the rows of the condition table, made by InitConditionTable or handed in to
            // a DataSet constructor.
            get { return conditionData.Rows.Count; }
        }

        public List<Parameter> Parameters = new List<Parameter>();

        // condition tableName
        /// <summary>
        /// 根据使用者自己的条件组合成此table
        /// CONDITION_TABLENAME_DEFAULT= "__data__"
        /// </summary>
        public static string ID_USER = "UserNo";
        public static string CONDITION_TABLENAME_DEFAULT = "__data__";
        /// <summary>
        /// These names already start with "__", so ConvertConditionTableName only lower-cases them.
        /// </summary>
        public static string CONDITION_TABLENAME_GOODS = "__goods__";
        public static string CONDITION_TABLENAME_WAREHOUSE = "__warehouse__";
        public static string CONDITION_TABLENAME_CUSTOMER = "__customer__";
        public static string CONDITION_TABLENAME_SUPPLY = "__supply__";
        public static string CONDITION_TABLENAME_VIP = "__vip__";
        public static string CONDITION_TABLENAME_BUSINESSMAN = "__businessman__";
        public static string CONDITION_TABLENAME_COSTACCOUNT = "__accountcost__";
        public static string CONDITION_TABLENAME_COMPANY = "__company__";
        public static string CONDITION_TABLENAME_USER = "__user__";

        // condition type
        /// <summary>
        /// 可以指定关键字的类型，方便我们做更细微的查询控制
        /// Default        = 不特别指定, 依照系统给的默认条件做定义
        /// Equal          = 设定该字段是严格查询条件(ex: Hr_Staff.id)
        /// EqualSmart     = 设定该字段是严格查询条件, 但依所指定字段内容弹性处理(ex: AstStock.FStockno = [AstType].FStockno)
        /// Like           = 设定该字段为Like查询条件(ex: Caption="姓名", data="王大").. AND (name like "王大")
        /// Many           = 设定该字段是复数查询条件, 使用IN做為查询依据
        /// DataSet        = 设定该字段是复杂查询条件, 需要做相关语法处理
        /// Customize      = 设定该字段不做任何查询条件动作，具体语法需求由具体用户自行加入
        /// </summary>
        public enum ConditionType
        {
            Default,
            Equal,
            EqualSmart,
            Like,
            /// <summary>
            /// Many is set by AddCondition for a DataTable with more than one row, and only Many
            /// takes the IN / EXISTS path in AddSQLCondition.
            /// </summary>
            Many,
            DataSet,
            Customize
        }

        #endregion

        #region Private Members
        /// <summary>
        /// Keyed by lower-cased id and filled by AddSQLCondition; Dictionary.Add throws when the
        /// same id is registered twice before Clear or Dispose.
        /// </summary>
        private Dictionary<string, Condition> dictQueryCondition = new Dictionary<string, Condition>();
        /// <summary>
        /// The same DataTable object as QueryCondition.Tables[ConditionTableName], so rows added
        /// here are seen by the lookups that go through QueryCondition.
        /// </summary>
        private DataTable conditionData;
        /// <summary>
        /// A list of up to 20 values is written inline as IN ('a', 'b', ...); 21 or more values,
        /// with no empty marker among them, go to a temporary table matched with EXISTS.
        /// </summary>
        private const int IN_ROWCOUNT = 20;
        /// <summary>
        /// A value equal to this marker means "match NULL or empty" and is written as ISNULL(field,
        /// '') = '' instead of being compared.
        /// </summary>
        private const string EMPTYDATA = " [空] ";
        #endregion
        #region 建构/解构
        /// <summary>
        /// 记录查询条件的DataSet, 做资料表Join的处理
        /// 初始化存放条件的DataSet
        /// </summary>
        public QueryManager()
        {
            // InitConditionTable lower-cases this name and builds an empty table with ID, Caption,
            // Data and ConditionType columns.
            ConditionTableName = CONDITION_TABLENAME_DEFAULT;
            InitConditionTable();
        }
        public QueryManager(DataSet ds)
        {
            // The condition table handed in becomes conditionData, so AddCondition adds its rows
            // there.
            this.QueryCondition = ds;
            ConditionTableName = CONDITION_TABLENAME_DEFAULT;
            // The DataSet must already hold a table with the default name and an ID column, as
            // AddPrimaryKey and every later lookup read it.
            conditionData = ds.Tables[ConditionTableName];
            AddPrimaryKey();
        }
        public QueryManager(DataSet ds, string conditionTableName)
        {
            this.QueryCondition = ds;
            // For example "Goods" becomes "__goods__" and the lookup uses that name.
            this.ConditionTableName = ConvertConditionTableName(conditionTableName);
            conditionData = ds.Tables[ConditionTableName];
            AddPrimaryKey();
        }
        public QueryManager(string conditionTableName)
        {
            this.ConditionTableName = ConvertConditionTableName(conditionTableName);
            InitConditionTable();
        }

        public static bool ContainsConditionTable(DataSet ds, string conditionTableName)
        {
            // Normalises the name the same way the constructors do, so "Goods" and "__goods__"
            // find the same table.
            return ds.Tables.Contains(ConvertConditionTableName(conditionTableName));
        }

        private static string ConvertConditionTableName(string conditionTableName)
        {
            // Strings.Left returns the first two characters: "__Goods" is only lower-cased to
            // "__goods", while "Goods" becomes "__goods__".
            if (Strings.Left(conditionTableName, 2) == "__")
                return conditionTableName.ToLower();
            else
                return string.Format("__{0}__", conditionTableName.ToLower());
        }
        private void AddPrimaryKey()
        {
            // Rows.Find needs a primary key, so ID becomes the key of a passed-in table that has
            // none; a key already set is left as it is.
            if (!QueryCondition.Tables[ConditionTableName].PrimaryKey.Any()){
                // 指定 PrimaryKey
                QueryCondition.Tables[ConditionTableName].PrimaryKey = new DataColumn[]
                {
                    QueryCondition.Tables[ConditionTableName].Columns["ID"]
                };
            }
        }
        private void InitConditionTable()
        {
            // Lower-casing here keeps the table name equal to the names built later by
            // GetDataTableNameByID and ConvertConditionTableName.
            ConditionTableName = ConditionTableName.ToLower();
            QueryCondition = new DataSet();
            conditionData = new DataTable(ConditionTableName);
            conditionData.Columns.Add("ID", typeof (string));
            conditionData.Columns.Add("Caption", typeof (string));
            conditionData.Columns.Add("Data", typeof (string));
            conditionData.Columns.Add("ConditionType", typeof (int));

            // 指定 PrimaryKey
            conditionData.PrimaryKey = new DataColumn[]
            {
                conditionData.Columns["ID"]
            };
            QueryCondition.Tables.Add(conditionData);
        }
        public void Clear()
        {
            // Walks backwards so that RemoveAt does not shift tables not yet visited; every list
            // and copied table goes, and only the condition table stays.
            for (int i = QueryCondition.Tables.Count - 1; i >= 0; i--)
            {
                if (!QueryCondition.Tables[i].TableName.Equals(this.ConditionTableName))
                {
                    QueryCondition.Tables.RemoveAt(i);
                }
            }
            // The registered SQL conditions go too, so the same ids can be added for the next search.
            dictQueryCondition.Clear();
            // Temporary database tables made by AddSQLCondition are not dropped here; only Dispose
            // drops them, through the registrations in dictQueryCondition.
            QueryCondition.Tables[this.ConditionTableName].Rows.Clear();
        }
        #endregion

        #region 加入查询条件
        /// <summary>
        /// 加入查询条件
        /// id: 欲查询字段,需先制表
        /// caption: 间接说明欲查询字段的表头, 可空,可多个重复, 例:姓名
        /// data: 间接说明欲查询字段的内容值
        /// </summary>
        public void AddCondition(string id, DataTable data)
        {
            // Passes an empty caption to the DataTable overload, which picks Equal or Many from
            // the row count.
            AddCondition(id, "", data);
        }
        /// <summary>
        /// 加入查询条件
        /// id: 欲查询字段,需先制表
        /// data: 欲查询字段的内容值
        /// conditionType: 条件方式
        /// </summary>
        public void AddCondition(string id, object data, ConditionType conditionType = ConditionType.Default)
        {
            AddCondition(id, "", data, "", conditionType);
        }
        /// <summary>
        /// 加入查询条件
        /// id: 欲查询字段,需先制表
        /// data: 欲查询字段的内容值
        /// displayData: data显示用内容，允许多种类型查询时，为了让使用者更能理解我们的意图，在此直接显示其要查询的显示内容
        /// conditionType: 条件方式
        /// </summary>
        public void AddCondition(string id, object data, string displayData, ConditionType conditionType = ConditionType.Default)
        {
            AddCondition(id, "", data, displayData, conditionType);
        }
        /// <summary>
        /// 加入查询条件
        /// id: 欲查询字段,需先制表
        /// caption: 欲查询字段的表头
        /// data: 欲查询字段的内容值
        /// </summary>
        public void AddCondition(string id, string caption, object data, ConditionType conditionType = ConditionType.Default)
        {
            AddCondition(id, caption, data, "", conditionType);
        }
        /// <summary>
        /// 加入查询条件
        /// id: 欲查询字段,需先制表
        /// caption: 欲查询字段的表头
        /// data: 欲查询字段的内容值
        /// displayData: data显示用内容，允许多种类型查询时，为了让使用者更能理解我们的意图，在此直接显示其要查询的显示内容
        /// </summary>
        public void AddCondition(string id, string caption, object data, string displayData, ConditionType conditionType = ConditionType.Default)
        {
            if (data == null)
                return;
            // A subclass of DataTable or DataSet (a typed DataSet's table) is taken as one too.
            if (data is DataTable)
            {
                AddCondition(id, caption, (DataTable)data);
            }
            else if (data is DataSet)
            {
                // The row's Data holds displayData, not the DataSet, and its type is always
                // DataSet, whatever conditionType was passed.
                var ds = data as DataSet;
                // The id is lower-cased like the other paths, so GetConditionSQL finds the row.
                conditionData.Rows.Add(new object[] { id.ToLower(), caption, displayData, ConditionType.DataSet });
                foreach (DataTable dt in ds.Tables)
                {
                    // Copies are added because a DataTable can belong to only one DataSet; each
                    // copy keeps its own table name.
                    QueryCondition.Tables.Add(dt.Copy());
                }
            }
            else if (data is DateTime)
            {
                // A date-only value is stored as "... 00:00:00"; IsDateTimeContainsTime later
                // reads that as having no time, so an id ending in "end" is widened to the end of
                // that day.
                AddCondition(id, caption, ((DateTime)data).ToString(@"yyyy-MM-dd HH:mm:ss"), conditionType);
            }
            else
            {
                // Any other type is stored as its string form, e.g. the int 5 as "5", then goes
                // through the whitespace check of the string overload.
                AddCondition(id, caption, Convert.ToString(data), conditionType);
            }
        }
        /// <summary>
        /// 加入查询条件
        /// id: 欲查询字段,需先制表
        /// caption: 欲查询字段的表头
        /// data: 欲查询字段的内容值
        /// conditionType: 欲查询的条件方式(Default, Equal, Like, Many, DataSet...)
        /// ConditionType.Default -> 不特别指定, 依照系统给的默认条件做定义
        /// ConditionType.Equal -> 设定该字段是严格查询条件, 使用「=」做為查询依据
        /// ConditionType.Like -> 设定该字段为Like查询条件, 使用LIKE做为查询依据
        /// ConditionType.Many -> 设定该字段是复数查询条件, 使用IN做為查询依据
        /// ConditionType.DataSet -> 设定该字段是复杂查询条件, 需要做相关语法处理
        /// </summary>
        public void AddCondition(string id, string caption, string data, ConditionType conditionType = ConditionType.Default)
        {
            // Null or whitespace-only data is dropped. Adding the same id twice throws, since ID
            // is the primary key.
            if (string.IsNullOrWhiteSpace(data))
                return;
            // The id is lower-cased so the Rows.Find calls, which lower-case their id too, find
            // this row.
            conditionData.Rows.Add(new object[] { id.ToLower(), caption, data, conditionType});
        }
        /// <summary>
        /// 加入查询条件
        /// id: 欲查询字段,需先制表,该字段的数据类型「DataTable」也是依此决定
        /// caption: 欲查询字段的表头
        /// data: 欲查询「多个」该字段的内容值(例如 1, 2, 5)
        /// ConditionType => data.Rows.Count > 1 = ConditionType.Many
        /// ConditionType => data.Rows.Count == 1 = ConditionType.Equal
        /// </summary>
        public void AddCondition(string id, string caption, DataTable data)
        {
            // An empty table adds nothing, so a later AddSQLCondition for this id finds no row and
            // registers nothing.
            if (data == null || data.Rows.Count == 0)
                return;
            id = id.ToLower();
            // With one row only the value in the first column is kept, as an Equal condition;
            // other columns are ignored.
            if (data.Rows.Count == 1)
            {
                conditionData.Rows.Add(new object[] { id, caption, data.Rows[0][0].ToString(), ConditionType.Equal });
            }
            else
            {
                // The Data column is left empty for Many; the values live in the list table, which
                // AddSQLCondition reads by id.
                conditionData.Rows.Add(new object[] { id, caption, "", ConditionType.Many });
                // The caller's own table is renamed and joined to QueryCondition, not copied, so
                // it must not already belong to another DataSet.
                data.TableName = this.GetDataTableNameByID(id);
                QueryCondition.Tables.Add(data);
            }
        }
        /// <summary>
        /// GetDataTableName => IN (select xx from Table where XX)
        /// where xx => data.Columns[0].ToString()
        /// Table => __COND$${Id}$ 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string GetDataTableNameByID(string id)
        {
            // For the default table and id "idgoods" this gives "__data__$idgoods$".
            return string.Format(@"{0}${1}$", this.ConditionTableName, id);
        }
        public static string GetDataTableNameByID(string conditionTableName, string id)
        {
            // Builds the same name as the instance overload for any given condition table name.
            return string.Format(@"{0}${1}$", conditionTableName, id);
        }
        #endregion

        #region SQL 语法部份
        /// <summary>
        /// 加入条件数据后, 产生SQL内的查询条件
        /// </summary>
        /// <remarks>[and xxxx=xxx and xxxx in xxx ...]</remarks>
        public void AddSQLCondition(string id, string fieldName, DbType dbType)
        {
            this.AddSQLCondition(id, fieldName, dbType, "");
        }
        /// <param name="id">用來查詢的SQL欄位識別碼</param>
        /// <param name="fieldName">完整的欄位名稱(ex: FStaff+FName)</param>
        /// <remarks>operatorCode -> 用來查詢的符號[ = ] [ LIKE ]</remarks>
        public void AddSQLCondition(string id, string fieldName, DbType dbType, string operatorCode)
        {
            // Must run after AddCondition for the same id; without a stored row the method returns
            // and nothing is registered, so GetConditionSQL skips the id.
            id = id.ToLower();
            DataRow dr = QueryCondition.Tables[ConditionTableName].Rows.Find(id);
            if (dr == null) return;

            // The stored type chooses the default operator below and whether the list path runs.
            ConditionType type = (ConditionType)Convert.ToInt16(dr["ConditionType"]);
            // An explicit operatorCode is kept as given and bypasses GetOperatorCode.
            if (string.IsNullOrEmpty(operatorCode))
                operatorCode = GetOperatorCode(id, dbType, type, operatorCode);

            // Every type except Many registers just the column, type and operator; GetConditionSQL
            // builds the SQL text later from the row's Data.
            if (type != ConditionType.Many)
            {
                dictQueryCondition.Add(
                    id.ToLower(),
                    new Condition(fieldName, dbType, operatorCode)
                );
                return;
            }

            // 多个条件的组合语法处理 
            string tableName = "";
            string sqlExist = "";
            string strCondition = "";
            // The list table for this id was named by the DataTable overload of AddCondition with
            // the same naming rule.
            string tableID = GetDataTableNameByID(id);

            // Without the list table nothing is registered, and the id is left out of the
            // generated SQL.
            if (!QueryCondition.Tables.Contains(tableID)) return;
            // A long list that contains the empty marker still goes inline, because only the
            // inline path can add the ISNULL test.
            if (QueryCondition.Tables[tableID].Rows.Count > IN_ROWCOUNT && ! ExistsEmptyData(QueryCondition.Tables[tableID]))
            {
                // A copy of the list is handed over so the in-memory table is left unchanged; the
                // returned name is kept as TableName so Dispose can drop that table.
                tableName = DatabaseService.DataTableToSqlTmpTable(Database, Connection, QueryCondition.Tables[tableID].Copy());
                // Matches the first column of the list table against fieldName, e.g. "  AND EXISTS
                // (SELECT 1 FROM [t] WHERE [idGoods] = g.id)".
                sqlExist = string.Format("  AND EXISTS (SELECT 1 FROM [{0}] WHERE [{1}] = {2})", tableName, QueryCondition.Tables[tableID].Columns[0].ColumnName, fieldName);
            }
            else 
            {
                // Each value is quoted with apostrophes doubled, and the leading ", " is cut off
                // by Substring(2), so values a and b give "AND f IN ('a', 'b')".
                bool existsEmpty = false;
                foreach (DataRow dr1 in QueryCondition.Tables[tableID].Rows)
                {
                    if (dr1[0].ToString() == EMPTYDATA)
                        existsEmpty = true;
                    else
                        strCondition += string.Format(", '{0}'", dr1[0].ToString().Replace("'", "''"));
                }
                // A list holding only the empty marker leaves strCondition empty, so no SQL is
                // built for it and GetConditionSQL later skips the id, as its Data is empty.
                if (!string.IsNullOrEmpty(strCondition))
                {
                    sqlExist = string.Format("   AND {0} IN ({1})", fieldName, strCondition.Substring(2));
                    // Trim then Substring(4) strips the leading "AND ", giving "   AND (f IN ('a',
                    // 'b') OR ISNULL(f, '') = '')".
                    if (existsEmpty)
                        sqlExist = string.Format("   AND ({0} OR ISNULL({1}, '') = '')", sqlExist.Trim().Substring(4), fieldName);
                }
            }

            // The prebuilt sqlExist travels as ConditionSQL, which GetConditionSQL writes
            // unchanged and without parameters.
            dictQueryCondition.Add(
                id.ToLower(),
                new Condition(fieldName, dbType, operatorCode, tableName, sqlExist)
            );
        }

        private bool ExistsEmptyData(DataTable data)
        {
            // Only string columns can hold the marker; any other column type counts as having no
            // empty value.
            if (data.Columns[0].DataType != typeof(string))
            {
                return false;
            }
            // DataTable.Select with the filter "column = ' [marker] '" finds rows holding exactly
            // the marker.
            var dataRows = data.Select(string.Format("{0} = '{1}'", data.Columns[0].ColumnName, EMPTYDATA));
            return dataRows.Length > 0;
        }

        /// <summary>
        /// Passes the stored Data and the field name to Right.GetRightSQL and registers the
        /// returned text as prebuilt ConditionSQL, with no operator.
        /// </summary>
        public void AddSQLCondition(Right.RightType rightType, string id, string fieldName, DbType dbType)
        {
            id = id.ToLower();
            DataRow dr = QueryCondition.Tables[ConditionTableName].Rows.Find(id);
            if (dr == null) return;
            string conditionSql = Right.GetRightSQL(rightType, dr["Data"].ToString(), fieldName);

            // Registering an id already added through another AddSQLCondition overload throws from
            // Dictionary.Add.
            dictQueryCondition.Add(
                id.ToLower(),
                new Condition(fieldName, dbType, "", "", conditionSql)
            );
        }

        /// <summary>
        /// Runs only when the caller gave no operator, so operatorCode is empty on every call.
        /// </summary>
        private static string GetOperatorCode(string id, DbType dbType, ConditionType type, string operatorCode)
        {
            switch (type)
            {
                case ConditionType.Default:
                    switch (dbType)
                    {
                            // Numeric, Boolean and Guid fields compare with plain equality by
                            // default.
                            case DbType.Boolean:
                            case DbType.VarNumeric:
                            case DbType.Int16:
                            case DbType.Int32:
                            case DbType.Int64:
                            case DbType.Decimal:
                            case DbType.Double:
                            case DbType.Single:
                            case DbType.Guid:// Guid型只能用等于条件
                            return @"=";

                            case DbType.Date:
                            case DbType.DateTime:
                            case DbType.DateTime2:
                            case DbType.DateTimeOffset:
                            // Date、DateTime、DateTime2、DateTimeOffset: 指定日期类型
                            if (Strings.Right(id, 5).ToLower().Equals("begin") && string.IsNullOrEmpty(operatorCode))
                                return ">=";
                            // Example: "datebegin" gives ">=" and "dateend" gives "<=", making a
                            // range from two ids.
                            if (Strings.Right(id, 3).ToLower().Equals("end") && string.IsNullOrEmpty(operatorCode))
                                return "<=";
                            // A date id with neither suffix gets the empty operatorCode back, and
                            // GetConditionSQL then skips it because its code is empty.
                            return operatorCode;

                        default:
                            return @"LIKE";
                    }

                // "==" marks strict equality: GetConditionSQL writes it as "=", but unlike "=" it
                // never turns a value with a leading or trailing % into LIKE.
                case ConditionType.Equal:
                    return @"==";

                case ConditionType.EqualSmart:
                    return @"=";
                    
                // "#" makes GetConditionSQL write " AND 1 = 1", leaving the real filter to the
                // caller's own SQL.
                case ConditionType.Customize:
                    return @"#";
                    
                // Like, Many and DataSet types fall here; for Many the operator is kept but the
                // list SQL is used instead.
                default:
                    return @"LIKE";
            }
        }
        /// <summary>
        /// 根据已经加入的查询条件DataTable, 传回所有可以使用的Condition项目
        /// EX:
        /// 姓名     |data: 王大<- 最後產生出是　name like "王大"
        /// 　　　   |data: %王大%<- 备用的模糊搜寻方式
        /// 进货日期 |data: 2007/09/01
        /// </summary>
        /// <returns>欲使用的搜寻条件SQL语法</returns>
        public string GetConditionSQL()
        {
            // Clearing first keeps repeated calls from adding duplicate parameters.
            Parameters.Clear();
            StringBuilder sb = new StringBuilder();
            // Lines follow the order in which conditions were added, not the order of the
            // AddSQLCondition calls.
            foreach (DataRow dr in QueryCondition.Tables[this.ConditionTableName].Rows)
            {
                string id = dr["ID"].ToString();
                // Ids that were stored but never bound with AddSQLCondition stay out of the SQL,
                // e.g. values kept only for display.
                if (!dictQueryCondition.ContainsKey(id)) continue;
                
                string fieldName = dictQueryCondition[id].FieldName;
                DbType dbType = dictQueryCondition[id].DbType;
                string code = dictQueryCondition[id].OperatorCode;
                object value = dr["Data"];
                if (! string.IsNullOrEmpty(dictQueryCondition[id].ConditionSQL))
                {
                    // Prebuilt SQL (IN list, EXISTS, rights) is emitted as is and has no parameter.
                    sb.AppendLine(dictQueryCondition[id].ConditionSQL);
                    continue;
                }
                else
                {
                    // A Many row has empty Data, so it is written only through its prebuilt
                    // ConditionSQL.
                    if (value == null || string.IsNullOrEmpty(value.ToString()))
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(code))
                    {
                        continue;
                    }

                    // A customize condition ("#") on a date writes only "AND 1 = 1" below.
                    if (dbType == DbType.DateTime && code != "#")
                    {
                        // An end date with no time becomes that day at 23:59:59.997, the last
                        // value a SQL Server datetime holds, so "<=" takes in the whole day.
                        if (Strings.Right(id, 3).ToLower().Equals(@"end") && !IsDateTimeContainsTime(value))
                            value = Convert.ToDateTime(value).ToString(@"yyyy-MM-dd") + @" 23:59:59.997";
                        sb.AppendLine(string.Format("   AND {0} {1} @{2}", fieldName, code == "==" ? "=" : code, id));
                    }
                    else if (dbType == DbType.Boolean)
                    {
                        // Maps the marks "0", "×", "否" to "false" and "1", "√", "是" to "true"; any
                        // other value is passed on unchanged.
                        if (value.Equals("0") || value.Equals("×") || value.Equals("否"))
                            value = "false";
                        if (value.Equals("1") || value.Equals("√") || value.Equals("是"))
                            value = "true";
                        // ISNULL(field, 0) makes NULL values compare as false.
                        sb.AppendLine(string.Format("   AND ISNULL({0},0) = @{1}", fieldName, id));
                    }
                    else if (code.ToUpper().Equals(@"LIKE"))
                    {
                        // The stored Data is wrapped for a contains match: "abc" is sent as
                        // "%abc%".
                        value = string.Format("%{0}%", dr["Data"]);
                        sb.AppendLine(string.Format("   AND {0} LIKE @{1}", fieldName, id));
                    }
                    else if (code.ToUpper().Equals(@"="))
                    {
                        value = dr["Data"];
                        // A value that already starts or ends with %, e.g. "abc%", is sent
                        // unchanged with LIKE, giving a prefix or suffix match.
                        if (Strings.Left(dr["Data"].ToString(), 1).Equals("%") || Strings.Right(dr["Data"].ToString(), 1).Equals("%"))
                        {
                            sb.AppendLine(string.Format("   AND {0} LIKE @{1}", fieldName, id));
                        }
                        else
                        {
                            // The empty marker writes an ISNULL test without a placeholder, yet a
                            // parameter is still added below.
                            if (value.ToString() == EMPTYDATA)
                                sb.AppendLine(string.Format("   AND ISNULL({0}, '') = ''", fieldName));
                            else
                                sb.AppendLine(string.Format("   AND {0} = @{1}", fieldName, id));
                        }
                    }
                    else
                    {
                        // Customize still adds its parameter below even though " AND 1 = 1" has no
                        // placeholder.
                        if (code == "#")
                        {
                            sb.AppendLine(" AND 1 = 1");
                        }
                        else
                        {
                            // Other operators such as ">=" or "<>" are written as given; "==" from
                            // Equal becomes "=".
                            if (code.ToUpper().Equals("=="))
                                code = "=";
                            if (value.ToString() == EMPTYDATA)
                                sb.AppendLine(string.Format("   AND ISNULL({0}, '') = ''", fieldName));
                            else
                                sb.AppendLine(string.Format("   AND {0} {1} @{2}", fieldName, code, id));
                        }
                    }
                }
                // The parameter name is the lower-cased id, the same name written after "@" in the
                // SQL.
                Parameters.Add(new Parameter(id, dbType, value));
            }
            return sb.ToString();
        }
        public string GetDataByID(string id)
        {
            id = id.ToLower();
            DataRow dr = QueryCondition.Tables[this.ConditionTableName].Rows.Find(id);
            // Returns "" for an id that was never added or was dropped for empty data.
            if (dr == null) return ""; else return dr["Data"].ToString();
        }
        public ConditionType GetConditionTypeByID(string id)
        {
            id = id.ToLower();
            DataRow dr = QueryCondition.Tables[this.ConditionTableName].Rows.Find(id);
            // An unknown id reads as Default, so a caller cannot tell it from a row stored as
            // Default.
            if (dr == null) return ConditionType.Default; else return (ConditionType)ConvertService.ConvertToInt(dr["ConditionType"]);
        }
        /// <summary>true: "true", "√", "是", 否则传回 false</summary>
        public bool GetBooleanDataByID(string id)
        {
            // Compares "true" ignoring case, so Boolean true stored by Convert.ToString as "True"
            // also counts.
            return GetDataByID(id).Equals("true", StringComparison.OrdinalIgnoreCase) || GetDataByID(id).Equals("√") || GetDataByID(id).Equals("是");
        }
        public bool ExistsByID(string id)
        {
            id = id.ToLower();
            DataRow dr = QueryCondition.Tables[this.ConditionTableName].Rows.Find(id);
            return dr != null;
        }
        private bool IsDateTimeContainsTime(object value)
        {
            var dateTime = Convert.ToDateTime(value);
            return dateTime != dateTime.Date;
        }
        #endregion


        /// <summary>
        /// Must follow GetConditionSQL, which fills Parameters; each is added through Database as
        /// an input parameter with its stored DbType.
        /// </summary>
        public void SetParameter(DbCommand cmd)
        {
            foreach (Parameter para in Parameters)
            {
                Database.AddInParameter(cmd, para.Name, para.DbType, para.Value);
            }
        }
        #region 释放资源
        /// <summary>
        /// Drops every temporary table recorded in a registered Condition through Connection, so
        /// the connection must still be usable here.
        /// </summary>
        public void Dispose()
        {
            foreach (var s in dictQueryCondition.Keys)
            {
                if (!string.IsNullOrEmpty(dictQueryCondition[s].TableName))
                {
                    DatabaseService.DropTable(Connection, dictQueryCondition[s].TableName);
                }
            }

            dictQueryCondition.Clear();
            Parameters.Clear();
            // After this the condition table is disposed, so the instance is not used again.
            QueryCondition.Dispose();
        }
        #endregion


        private string GetOriginalData(DataSet ds, string id)
        {
            if (!ds.Tables[0].Columns.Contains("id") || !ds.Tables[0].Columns.Contains("data") 
                || !ds.Tables[0].Columns.Contains("conditiontype"))
                return "";
            string originalValue = "";
            var drCondition = ds.Tables[0].Rows.Find(id);
            if (drCondition == null || string.IsNullOrWhiteSpace(drCondition["data"].ToString()))
            {
                foreach (DataTable dt in ds.Tables)
                {
                    if (dt.TableName.Contains(string.Format("{0}$", ds.Tables[0].TableName)))
                        return "many data";
                }
            }
            else
            {
                originalValue = drCondition["data"].ToString();
            }
            return originalValue;
        }
    }
}
