/*
 * Extension helpers that read numeric XmlElement attributes. Unsigned integers accept decimal or
 * hex, and doubles take the leading number of the text with either decimal separator.
 */
namespace FrequencyConverterMonitor
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Globalization;

    public static class XmlHelper
    {
        /// <summary>
        /// A missing attribute yields an empty string, which StringToInt turns into 0.
        /// </summary>
        public static uint GetInt(this XmlElement xml, string name)
        {
            return StringToInt(xml.GetAttribute(name));
        }
        public static uint GetInt(this XmlElement xml, string name, uint defaultValue)
        {
            string val = xml.GetAttribute(name);
            // Whitespace-only text also gives the default; other non-numeric text throws from
            // uint.Parse.
            if (string.IsNullOrWhiteSpace(val))
            {
                return defaultValue;
            }
            return StringToInt(val);
        }
        public static double GetDouble(this XmlElement xml, string name)
        {
            // Attribute names are case-sensitive, so the name is tried as given, upper and lower
            // case, e.g. "Min", "MIN", "min"; if none exist, the empty string makes StringToDouble
            // throw.
            string val = xml.GetAttribute(name);
            if (string.IsNullOrEmpty(val))
            {
                val = xml.GetAttribute(name.ToUpper());
            }
            if (string.IsNullOrEmpty(val))
            {
                val = xml.GetAttribute(name.ToLower());
            }
            return StringToDouble(val);
        }
        public static uint StringToInt(string v)
        {
            // Hex forms are checked before the empty case: "0x1F" and "1Fh" give 31, "h10" gives
            // 16, "10" gives 10, and a negative or too large number throws OverflowException.
            if (v.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                 return uint.Parse(v.Substring(2), NumberStyles.HexNumber);
            }
            if (v.StartsWith("h", StringComparison.InvariantCultureIgnoreCase))
            {
                return uint.Parse(v.Substring(1), NumberStyles.HexNumber);
            }
            if (v.EndsWith("H", StringComparison.InvariantCultureIgnoreCase))
            {
                return uint.Parse(v.Substring(0, v.Length - 1), NumberStyles.HexNumber);
            }
            if (string.IsNullOrEmpty(v))
            {
                return 0;
            }
            return uint.Parse(v);
        }
        public static double StringToDouble(string v)
        {
            // Copies digits and minus signs, turns each comma or point into a point and stops at
            // the first other character, so " 12,5 Hz" gives 12.5; an empty result or two
            // separators make double.Parse throw FormatException.
            StringBuilder sb = new StringBuilder();
            var s = v.Trim();
            foreach (var ch in s)
            {
                if (char.IsDigit(ch) || ch == '-')
                {
                    sb.Append(ch);
                }
                else if (ch == ',' || ch == '.')
                {
                    sb.Append('.');
                    continue;
                }
                else
                {
                    break;
                }
            }
            return double.Parse(sb.ToString(), CultureInfo.InvariantCulture);
        }

    }
}
