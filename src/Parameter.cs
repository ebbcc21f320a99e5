using System.Data;

namespace Torvoza.Common
{
    /// <summary>
    /// 查询用的参数
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// 设定欲查询的Parameter名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 参数的数据类型
        /// </summary>
        public DbType DbType { get; set; }
        /// <summary>
        /// 参数的值
        /// </summary>
        public object Value { get; set; }
        /// <summary>
        /// 设定Parameter的参数和值(以系统DBType为预设)
        /// </summary>
        /// <param name="name">参数的名称</param>
        /// <param name="dbType">参数的指定类型</param>
        /// <param name="value">参数的值</param>
        public Parameter(string name, DbType dbType, object value)
        {
            // Name is used both as the parameter name given to AddInParameter and as the "@name"
            // placeholder in the generated SQL, so the two must match.
            this.Name = name;
            // DbType comes from the field's Condition, not from the value, so a string value such
            // as "true" or "2007-09-01 23:59:59.997" is sent with the field's type.
            this.DbType = dbType;
            this.Value = value;
        }
    }

}
