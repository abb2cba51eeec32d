/*
 * Ordered steps of the build import wizard, numbered from 1 through Finished.
 */
namespace Continua.Web.Builds.Enums
{
    public enum ImportWizardStep
    {
        FileAndProjectDetails = 1,
        Configurations,
        Repositories,
        Variables,
        SharedResources,
        IssueConnectors,
        Options,
        Finished
    }
}
