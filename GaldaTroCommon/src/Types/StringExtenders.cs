/*
 * Extension helpers that read typed settings from XML nodes and strings. Every reader falls back
 * to a default or an empty array when the node is null, its text is empty, or parsing fails, so
 * callers get no parse exception. Array readers split on a delimiter and drop empty pieces.
 */
namespace GaldaTro.Common.Types
{
    using System;
    using System.Xml;

    public static class StringExtenders
    {
        #region Static Methods

        /// <summary>
        /// Parses with Boolean.TryParse, which accepts true or false ignoring case; text such as
        /// "yes" or "1" yields defValue.
        /// </summary>
        public static bool ToBool(this String value, bool defValue = false)
        {
            if (String.IsNullOrEmpty(value))
            {
                return defValue;
            }

            bool result;

            if (Boolean.TryParse(value, out result))
            {
                return result;
            }

            return defValue;
        }

        /// <summary>
        /// Same rules as ToBool but applied to the node's InnerText, so text inside child elements
        /// counts too.
        /// </summary>
        public static bool AsBool(this XmlNode node, bool defValue = false)
        {
            if (node == null)
            {
                return defValue;
            }

            if (String.IsNullOrEmpty(node.InnerText))
            {
                return defValue;
            }

            bool result;

            if (Boolean.TryParse(node.InnerText, out result))
            {
                return result;
            }

            return defValue;
        }

        public static string[] AsStringArray(this XmlNode node, string delimiter = ";")
        {
            if (node == null)
            {
                return new string[] { };
            }

            if (String.IsNullOrEmpty(node.InnerText))
            {
                return new string[] { };
            }

            // RemoveEmptyEntries drops empty pieces: "a;;b;" gives ["a", "b"].
            return node.InnerText.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Values outside 0 to 65535, negatives or non-digits return defValue rather than throwing.
        /// </summary>
        public static ushort AsUShort(this XmlNode node, ushort defValue = 0)
        {
            if (node == null)
            {
                return defValue;
            }

            if (String.IsNullOrEmpty(node.InnerText))
            {
                return defValue;
            }

            ushort result;

            if (UInt16.TryParse(node.InnerText, out result))
            {
                return result;
            }

            return defValue;
        }

        public static ushort[] AsUShortArray(this XmlNode node, string delimiter = ";")
        {
            if (node == null)
            {
                return new ushort[] { };
            }

            if (String.IsNullOrEmpty(node.InnerText))
            {
                return new ushort[] { };
            }

            string[] tmp = node.InnerText.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            ushort[] result = new ushort[tmp.Length];

            for (int i = 0; i < tmp.Length; i++)
            {
                // Unparsable pieces become 0 instead of being dropped, so "5;x;70000" gives [5, 0,
                // 0] and the result length matches the piece count.
                result[i] = 0;

                ushort item;

                if (UInt16.TryParse(tmp[i], out item))
                {
                    result[i] = item;
                }
            }

            return result;
        }

        /// <summary>
        /// Like AsUShort but for the 0 to 4294967295 range; anything else returns defValue.
        /// </summary>
        public static uint AsUInt(this XmlNode node, uint defValue = 0)
        {
            if (node == null)
            {
                return defValue;
            }

            if (String.IsNullOrEmpty(node.InnerText))
            {
                return defValue;
            }

            uint result;

            if (UInt32.TryParse(node.InnerText, out result))
            {
                return result;
            }

            return defValue;
        }

        /// <summary>
        /// Empty InnerText also returns defValue, so an empty element and a missing one read the
        /// same.
        /// </summary>
        public static string AsString(this XmlNode node, string defValue = "")
        {
            if (node == null)
            {
                return defValue;
            }

            if (String.IsNullOrEmpty(node.InnerText))
            {
                return defValue;
            }

            return node.InnerText;
        }

        /// <summary>
        /// Appends the separator unless it is already there: C:\dir becomes C:\dir\. An empty
        /// string becomes just the separator, while null becomes an empty string.
        /// </summary>
        public static String Slash(this String value, string slash = "\\")
        {
            if (value == null)
            {
                return "";
            }

            if (value.EndsWith(slash))
            {
                return value;
            }

            return value + slash;
        }
        #endregion
    }
}
