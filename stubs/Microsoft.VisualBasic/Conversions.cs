// Stand-in for Microsoft.VisualBasic.CompilerServices.Conversions: Debian's Mono has the Visual Basic
// runtime only as a reference assembly. Only the members that EposWebComms calls, written from those
// callers: a string that is no number throws InvalidCastException, as their catch blocks expect.
using System;
using System.Globalization;

namespace Microsoft.VisualBasic.CompilerServices
{
    /// <summary>
    /// Unlike the Visual Basic runtime, which also reads &amp;H hex and &amp;O octal strings, this
    /// stub parses only decimal numbers and throws for those.
    /// </summary>
    public static class Conversions
    {
        public static double ToDouble(string Value)
        {
            double dRet;

            if (Value == null) {
                return 0;
            }

            if (!double.TryParse(Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out dRet)) {
                throw new InvalidCastException("\"" + Value + "\" is not a number.");
            }
            return dRet;
        }

        public static int ToInteger(string Value)
        {
            return checked((int)ToLong(Value));
        }

        public static long ToLong(string Value)
        {
            long lRet;

            if (Value != null && long.TryParse(Value, NumberStyles.Integer, CultureInfo.CurrentCulture, out lRet)) {
                return lRet;
            }
            return checked((long)Math.Round(ToDouble(Value)));
        }
    }
}
