/*
 * A group is a security principal that holds a list of member principals, which can be users or
 * other groups. The permission constructor copies the editable, deletable and system-defined flags
 * over the defaults that SecurityEntity sets. The recursive walk flattens nested membership into
 * one collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Continua.Core.Entities;

namespace Continua.Core.Entities
{
	public class Group : SecurityEntity
	{
		public Group()
		{
			Members = new List<SecurityEntity>();
		}

		public Group(string name)
			: this()
		{
			Name = name;
		}

		public Group(string name, SystemEntityPermission permissions)
			: this(name)
		{
			IsEditable = permissions.IsEditable;
			IsDeletable = permissions.IsDeletable;
			IsSystemDefined = permissions.IsSystemDefined;
		}

		[Required]
		[StringLength(128)]
		public virtual string Name { get; set; }

		[StringLength(1024)]
		public virtual string Description { get; set; }

		[StringLength(256)]
		public virtual string LdapName { get; set; }

		[StringLength(128)]
		public virtual string LdapSid { get; set; }

		public virtual IList<SecurityEntity> Members { get; protected set; }

		protected internal override void GetEntitiesRecursiveForTesting(Collection<SecurityEntity> members)
		{
			// Depth-first walk: each member not yet in the collection (matched by Id) is added and
			// then asked for its own members, so a group reached twice, or a cycle of groups, is
			// expanded only once.
			foreach (SecurityEntity member in Members)
			{
				if (members.FirstOrDefault(x => x.Id == member.Id) == null)
				{
					members.Add(member);
					member.GetEntitiesRecursiveForTesting(members);
				}
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
