/*
 * Pairs a plug-in description and an optional plug-in DTO with time-zone offset information, which
 * cannot be changed after construction.
 */
using Continua.API.PlugIns;
using Continua.Plugins.DTO;

namespace Continua.Web.Models
{
    public class PlugInModel
    {
        public PlugInModel(TimeZoneOffsetInfo timeZoneOffsetInfo)
        {
            TimeZoneOffsetInfo = timeZoneOffsetInfo;
        }

        public PlugInModel(TimeZoneOffsetInfo timeZoneOffsetInfo, PlugInDescription description)
            : this(timeZoneOffsetInfo, description, null)
        {
        }

        /// <summary>
        /// Both longer constructors chain to the first, so TimeZoneOffsetInfo is always set; the
        /// two-argument form leaves PlugIn null.
        /// </summary>
        public PlugInModel(TimeZoneOffsetInfo timeZoneOffsetInfo, PlugInDescription description, PlugInDTO plugIn) : this(timeZoneOffsetInfo)
        {
            PlugInDescription = description;
            PlugIn = plugIn;
        }

        public PlugInDTO PlugIn { get; set; }
        public PlugInDescription PlugInDescription { get; set; }
        public TimeZoneOffsetInfo TimeZoneOffsetInfo { get; }
    }
}
