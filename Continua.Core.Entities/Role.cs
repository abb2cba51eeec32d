/*
 * A role is a named security principal that carries a list of permission strings, plus the
 * system-defined, editable and deletable flags shared by all security entities.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Continua.Core.Entities
{
	public class Role : SecurityEntity
	{
		public Role()
			: this(null, null, null)
		{ }

		public Role(string name)
			: this(name, null, null)
		{ }

		public Role(string name, string description, IEnumerable<string> permissions)
		{
			Name = name;
			Description = description;
			// The incoming sequence is copied into a new list, so later changes to the caller's
			// collection do not reach the role; null gives an empty list, never a null
			// Permissions.
			Permissions = permissions == null ? new List<string>() : new List<string>(permissions);
		}

		public Role(string name, SystemEntityPermission Permissions)
			: this(name)
		{
			// These run after the base constructor's defaults (editable, deletable, not system
			// defined), so the passed values win.
			IsEditable = Permissions.IsEditable;
			IsDeletable = Permissions.IsDeletable;
			IsSystemDefined = Permissions.IsSystemDefined;
		}

		[Required]
		[StringLength(128)]
		public virtual string Name { get; set; }

		[StringLength(1024)]
		public virtual string Description { get; set; }

		public virtual IList<string> Permissions { get; set; }

		public override string ToString()
		{
			return Name;
		}
	}
}
