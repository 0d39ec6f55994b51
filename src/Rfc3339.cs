using System;
using System.Globalization;

namespace Calrotor.MobileBridge.WebService
{
    /// <summary>
    /// RFC 3339 time stamps (such as 2026-12-14T08:30:00.000+01:00 or 2026-12-14T07:30:00Z), as the API writes and reads them.
    /// </summary>
    public static class Rfc3339
    {
        private static readonly string[] Formats =
        {
            "yyyy'-'MM'-'dd'T'HH':'mm':'ssK",
            "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK"
        };

        public static string ToRFC3339(this DateTimeOffset timestamp)
        {
            return timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffzzz", CultureInfo.InvariantCulture);
        }

        public static bool TryParseRFC3339(this string text, out DateTimeOffset timestamp)
        {
            return DateTimeOffset.TryParseExact(text, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp);
        }

        /// <exception cref="FormatException">the text is no RFC 3339 time stamp</exception>
        public static DateTimeOffset FromRFC3339(this string text)
        {
            DateTimeOffset timestamp;
            if (!text.TryParseRFC3339(out timestamp))
                throw new FormatException(string.Format("'{0}' is not an RFC 3339 time stamp", text));
            return timestamp;
        }
    }
}
