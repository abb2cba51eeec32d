/*
 * The modes the program can be run in, six in all.
 */
namespace Continua.Shared.Application
{
	public enum RunMode
	{
		Service,
		Console,
		Install,
		Uninstall,
		Migrate,
		Help
	}
}
