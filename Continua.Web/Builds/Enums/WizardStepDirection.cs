/*
 * Which way a wizard moves: back, forward, or not at all.
 */
namespace Continua.Web.Builds.Enums
{
    public enum WizardStepDirection
    {
        Previous,
        Next,
        None
    }
}
