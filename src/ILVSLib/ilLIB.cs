// ilLIB: helper library of the project (messages, key=value tokens, number and string helpers).
using System;
using System.Globalization;
using System.IO;

namespace ILVSLib
{
    public static class ilLIB
    {
        public static Stream StreamFromFile(string fileName)
        {
            // Reads the whole file into memory, so the stream returned doesn't keep the file open.
            return new MemoryStream(File.ReadAllBytes(fileName));
        }

        public static void MessageException(string msg)
        {
            throw new Exception(msg);
        }

        public static void ThrowExceptionSNH(string msg)
        {
            throw new Exception(msg);
        }

        public static void MsgBox(string msg)
        {
            System.Windows.Forms.MessageBox.Show(msg);
        }

        /// <summary>
        /// Splits str at separator, trims each item and returns the trimmed rest of the first one
        /// that starts with token= in any case; null if none does. Example: token "Size", str "a=1;
        /// SIZE=4 " and ";" give "4", while "a=1; size = 4" gives null because of the space before
        /// '='.
        /// </summary>
        private static string FindToken(string token, string str, string separator)
        {
            string key = token + "=";
            foreach (string item in str.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                string s = item.Trim();
                if (s.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    return s.Substring(key.Length).Trim();
            }
            return null;
        }

        public static string ReadToken(string token, string str, string separator)
        {
            // A missing token and an empty value both give "", which TokenExists tells apart.
            return FindToken(token, str, separator) ?? "";
        }

        public static bool TokenExists(string token, string str, string separator)
        {
            return FindToken(token, str, separator) != null;
        }

        public static bool IsInteger(string s)
        {
            int i;
            return int.TryParse(s, out i);
        }

        public static bool IsNumeric(string s)
        {
            double d;
            // Parsing follows the current culture, so "1,5" is numeric only where the decimal
            // separator is a comma.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d);
        }

        public static bool IsNumber(object o)
        {
            // Only boxed numeric value types count; numeric strings, chars and null give false.
            return o is sbyte || o is byte || o is short || o is ushort || o is int || o is uint || o is long || o is ulong || o is float || o is double || o is decimal;
        }

        public static bool IsASCIILetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        public static string ReverseString(string s)
        {
            char[] arr = s.ToCharArray();
            Array.Reverse(arr);
            return new string(arr);
        }

        public static double s2d(string s)
        {
            return double.Parse(s, CultureInfo.CurrentCulture);
        }

        public static string Num2Calc(string s)
        {
            // Only the decimal separator is swapped with '.', and Num2View swaps it back, so under
            // a comma culture "1,5" becomes "1.5" and back again.
            return s.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
        }

        public static string Num2View(string s)
        {
            return s.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        }
    }
}
