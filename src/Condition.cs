using System.Data;
using System.Linq;

namespace Torvoza.Common
{
    /// <summary>
    /// 指定字段要查询的条件
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// 设定欲查询的条件字段
        /// </summary>
        public string FieldName { get; set; }
        /// <summary>
        /// 欲查询字段的数据类型
        /// </summary>
        public DbType DbType { get; set; }
        /// <summary>
        /// 字段的运算符
        /// </summary>
        public string OperatorCode { get; set; }
        /// <summary>
        /// 欲查询字段在IN条件内，关联的BaseData
        /// 名称 = __COND$QueryManager工作台所定义${ID}$
        /// 例如 = __COND$GoodsDone${idGoodsVersion}$
        /// </summary>
        public string TableName { get; set; }
        /// <summary>
        /// EXIST 附加条件
        /// 例:查询仓库商品
        /// IN 条件附加产品类型条件
        /// idGoods IN (select id from Table where Table.id=tableGoods...)
        /// and IN (select id from Table where Table.id=table... 可能数量有多个)
        /// and exist(select 1 from Table where tableGoods.id = *.id)
        /// </summary>
        public string ConditionSQL { get; set; }
        /// <summary>
        /// 指定字段查询的条件(以系统DBType为预设)
        /// </summary>
        /// <param name="fieldName">欲查询字段</param>
        /// <param name="dbType">欲查询字段的数据类型</param>
        /// <param name="operatorCode">用来查询的符号[ = ] [ LIKE ]</param>
        public Condition(string fieldName, DbType dbType, string operatorCode)
        {
            this.FieldName = fieldName;
            this.DbType = dbType;
            this.OperatorCode = operatorCode;
            // Empty strings, not null, so GetConditionSQL's IsNullOrEmpty check on ConditionSQL
            // treats a plain condition as having no prebuilt SQL.
            this.TableName = "";
            this.ConditionSQL = "";
        }
        /// <summary>
        /// 指定字段查询的条件(以系统DBType为预设)
        /// </summary>
        /// <param name="fieldName">欲查询字段</param>
        /// <param name="dbType">欲查询字段的数据类型</param>
        /// <param name="operatorCode">用来查询的符号[ = ] [ LIKE ]</param>
        /// <param name="tableName">欲查询字段在IN条件内，关联的BaseData </param>
        public Condition(string fieldName, DbType dbType, string operatorCode ,string tableName ,string conditionSQL)
        {
            this.FieldName = fieldName;
            this.DbType = dbType;
            this.OperatorCode = operatorCode;
            // TableName set here marks a temporary table that Dispose will drop; pass "" when no
            // table was created.
            this.TableName = tableName;
            // When non-empty, this text is emitted as-is by GetConditionSQL and no parameter value
            // is built from the Data column.
            this.ConditionSQL = conditionSQL;
        }
    }
}
