// Stand-in for Enterprise Library Data's Database: that package is not served by NuGet here,
// so this holds only the one member that Torvoza.Common calls, AddInParameter, and does its
// work on the command's own ADO.NET provider.
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Value = value;
            parameter.Direction = ParameterDirection.Input;
            command.Parameters.Add(parameter);
        }
    }
}
