/*
 * Plain settable holder for a project's name and Id plus the Ids of its deployment process and
 * variable set, with no validation.
 */
namespace Continua.Modules.Builds.EventHandlers.OctopusDeploy
{
    public class ProjectDetails
    {
        #region Constructors

        public ProjectDetails()
        {
        }

        #endregion Constructors

        #region Public Properties

        public string Name { get; set; }
        public string Id { get; set; }
        public string DeploymentProcessId { get; set; }
        public string VariableSetId { get; set; }

        #endregion Public Properties
    }
}
