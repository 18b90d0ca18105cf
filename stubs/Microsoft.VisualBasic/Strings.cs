// Stand-in for Microsoft.VisualBasic.Strings: Debian's Mono has the Visual Basic runtime only as a
// reference assembly, and NuGet's Microsoft.VisualBasic lacks Strings. Only the members that
// EposWebComms calls, written from those callers: positions are 1-based as in Visual Basic.
using System;

namespace Microsoft.VisualBasic
{
    public static class Strings
    {
        public static string Mid(string str, int Start)
        {
            return Mid(str, Start, str == null ? 0 : str.Length);
        }

        public static string Mid(string str, int Start, int Length)
        {
            if (Start < 1) {
                throw new ArgumentException("Start is below 1.", "Start");
            }

            if (Length < 0) {
                throw new ArgumentException("Length is below 0.", "Length");
            }

            if (str == null || Start > str.Length) {
                return string.Empty;
            }

            return str.Substring(Start - 1, Math.Min(Length, str.Length - Start + 1));
        }

        public static string Trim(string str)
        {
            if (str == null) {
                return string.Empty;
            }
            // Only the plain space is stripped here, while the Visual Basic Trim also strips the
            // ideographic space U+3000.
            return str.Trim(' ');
        }
    }
}
