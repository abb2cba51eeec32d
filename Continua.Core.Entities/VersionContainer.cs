/*
 * Base for entities that keep an ordered history of versions of type T, numbering each appended
 * version and tracking the newest one as Latest.
 */
using System;
using Continua.Core.EntityInterfaces;
using Continua.Core.EntityValidation;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Continua.Core.Entities
{
	[Serializable]
	public abstract class VersionContainer<T> : Entity<T>
			where T : Entity<T>, IVersioned<T>
	{
		protected VersionContainer()
		{
			this.Versions = new List<T>();
		}
		[SkipRecursiveValidation]
		[XmlIgnore]
		public virtual IList<T> Versions { get; set; }

		public virtual T Latest { get; protected set; }

		public virtual void AppendVersion(T newVersion)
		{
			// Numbering follows Latest, not the list count: the first version gets 1, and with
			// Latest at 3 the next gets 4. Latest is only set here.
			newVersion.Version = this.Latest == null ? 1 : this.Latest.Version + 1;
			this.Versions.Add(newVersion);
			this.Latest = newVersion;
		}
	}
}
