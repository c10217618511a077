using System.Data;

namespace SL_EAL
{
    /// <summary>
    /// One column of an entity: its name, its value and its SQL type, as Logger.Error prints it.
    /// </summary>
    public class EAL
    {
        public string ColumnName { get; set; }
        public object ColumnData { get; set; }
        public SqlDbType DataType { get; set; }
    }

    public static class Extensions
    {
        /// <summary>
        /// ToString that gives "" for null.
        /// </summary>
        public static string ToStringE(this object value)
        {
            return value == null ? "" : value.ToString();
        }
    }
}
