// ilStandardLIB: helper library of the project (application folder, stream and string helpers).
using System;
using System.IO;
using System.Text;

namespace ILStandardLIB
{
    public static class ilStandardLIB
    {
        public static string ApplicationFolder
        {
            get
            {
                // Trailing separators are trimmed, so callers add their own.
                return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        public static string StreamToStr(Stream stream)
        {
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Returns the text before the first ordinal match of token and leaves in s what follows
        /// it; without a match it returns all of s and empties s. Example: "a;b;c" with ";" gives
        /// "a" and leaves "b;c".
        /// </summary>
        public static string StrUpToToken(ref string s, string token)
        {
            string res = s;
            int pos = s.IndexOf(token, StringComparison.Ordinal);
            if (pos < 0)
                s = "";
            else
            {
                res = s.Substring(0, pos);
                s = s.Substring(pos + token.Length);
            }
            return res;
        }
    }
}
