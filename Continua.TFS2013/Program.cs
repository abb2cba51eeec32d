/*
 * Entry point for the 2013 build: Main runs a Program whose application supplies this build's
 * TFSClient.
 */
using System.Net.NetworkInformation;

using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.Client;

using Continua.Modules.Builds.TeamFoundation;
using Continua.TFS.Common;

namespace Continua.TFS2013
{
  public class Application : ApplicationBase
  {
    protected override ITFSClient LoadClient(string tfsVersion)
    {
        // The tfsVersion argument is ignored, so every request gets the 2013 client.
        return new TFSClient();
    }
  }

  internal class Program : ProgramBase
  {
    protected override ApplicationBase GetApplication()
    {
      return new Application();
    }

    public static void Main(string[] args)
    {
      Program p = new Program();
      p.Run(args);
    }
  }
}
