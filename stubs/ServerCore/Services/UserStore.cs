// Stand-in for the server core: the users the membership service keeps, as the core's User entities (008). All user
// handling is here: validation by the entity's own rules, password hashing and checking by the entity.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using Continua.Common.Enums;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Shared.Constants;
using Continua.Shared.Data;

namespace Continua.Server.Services
{
	internal class UserStore
	{
		private readonly Table<User> _users;
		private readonly AuthenticationMode _authenticationMode;

		public UserStore(DataStore store, AuthenticationMode authenticationMode)
		{
			_users = store.Table<User>();
			_authenticationMode = authenticationMode;
			if (_users.Get(WellKnownID.User.Guest) == null)
			{
				var guest = new User("guest", "Guest", string.Empty, string.Empty, false, SystemDefinedEntities.GetDefaultPermissionsForEntity(WellKnownID.User.Guest)) { Id = WellKnownID.User.Guest };
				_users.Save(guest.Id, guest);
			}
		}

		public IEnumerable<User> All()
		{
			return _users.All();
		}

		public User Get(Guid id)
		{
			return _users.Get(id);
		}

		public User FindByName(string userName)
		{
			return _users.Find(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
		}

		public User FindBySid(string sid)
		{
			return _users.Find(u => u.LdapSid != null && string.Equals(u.LdapSid, sid, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Checks the user against the entity's rules and stores it; a password given is kept as its hash, a SID not given
		/// (the user form has none) stays as it was.
		/// </summary>
		public User Save(UserDTO user, bool isNew)
		{
			var sameName = FindByName(user.UserName);
			if (sameName != null && (isNew || sameName.Id != user.Id))
			{
				throw ServiceHelpers.Invalid($"A user named '{user.UserName}' already exists.");
			}
			if (isNew && string.IsNullOrEmpty(user.Sid))
			{
				// the forms of Windows mode ask for the SID of a directory user, who needs no password
				ServiceHelpers.RequireText(user.Password, _authenticationMode == AuthenticationMode.Windows ? "The Windows account SID" : "The password");
			}

			var entity = isNew ? new User { Id = Guid.NewGuid() } : ServiceHelpers.Require(Get(user.Id), "user", user.Id);
			if (!isNew && !entity.IsEditable)
			{
				throw ServiceHelpers.Invalid($"The user '{entity.UserName}' can't be changed.");
			}
			var changed = new User(user.UserName?.Trim(), user.FirstName, user.LastName, user.Email, user.Enabled) { LdapSid = user.Sid ?? entity.LdapSid };
			var results = new List<ValidationResult>();
			if (!Validator.TryValidateObject(changed, new ValidationContext(changed), results, true))
			{
				throw ServiceHelpers.Invalid(string.Join(" ", results.Select(r => r.ErrorMessage)));
			}

			entity.UserName = changed.UserName;
			entity.FirstName = changed.FirstName;
			entity.LastName = changed.LastName;
			entity.Email = changed.Email;
			entity.Enabled = changed.Enabled;
			entity.LdapSid = changed.LdapSid;
			if (!string.IsNullOrEmpty(user.Password))
			{
				entity.SetPassword(user.Password);
			}
			_users.Save(entity.Id, entity);
			return entity;
		}

		public User Remove(Guid id)
		{
			return _users.Remove(id);
		}

		public bool Authenticate(User user, string password)
		{
			return password != null && user.Authenticate(new NetworkCredential(user.UserName, password));
		}

		public static void SetProperty(User user, string name, string value)
		{
			var property = user.UserProperties.FirstOrDefault(p => string.Equals(p.PropertyName, name, StringComparison.OrdinalIgnoreCase));
			if (property == null)
			{
				user.UserProperties.Add(new UserProperty(user.Id, name, value));
			}
			else
			{
				property.PropertyValue = value;
			}
		}

		public static UserDTO ToDTO(User user)
		{
			return new UserDTO
			{
				Id = user.Id,
				UserName = user.UserName,
				FirstName = user.FirstName,
				LastName = user.LastName,
				Email = user.Email,
				Enabled = user.Enabled,
				IsLdapUser = user.IsLdapUser,
				Sid = user.LdapSid,
				SyncEmailWithLdap = user.SyncEmailWithLdap ?? false,
				SyncNameWithLdap = user.SyncNameWithLdap ?? false
			};
		}
	}
}
