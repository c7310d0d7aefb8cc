/*
 * Formats message text with the invariant culture rather than the thread's current culture.
 */
using System.Globalization;

namespace VelmeVel.Caching
{
    static class ExceptionMessage
    {
        public static string Format(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
