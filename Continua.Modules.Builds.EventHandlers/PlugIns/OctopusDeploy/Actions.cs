/*
 * Three actions with implicit values 0 to 2: create, deploy and promote.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy;

public enum Actions
{
    Create,
    Deploy,
    Promote
}
