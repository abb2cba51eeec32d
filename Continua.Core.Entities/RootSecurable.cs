/*
 * Singleton top of the securable chain: its Id is the application's well-known securable Id, and
 * its null ParentSecurable marks the end of the chain.
 */
using Continua.Core.EntityInterfaces;
using Continua.Shared.Constants;

namespace Continua.Core.Entities
{
	public class RootSecurable : ISecurable
	{
		/// <summary>
		/// The constructor is private, so the static instance is the only one.
		/// </summary>
		private RootSecurable() { }

		private static readonly ISecurable _instance = new RootSecurable();

		public System.Guid Id
		{
			get { return WellKnownID.Application.Securable; }
		}

		public ISecurable ParentSecurable
		{
			get { return null; }
		}

		public static ISecurable Instance
		{
			get
			{
				return _instance;
			}
		}

		public virtual SecurableType GetSecurableType() => SecurableType.Root;

		public virtual string GetSecurableName()
		{
			return null;
		}
	}
}
