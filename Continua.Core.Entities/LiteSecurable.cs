/*
 * Lightweight ISecurable carrying only an Id, a type and a parent, for use where the full entity
 * is not loaded; by default its parent is the RootSecurable singleton.
 */
using System;
using Continua.Core.EntityInterfaces;

namespace Continua.Core.Entities
{
	public class LiteSecurable : ISecurable
	{
		public LiteSecurable(System.Guid securableId, SecurableType securableType)
			: this(securableId, securableType, RootSecurable.Instance)
		{ }

		public LiteSecurable(System.Guid securableId, SecurableType securableType, ISecurable parentSecurable)
		{
			this.Id = securableId;
			// A null parent falls back to the root singleton, so ParentSecurable is never null
			// right after construction.
			this.ParentSecurable = parentSecurable ?? RootSecurable.Instance;
			this.Type = securableType;
		}

		public System.Guid Id { get; set; }

		public ISecurable ParentSecurable { get; set; }

		public SecurableType Type { get; set; }

		public virtual SecurableType GetSecurableType()
		{
			return Type;
		}

		public virtual string GetSecurableName()
		{
			// No name is held, so callers always get null here.
			return null;
		}
	}
}
