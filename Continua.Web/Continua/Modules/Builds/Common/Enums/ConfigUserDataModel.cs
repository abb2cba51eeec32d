/*
 * Model with one settable flag, ShowPinned, defaulting to false.
 */
namespace Continua.Modules.Builds.Common.Enums
{
    using Continua.Common.SharedResources;

    public class ConfigUserDataModel
    {
        public bool ShowPinned { get; set; }
    }
}
