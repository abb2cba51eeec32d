/*
 * Plain data holder for the two sides of a pull request, head and base, each described by a label,
 * a ref and a sha; @base and @ref use the verbatim prefix because base and ref are C# keywords.
 */
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.HttpRequest;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Stepping;
using Continua.Stepping.Common;
using Newtonsoft.Json;
using NuGet.Versioning;
using RestSharp;
using RestSharp.Authenticators;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    public class PullRequestInfo
    {
        public RepoInfo head { get; set; }

        public RepoInfo @base { get; set; }

        public class RepoInfo
        {
            public string label { get; set; }

            public string @ref { get; set; }

            public string sha { get; set; }
        }
    }
}
