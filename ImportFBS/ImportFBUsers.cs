using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Import;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Enums;
using Continua.Shared.Constants;
using Continua.Import.Utilities;

namespace ImportFBS
{
	/// <summary>
	/// This class is for importing FinalBuilder Server users into Continua CI.
	/// </summary>
	class ImportFBUsers : FBSImport
	{
		/// <summary>
		/// Cached from the membership service at the start of Import and kept in step as users are
		/// created, so duplicate checks need no further server round trips.
		/// </summary>
		private IList<UserDTO> _users;
		private IList<GroupDTO> _groups;
		private IList<RoleDTO> _roles;
		private IList<AccessControlListEntryDTO> _acls;

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public ImportFBUsers(ContinuaConnection conn, string logPath, string htmlPath)
			: base(conn, logPath, htmlPath)
		{
			// Name of the exported file the base Import reads into XmlDoc.
			this.importFile = "FBUsers.xml";
		}

		#endregion Constructor

		#region Public Interface

		/// <summary>
		/// Main import method for importing users from FBS.
		/// </summary>
		/// <param name="fbsProjectFolder">A standard XML definition of a FBS project</param>
		public void Import(string fbsProjectFolder, string defaultPassword)
		{
			try
			{
				// The base Import returns false when the export cannot be loaded; nothing is
				// written in that case.
				if (!this.Import(fbsProjectFolder))
				{
					return;
				}

				if (this.XmlDoc == null)
				{
					return;
				}
				Log.WriteLine("User Import Start: {0}", DateTime.Now);

				// Get users and roles
				this.With<IMembershipService>(x =>
				{
					// These caches must be filled before the user loop, because ImportUser,
					// ImportGroups and ImportAcls all read them.
					this._users = x.GetUsers().ToList();
					this._groups = x.GetGroups().ToList();
					this._roles = x.GetRoles().ToList();
					this._acls = x.GetAclEntriesForSecurable(WellKnownID.Application.Securable).ToList();
				});

				// Import users.
				XPathNodeIterator usersXML = Common.GetXmlIterator(this.XmlDoc, "/ArrayOfUser/User");
				// Set only when at least one account was created with the default password, so the
				// password notice is written only then.
				bool standardPwdChanged = false;

				AuthenticationMode authMode = AuthenticationMode.Continua;
				this.With<IMembershipService>(x =>
				{
					authMode = x.GetAuthMode();
				});

				while (usersXML.MoveNext())
				{
					// Standard users are created only when the server accepts Forms logins (Forms
					// or Mixed). In Ldap mode they are skipped and reported below.
					if (authMode == AuthenticationMode.Continua || authMode == AuthenticationMode.Mixed)
					{
						// FBS only supports Forms other Continua to import Standard users into Continua
						// then we don't import standard users and will create LDAP users at a later step
						if (usersXML.Current.GetAttribute("type", XSINAMESPACE) == "StandardUser")
						{
							UserDTO user = this.ImportUser(usersXML.Current, defaultPassword);

							if (user == null)
							{
								continue;
							}

							standardPwdChanged = true;

							this.ImportGroups(usersXML.Current, user);
						}
					}

					// Now create the Active Directory users (FBS supports LDAP.)
					// Do this regardless of authentication mode set in Continua because LDAP users have to exist
					// when Continua is set to LDAP mode, so may as well create them so users may switch to Mixed
					// mode.
					if (usersXML.Current.GetAttribute("type", XSINAMESPACE) == "ActiveDirectoryUser")
					{
						bool isLDAP = true;
						// In Forms mode a directory user becomes a standard account with the
						// default password, so that it can still log in.
						if (authMode == AuthenticationMode.Continua)
						{
							// If Continua is only set to support Forms auth then better create the LDAP user as a
							// Forms user, that way the admin can, at least, login to get more details.
							isLDAP = false;
						}

						UserDTO user = this.ImportUser(usersXML.Current, defaultPassword, isLDAP);

						if (user != null)
						{
							if (!isLDAP)
							{
								standardPwdChanged = true;
							}

							this.ImportGroups(usersXML.Current, user);
						}
					}
				}

				if (standardPwdChanged)
				{
					this.HtmlWriter.WriteLine("<p>Passwords cannot be ported from FinalBuilder Server to Continua. All standard users' passwords that were created have been set to the default password: '{0}'. These passwords will need to be updated within Continua.</p>", defaultPassword);
				}

				if (authMode == AuthenticationMode.Continua)
				{
					this.HtmlWriter.WriteLine("<p>Your Continua environment is currently setup to use Forms authentication which does not support Active Directory. This means that any Active Directory users that were setup in FinalBuilder Server have been created in Continua as Standard login users.</p>");
				}
				else if (authMode == AuthenticationMode.Windows)
				{
					this.HtmlWriter.WriteLine("<p>Your Continua environment is currently setup to use LDAP authentication which does not support standard login users. These users have not been imported into Continua as all users must be linked to an Active Directory account while Continua is set to use LDAP authentication.</p>");
				}

				// Save all the changes made to the users' groups
				this.SaveGroups();

				// Once all FBS users are imported ensure that the ACL entries are added for the groups
				this.ImportAcls();

				Log.WriteLine("User Import End: {0}", DateTime.Now);
				this.HtmlWriter.WriteLine("<h1 class=\"beginImport\">End FinalBuilder Server Import</h1>");
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred importing users from FBS to Continua CI: '{0}'", ex.Message);
				// Any failure ends the whole import after logging. The closing report lines are
				// not written in that case.
				return;
			}
		}

