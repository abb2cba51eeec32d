/*
 * A user is both a stored security principal and an IIdentity. Its setters normalise data on the
 * way in: UserName is stored in lower case, Email is trimmed, and passwords are kept only as the
 * output of StringExtensionsUtils.Hash, which Authenticate compares against. The static Anonymous
 * and System properties build fresh, protected instances carrying the well-known Ids. The IsGuest,
 * IsSystem and IsAnonymous properties recognise the special accounts purely by Id.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Principal;
using Continua.API;
using Continua.Core.EntityValidation;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;
using System;
using System.Net;

namespace Continua.Core.Entities
{
	public class User : SecurityEntity, IIdentity, IUser
	{
		public User()
		{
			UserProperties = new List<UserProperty>();
		}

		public User(string userName, string firstName, string lastName, string email, bool enabled)
			: this()
		{
			UserName = userName;
			FirstName = firstName;
			// A null last name becomes empty, which LastName's Required attribute allows; FullName
			// then shows only the first name.
			LastName = lastName ?? String.Empty;
			Email = email;
			Enabled = enabled;
		}

		public User(string userName, string firstName, string lastName, string email, bool enabled, SystemEntityPermission permissions)
			: this(userName, firstName, lastName, email, enabled)
		{
			IsEditable = permissions.IsEditable;
			IsDeletable = permissions.IsDeletable;
			IsSystemDefined = permissions.IsSystemDefined;
		}

		[Required]
		[StringLength(128)]
		public virtual string FirstName { get; set; }

		[Required(AllowEmptyStrings = true)]
		[StringLength(128)]
		public virtual string LastName { get; set; }

		private string _email;
		[Required]
		[StringLength(256)]
		public virtual string Email
		{
			get
			{
				return _email;
			}
			set
			{
				_email = !String.IsNullOrEmpty(value) ? value.Trim() : value;
			}
		}

		public virtual bool Enabled { get; set; }

		public virtual bool? SyncNameWithLdap { get; set; }

		public virtual bool? SyncEmailWithLdap { get; set; }

		public virtual IList<UserProperty> UserProperties { get; set; }

		/// <summary>
		/// No constructor sets this, so it stays null until assigned.
		/// </summary>
		public virtual IList<string> UserPreferencesPlugIns { get; set; }

		public virtual bool IsGuest
		{
			get
			{
				return (this.Id == WellKnownID.User.Guest);
			}
		}

		public virtual bool IsSystem
		{
			get
			{
				return (this.Id == WellKnownID.User.System);
			}
		}

		public virtual bool IsAnonymous
		{
			get
			{
				return (this.Id == WellKnownID.User.Anonymous);
			}
		}

		private string _loweredUserName;

		[Required]
		[StringLength(128)]
		public virtual string UserName
		{
			get
			{
				return this._loweredUserName;
			}

			set
			{
				// Lowered with the invariant culture on set, so "Admin" is stored and returned as
				// "admin"; the original casing is not kept, and Name returns the same lowered
				// value.
				this._loweredUserName = value == null ? null : value.ToLowerInvariant();
			}
		}

		[StringLength(128)]
		public virtual string LdapSid { get; set; }

		public virtual bool IsLdapUser
		{
			get
			{
				return !string.IsNullOrEmpty(LdapSid);
			}
		}

		[StringLength(256)]
		public virtual string Password { get; protected set; }

		public virtual void SetPassword(string password)
		{
			// Only the result of StringExtensionsUtils.Hash is kept; Authenticate hashes the
			// supplied password the same way to compare.
			Password = StringExtensionsUtils.Hash(password);
		}

		[StringLength(256)]
		public virtual string TemporaryPassword { get; protected set; }

		public virtual void SetTemporaryPassword(string password)
		{
			TemporaryPassword = StringExtensionsUtils.Hash(password);
		}

		public virtual Guid PasswordResetLinkToken { get; set; }

		public virtual DateTime? PasswordResetExpires { get; set; }

		public virtual bool Authenticate(NetworkCredential credentials)
		{
			NetworkCredential credentialsToAuthenticate = credentials;

			if (credentialsToAuthenticate == null)
			{
				throw new ArgumentException("The expected credentials are to be of type 'NetworkCredential'.");
			}

			// For the guest account with no stored password, exactly the empty string is accepted;
			// a null or any other password falls through to the hash comparison.
			if ((this.Id == WellKnownID.User.Guest) && (credentialsToAuthenticate.Password == string.Empty) && (Password == null))
			{
				return true;
			}

			// Ordinal comparison of the stored hash with the hash of the supplied password;
			// TemporaryPassword is not consulted here.
			return String.Equals(Password, StringExtensionsUtils.Hash(credentialsToAuthenticate.Password), StringComparison.Ordinal);
		}

		public override string ToString()
		{
			return this.FullName;
		}

		public virtual string AuthenticationType
		{
			get
			{
				return "Continua";
			}
		}

		public virtual bool IsAuthenticated
		{
			get
			{
				// Always true, so any User used as an IIdentity counts as authenticated, Anonymous
				// included.
				return true;
			}
		}

		public virtual string Name
		{
			get { return this.UserName; }
		}

		[SkipRecursiveValidation]
		public static User Anonymous
		{
			get
			{
				// Each read builds a new instance; because equality uses Id, separate reads still
				// compare equal. Id is set after construction because the constructors take none.
				User anon =
					new User("Anonymous", "Anony", "Mous", string.Empty, true, new SystemEntityPermission()
					{
						IsSystemDefined = true,
						IsDeletable = false,
						IsEditable = false,
					});

				anon.Id = WellKnownID.User.Anonymous;
				return anon;
			}
		}

		[SkipRecursiveValidation]
		public static User System
		{
			get
			{
				User sys =
					new User("System", "System", "System", string.Empty, true, new SystemEntityPermission()
					{
						IsSystemDefined = true,
						IsDeletable = false,
						IsEditable = false,
					});

				sys.Id = WellKnownID.User.System;
				return sys;
			}
		}

		public virtual string FullName
		{
			get
			{
				// A whitespace-only last name counts as missing, so no trailing space is added.
				if (string.IsNullOrWhiteSpace(this.LastName))
				{
					return this.FirstName;
				}

				return this.FirstName + " " + this.LastName;
			}
		}
	}

	public class UserProperty
	{
		public UserProperty()
		{
		}

		public UserProperty(Guid userId, string propertyName, string propertyValue)
		{
			UserId = userId;
			PropertyName = propertyName;
			PropertyValue = propertyValue;
		}

		public virtual Guid Id { get; set; }

		[Required]
		public virtual Guid UserId { get; set; }

		[StringLength(128)]
		public virtual string PropertyName { get; set; }

		[StringLength(10485760)]
		public virtual string PropertyValue { get; set; }
	}
}
