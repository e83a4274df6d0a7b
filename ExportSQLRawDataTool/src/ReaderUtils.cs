/*
 * Static helpers that read named columns with a default when the value is DBNull, and that turn a
 * string into bytes.
 */
using System.Data.SqlClient;

namespace ExportSQLRawDataTool
{
	public class ReaderUtils
	{
		/// <summary>
		/// Writes one byte per char, keeping only the low 8 bits, so characters above 255 do not
		/// round-trip.
		/// </summary>
		public static byte[] GetAnsiBytes(string str)
		{
			byte[] result = new byte[str.Length];
			char[] chars = str.ToCharArray();
			for (int i=0; i<chars.Length; i++)
			{
				result[i] = (byte) chars[i];
			}
			return result;
		}

		public static bool ReadBool(SqlDataReader dr, string columnName)
		{
				int i = dr.GetOrdinal(columnName);
				bool value = false;
				if (!dr.IsDBNull(i))
				{
					value = dr.GetBoolean(i);
				}
				return value;
		}
		/// <summary>
		/// Returns the byte widened to int, or 0 for DBNull.
		/// </summary>
		public static int ReadByte(SqlDataReader dr, string columnName)
		{
				int i = dr.GetOrdinal(columnName);
				int value = 0;
				if (!dr.IsDBNull(i))
				{
					value = dr.GetByte(i);
				}
				return value;
		}
		public static int ReadInt(SqlDataReader dr, string columnName)
		{
				int i = dr.GetOrdinal(columnName);
				int value = 0;
				if (!dr.IsDBNull(i))
				{
					value = dr.GetInt32(i);
				}
				return value;
		}
		/// <summary>
		/// DBNull yields "", so callers can read Length without a null check.
		/// </summary>
		public static string ReadString(SqlDataReader dr, string columnName)
		{
				int i = dr.GetOrdinal(columnName);
				string value = "";
				if (!dr.IsDBNull(i))
				{
					value = dr.GetString(i);
				}
				return value;
		}
	}
}
