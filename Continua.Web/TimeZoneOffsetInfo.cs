/*
 * Carries two optional offset values, Standard and DST, plus a Minutes count.
 */
namespace Continua.Web
{
    public class TimeZoneOffsetInfo
    {
        public int? Standard { get; set; }
        public int? DST { get; set; }
        public int Minutes { get; set; }
    }
}
