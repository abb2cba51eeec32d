/*
 * Ordered steps of the build export wizard, numbered from 1.
 */
namespace Continua.Web.Builds.Enums
{
    public enum ExportWizardStep
    {
        Configurations = 1,
        Repositories,
        Variables,
        SharedResources,
        FileDetails,
        Finished
    }
}
