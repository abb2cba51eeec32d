/*
 * Base for the security principals Group, Role and User. It sets the default protection flags and
 * gives a generic cast helper. It also offers a member walk that returns nothing unless a subclass
 * overrides it.
 */
using Continua.Core.EntityInterfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Continua.Core.Entities
{
	public abstract class SecurityEntity : Entity<SecurityEntity>
	{
		protected SecurityEntity()
		{
			// Defaults are not system defined, editable and deletable; constructors that take a
			// SystemEntityPermission overwrite these afterwards.
			MemberOfGroups = new List<Group>();
			IsSystemDefined = false;
			IsEditable = true;
			IsDeletable = true;
		}

		public virtual IEnumerable<Group> MemberOfGroups { get; protected set; }

		public virtual IEnumerable<SecurityEntity> GetEntitiesForTesting()
		{
			var results = new Collection<SecurityEntity>();
			// The starting entity is not added itself, so the result holds only what the overrides
			// reach; for a type that does not override, the result is empty.
			GetEntitiesRecursiveForTesting(results);
			return results;
		}

		public virtual T As<T>() where T : SecurityEntity
		{
			// Returns null when the entity is not a T, instead of throwing.
			return this as T;
		}

		protected internal virtual void GetEntitiesRecursiveForTesting(Collection<SecurityEntity> members)
		{
		}

		public virtual bool IsSystemDefined { get; set; }

		public virtual bool IsEditable { get; set; }

		public virtual bool IsDeletable { get; set; }
	}
}
