namespace Torvoza.Eip.DAL
{
    /// <summary>
    /// 数据权限: 用户可查看的基础资料记录在 UserRight 表 (见 UserRight.sql)
    /// </summary>
    public static class Right
    {
        /// <summary>
        /// 基础资料的种类, 与 QueryManager 的条件表名称对应
        /// </summary>
        public enum RightType
        {
            Goods = 1,
            Warehouse,
            Customer,
            Supply,
            Vip,
            Businessman,
            AccountCost,
            Company,
            User
        }

        /// <summary>
        /// 传回只保留该用户有权限的记录的条件, 例:
        ///    AND idGoods IN (SELECT idRight FROM UserRight WHERE RightType = 1 AND UserNo = 'U01')
        /// 预先组好的条件不带参数, 所以用户编号如 IN 列表的值一样加引号, ' 写成 ''
        /// </summary>
        public static string GetRightSQL(RightType rightType, string userNo, string fieldName)
        {
            return string.Format("   AND {0} IN (SELECT idRight FROM UserRight WHERE RightType = {1} AND UserNo = '{2}')",
                fieldName, (int)rightType, userNo.Replace("'", "''"));
        }
    }
}
