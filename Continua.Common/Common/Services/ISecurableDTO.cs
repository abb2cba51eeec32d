using System.Collections.Generic;

namespace Continua.Common.Services.DataTransferObjects
{
	/// <summary>
	/// An entity that carries the caller's permissions on it.
	/// </summary>
	public interface ISecurableDTO
	{
		IEnumerable<PermissionDTO> Permissions { get; }
	}
}
