// Stand-in for the server core: lists the extensions the server loaded.
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Server.Extensions;

namespace Continua.Server.Services
{
	public class ServerExtensionService : IServerExtensionService
	{
		public IEnumerable<ExtensionInfoDTO> GetServerExtensions()
		{
			return ExtensionRegistry.Current.Extensions.Select(e => new ExtensionInfoDTO
			{
				Name = e.Extension.ExtensionName,
				Description = e.Extension.ExtensionDescription,
				Version = e.Assembly.GetName().Version.ToString(),
				AssemblyName = e.Assembly.GetName().Name
			}).ToList();
		}
	}
}