		#endregion Public Interface

		#region Methods

		/// <summary>
		/// Import fbs user into Continua
		/// </summary>
		private UserDTO ImportUser(XPathNavigator xml, string defaultPassword, bool isLDAP = false)
		{
			try
			{
				// The User constructor appends the domain to directory user names, so duplicate
				// checks compare the "name@domain" form.
				User user = new User(xml, defaultPassword, isLDAP);
				UserDTO userDTO = user.ConvertToUserDTO();
				userDTO = this.SaveUser(userDTO);

				if (userDTO != null)
				{
					if (this._users == null)
					{
						this._users = new List<UserDTO>();
					}

					// Added to the cache so that a later entry with the same name, in any letter
					// case, is matched in SaveUser instead of created twice.
					this._users.Add(userDTO);
				}

				return userDTO;
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred importing user data from FBS to Continua CI: '{0}'", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Saves the Continua user to the Continua CI server.
		/// </summary>
		/// <param name="user">A DTO of the user being saved to Continua.</param>
		/// <returns>A DTO of the saved Continua user.</returns>
		private UserDTO SaveUser(UserDTO user)
		{
			try
			{
				if (this._users != null)
				{
					// The comparison ignores case: "Bob" and "bob" are one user, and the existing
					// DTO is returned so its groups still get updated.
					UserDTO existingUser = this._users.FirstOrDefault(x => x.UserName.ToLower() == user.UserName.ToLower());
					if (existingUser != null)
					{
						Log.WriteLine("Unable to create new user '{0}' as this user already exists.", user.UserName);
						return existingUser;
					}
				}

				this.With<IMembershipService>(x =>
				{
					user = x.CreateUser(user);
				});

				Log.WriteLine("Created new user '{0}'.", user.UserName);
				this.HtmlWriter.WriteLine("<p>Created user '{0}'.</p>", user.UserName);
				return user;
			}
			catch (Exception ex)
			{
				Log.WriteLine("Unable to create new user '{0}'. The following error occurred: {1}", user.UserName, ex.Message);
			}

			// Null makes ImportUser skip the group import for this user.
			return null;
		}

		/// <summary>
		/// Import a new group and add all new users as members. 
		/// </summary>
		private GroupDTO ImportGroups(XPathNavigator xml, UserDTO user)
		{
			// The current node is re-parsed as its own document, so the absolute path "/User/..."
			// selects only this user's roles.
			XPathNodeIterator FBServerRoles = Common.GetXmlIterator(new XPathDocument(new System.IO.StringReader(xml.OuterXml)), "/User/Roles/RoleForServers");

			while (FBServerRoles.MoveNext())
			{
				GroupDTO group = null;
				try
				{
					XPathNavigator roleNameNav = FBServerRoles.Current.SelectSingleNode("RoleName");
					string groupName = roleNameNav == null ? "" : roleNameNav.Value;
					RoleDTO role = null;

					// The old server's "Administrator" role maps to the "Administrators" group and
					// the built-in system administrator role. The same mapping must stay in step
					// with ImportAcls.
					if (groupName == "Administrator")
					{
						groupName = "Administrators";
						role = this._roles.FirstOrDefault(x => x.Id == WellKnownID.Role.SystemAdministrator);
					}
					else
					{
						role = this._roles.FirstOrDefault(x => x.Name == groupName);
					}

					if (this._groups != null)
					{
						GroupDTO existingGroup = this._groups.FirstOrDefault(x => x.Name == groupName);
						if (existingGroup != null)
						{
							group = existingGroup;
							// The group is removed and then added back at the end of the step, so
							// the list holds one copy per name however many users join it.
							this._groups.Remove(group);
						}
						else
						{
							group = new GroupDTO();
							group.Name = groupName;
						}
					}
					else
					{
						group = new GroupDTO();
						group.Name = groupName;
					}

					// Add user as a member of the group
					if (group.Members == null ||
						!group.Members.Any(x => x.Id == user.Id))
					{
						// This relies on Members being non-null. A null list reaches here and
						// throws, and the group is then only logged.
						group.Members.Add(new EntityDTO(user.Id, user.UserName, WellKnownID.EntityKind.User));
					}

					// Add role to the group
					if (role != null && !group.Roles.Any(x => x.Id == role.Id))
					{
						group.Roles.Add(role);
					}

					// When the group cache is null this call throws, so Import fills the cache
					// first.
					this._groups.Add(group);
				}
				catch (Exception ex)
				{
					Log.WriteLine("The following error occurred importing group '{0}' to Continua: '{1}'.", group.Name, ex.Message);
				}
			}

			// Always returns null. Callers use only the side effects on the group cache.
			return null;
		}

		/// <summary>
		/// Save the changes made to the groups: add users, change group names, etc.
		/// </summary>
		private void SaveGroups()
		{
			foreach (var group in this._groups)
			{
				try
				{
					this.With<IMembershipService>(x =>
					{
						// An empty Guid marks a group that does not yet exist on the server.
						if (group.Id.ToString() == new Guid().ToString())
						{
							// New group
							GroupDTO result = x.CreateGroup(group);
							// The Id is copied back so that ImportAcls can find the ACL entry for
							// this group.
							group.Id = result.Id;

							Log.WriteLine("Created new group '{0}'", group.Name);
							this.HtmlWriter.WriteLine("<p>Created group '{0}'.</p>", group.Name);
						}
						else
						{
							GroupDTO result = x.UpdateGroup(group);
							group.Id = result.Id;

							Log.WriteLine("Updated group '{0}'", group.Name);
						}
					});
				}
				catch (Exception ex)
				{
					Log.WriteLine("The following error occurred importing group '{0}' to Continua: '{1}'.", group.Name, ex.Message);
				}
			}
		}

		/// <summary>
		/// Import new AccessControlListEntryDTO or add a new Role to existing ACl.
		/// </summary>
		private void ImportAcls()
		{
			foreach (var group in this._groups)
			{
				try
				{
					RoleDTO role = null;

					// Group names are matched to roles by name, except "Administrators", which
					// uses the well-known role as in ImportGroups.
					if (group.Name != "Administrators")
					{
						role = this._roles.FirstOrDefault(x => x.Name == group.Name);
					}
					else
					{
						role = this._roles.FirstOrDefault(x => x.Id == WellKnownID.Role.SystemAdministrator);
					}

					if (role != null)
					{
						// The Securable id is WellKnownID.Application.Securable
						// The securityentity is the group.ID and you'd add the role
						AccessControlListEntryDTO acl = this._acls.FirstOrDefault(x => x.SecurityEntity.Id == group.Id);
						if (acl == null)
						{
							// Create new ACL
							acl = new AccessControlListEntryDTO();
							acl.Id = WellKnownID.Application.Securable;
							acl.SecurityEntity = new EntityDTO(group.Id, group.Name, WellKnownID.EntityKind.Group);
							acl.Roles.Add(new EntityDTO(role.Id, role.Name, WellKnownID.EntityKind.Role));
						}
						else if (!acl.Roles.Any(x => x.Id == role.Id))
						{
							// Already exists so just add role
							acl.Roles.Add(new EntityDTO(role.Id, role.Name, WellKnownID.EntityKind.Role));
						}

						// SaveAcl decides between create and update by whether acl.Id is already
						// in the cache, so the cache must not be changed before this call.
						acl = this.SaveAcl(acl);
						if (acl != null)
						{
							// Add to list
							AccessControlListEntryDTO existingACL = this._acls.FirstOrDefault(x => x.Id == acl.Id);
							if (existingACL != null)
							{
								// The old entry is replaced with the one returned by the server,
								// so the next lookup sees the new roles.
								this._acls.Remove(existingACL);
							}

							this._acls.Add(acl);
						}
					}
				}
				catch (Exception ex)
				{
					Log.WriteLine("The following error occurred importing group '{0}' to Continua: '{1}'.", group.Name, ex.Message);
				}
			}
		}

		/// <summary>
		/// Creates or updates the new access control list entry for the group.
		/// </summary>
		/// <param name="acl">A DTO of the access control list entry for the group.</param>
		/// <returns>A DTO of the created or updated access control list entry.</returns>
		private AccessControlListEntryDTO SaveAcl(AccessControlListEntryDTO acl)
		{
			try
			{
				this.With<IMembershipService>(x =>
				{
					// The Securable id is WellKnownID.Application.Securable
					// The securityentity is the group.ID and you'd add the role
					if (this._acls.FirstOrDefault(y => y.Id == acl.Id) != null)
					{
						acl = x.UpdateAclEntry(WellKnownID.Application.Securable, acl);
						Log.WriteLine("Updated the access control list entry for the group '{0}'.", acl.SecurityEntity.Name);
					}
					else
					{
						acl = x.CreateAclEntry(WellKnownID.Application.Securable, acl);
						Log.WriteLine("Created the access control list entry for the group '{0}'.", acl.SecurityEntity.Name);
						this.HtmlWriter.WriteLine("<p>Created access control list for the group '{0}'.</p>", acl.SecurityEntity.Name);
					}
				});

				return acl;
			}
			catch (Exception ex)
			{
				Log.WriteLine("The following error occurred importing the access control list entry for the group '{0}': '{1}'.", acl.SecurityEntity.Name, ex.Message);
				return null;
			}
		}

		#endregion Methods
	}
}
