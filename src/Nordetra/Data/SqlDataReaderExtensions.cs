/*
 * Reads a column as T, mapping database NULL to default(T); a mismatched stored type throws.
 */
namespace Nordetra.Data
{
  using System;
  using System.Data.SqlClient;

  public static class SqlDataReaderExtensions
  {
    public static T GetValueOrDefault<T>(this SqlDataReader reader, string column)
    {
      var value = reader[column];
      return value == DBNull.Value ? default(T) : (T)value;
    }
  }
}
