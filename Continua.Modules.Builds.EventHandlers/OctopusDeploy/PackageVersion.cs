/*
 * Pairs a deployment step name with a version string, as a plain settable data holder with no
 * logic.
 */
namespace Continua.Modules.Builds.EventHandlers.OctopusDeploy
{
    public class PackageVersion
    {
        #region Constructors

        public PackageVersion()
        {
        }

        #endregion Constructors

        #region Public Properties

        public string StepName { get; set; }
        public string Version { get; set; }

        #endregion Public Properties
    }
}
