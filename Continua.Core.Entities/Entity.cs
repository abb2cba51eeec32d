/*
 * Base for entities identified by a Guid Id, with Archived as a shared flag; Equals and
 * GetHashCode both use only Id, so two instances with the same Id are equal even when their other
 * properties differ.
 */
using Continua.Core.EntityInterfaces;
using System.Collections.Generic;

namespace Continua.Core.Entities
{
	public abstract class Entity<T> : IEntity
			where T : Entity<T>
	{
		public virtual System.Guid Id { get; set; }
		public virtual bool Archived { get; set; }

		public virtual bool CanSendChangeMessage(Dictionary<string, object> propertyMap)
		{
			return true;
		}

		public virtual bool IsTypeChange(Dictionary<string, object> propertyMap)
		{
			return false;
		}

		public override bool Equals(object obj)
		{
			// Any Entity<T> subtype passes this cast, so under SecurityEntity a User and a Group
			// sharing an Id compare equal; two new instances both still at Guid.Empty are also
			// equal.
			Entity<T> compareTo = obj as Entity<T>;

			return ((compareTo != null) &&
				(this.Id == compareTo.Id));
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
	}
}
