/*
 * Builds SqlParameter objects for prepared statements. Parameter is a plain holder of a name, SQL
 * type, value and size. The static createSqlParameter overloads turn a name and an SqlDbType, plus
 * a value, size, direction or precision and scale, into a configured SqlParameter.
 */
using System.Data.SqlClient;
using System.Data;

namespace LordeVan.XStream.Library
{
    public class Parameter
    {
        public string parameterName { get; set; }
        public SqlDbType type { get; set; }
        public object value { get; set; }
        public int size { get; set; }

        public Parameter(string name, SqlDbType type, object value, int size)
        {
            this.parameterName = name;
            this.type = type;
            this.value = value;
            this.size = size;
        }
        /// <summary>
        /// Leaves size at 0.
        /// </summary>
        public Parameter(string name, SqlDbType type, object value)
        {
            this.parameterName = name;
            this.type = type;
            this.value = value;
        }

    }

    public static class SqlParameterHelper
    {
        //**********************************************
        // Helper functions for SQL Prepared statements
        //**********************************************

        public static SqlParameter createSqlParameter(string param, SqlDbType dbType, object value)
        {
            return new SqlParameter(param, dbType) { Value = value };
        }

        /// <summary>
        /// Sets a direction but no value, for parameters whose value comes back from the command.
        /// </summary>
        public static SqlParameter createSqlParameter(string param, SqlDbType dbType, ParameterDirection direction)
        {
            return new SqlParameter(param, dbType) { Direction = direction };
        }

        /// <summary>
        /// Size is the column length, for example 50 for an nvarchar(50) value.
        /// </summary>
        public static SqlParameter createSqlParameter(string param, SqlDbType dbType, object value, int size)
        {
            return new SqlParameter(param, dbType, size) { Value = value };
        }

        public static SqlParameter createSqlParameter(string param, SqlDbType dbType, object value, byte precision, byte scale)
        {
            return new SqlParameter(param, dbType, precision) { Precision = precision, Scale = scale, Value = value };
        }

    }
}
