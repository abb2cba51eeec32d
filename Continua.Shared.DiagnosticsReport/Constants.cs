using System;

namespace Continua.Shared.DiagnosticsReport
{
    /// <summary>
    /// Default times for report details that have not been set yet.
    /// </summary>
    internal static class Constants
    {
        public static readonly DateTime MinDateTimeUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public static readonly DateTime MinDateTimeLocal = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Local);
    }
}
