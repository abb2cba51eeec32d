using System.Configuration;
using System.Globalization;
using System.Web.Mvc;
using Continua.Web.Utils;

namespace Continua.Web.Controllers
{
    public class DynamicScriptsController : Controller
    {
        /// <summary>
        /// Cached without end, per Accept-Language and id, because the result depends only on the
        /// request culture.
        /// </summary>
        [OutputCache(Duration = int.MaxValue, VaryByHeader = "Accept-Language", VaryByParam = "id")]
        public JavaScriptResult LocalisationVariables()
        {
            //Expose a subset of localisation variables to JavaScript
            var currentLocale = CultureInfo.CurrentUICulture.Name;
            var format = CultureInfo.CurrentUICulture.DateTimeFormat;
            var dateFormat = DatePickerUtils.ConvertDateFormatForDatePicker(format.ShortDatePattern);
            // Any capital H in the long time pattern counts as a 24 hour clock.
            var timeFormatIs24H = format.LongTimePattern.Contains("H");
            
            var timeFormat = format.LongTimePattern;
            // The app setting overrides the culture's clock; only values beginning "12" or "24"
            // have any effect, and a missing setting keeps the culture's clock.
            var timeFormat24HConfig = ConfigurationManager.AppSettings["Continua.Web.TimePickerHoursFormat"] ?? "";
            timeFormat24HConfig = timeFormat24HConfig.Trim();

            // if the time format has HH for "2 digit 24 hour", convert it to the 12 hour format so that DatePickerUtils.ConvertDateFormatForTimePicker can handle it properly.
            // if the time format has hh for "2 digit 12 hour", convert it to the 24 hour format
            if (timeFormatIs24H && timeFormat24HConfig.StartsWith("12"))
            {
                timeFormat = DatePickerUtils.ReplaceWith12HourClock(timeFormat);
            }
            else if (!timeFormatIs24H && timeFormat24HConfig.StartsWith("24"))
            {
                timeFormat = DatePickerUtils.ReplaceWith24HourClock(timeFormat);
            }

            var timePickerTimeFormat = DatePickerUtils.ConvertDateFormatForTimePicker(timeFormat);
            // The values go into single-quoted JavaScript strings, so a pattern holding a quote
            // would break the script.
            var script =
                $"__currentLocaleDateFormat='{dateFormat}';\n" +
                $" __currentLocaleTimeFormat='{timePickerTimeFormat}';\n" +
                $" __currentLocaleDateTimeFormat='{dateFormat} {timePickerTimeFormat}';\n" +
                $"__currentLocale='{currentLocale}';";
            return JavaScript(script);
        }
    }
}
