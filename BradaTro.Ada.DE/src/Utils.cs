/*
 * Static string helpers for the directory engine: hex-encoding raw byte attributes such as GUIDs
 * and SIDs, and escaping text for LDAP search filters.
 */
using System;
using System.Text;

namespace BradaTro.Ada.DE
{
    class Utils
    {
        /// <summary>
        /// Each element becomes two lowercase hex digits, so a 16-byte GUID gives 32 characters.
        /// Elements that are not bytes make the loop throw.
        /// </summary>
        internal static string ConvertHexToString(Array hexArray)
        {
            StringBuilder sb = new StringBuilder(hexArray.Length);

            foreach (byte value in hexArray)
            {
                sb.AppendFormat("{0:x2}", value);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Replaces each filter-special character with a backslash and two hex digits, e.g. "a*(b"
        /// becomes "a\2a\28b". Null or empty input is returned unchanged.
        /// </summary>
        internal static string EscapeLdapFilter(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder(value.Length);

            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }

    }
}
