/*
 * Entry point that passes the command-line arguments to ServerService.Run.
 */
namespace Continua.Server.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            new ServerService().Run(args);
        }
    }
}
