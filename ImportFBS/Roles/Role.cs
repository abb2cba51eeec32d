/*
 * Reads a role from an XML node into a RoleDTO holding its name, its description and a
 * de-duplicated list of translated permission strings. The constructor re-parses the node's XML to
 * walk its Permission elements. It sends each element's text through GetPermissions and appends
 * only the names it does not already hold. CleanupPermissions can afterwards collapse a category
 * into one wildcard entry when the role holds as many entries in it as the supplied totals.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Continua.Import;
using System.Xml.XPath;
using Continua.Common.Services.DataTransferObjects;

namespace ImportFBS.Roles
{
    class Role : RoleDTO
    {
		public Role(XPathNavigator xml)
		{
			// A missing Name or Description element leaves that property unset.
			var node = xml.SelectSingleNode("Name");
			if (node != null)
			{
				Name = node.Value;
			}

			node = xml.SelectSingleNode("Description");

			if (node != null)
			{
				Description = node.Value;
			}

			Permissions = new List<string>();
			var permissions = GetPermissionsXml(xml);
			while (permissions.MoveNext())
			{
				// A name that GetPermissions does not recognise yields null and adds nothing. Many
				// source names share one translation, so the Any check keeps a single copy; for
				// example, CreateTriggers and StopProjects together give "Projects.View" only
				// once.
				var perms = GetPermissions(permissions.Current.InnerXml);
				if (perms != null)
				{
					foreach (var permission in perms)
					{
						if (!Permissions.Any(x => x.Equals(permission)))
						{
							Permissions.Add(permission);
						}
					}
				}
			}

		}

		/// <summary>
		/// Copies the name, description and permissions into a fresh instance of the base RoleDTO
		/// type.
		/// </summary>
		public RoleDTO ConvertToRoleDTO()
		{
			var resultRole = new RoleDTO();
			resultRole.Name = Name;
			resultRole.Description = Description;
			resultRole.Permissions = Permissions;

			return resultRole;
		}

		public bool IsAdministratorRole()
		{
	
			// Matching ignores case, so "administrator" or "ADMINISTRATOR" also counts.
			if (Name.Equals("Administrator", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return false;
		}

		// This method translates FinalBuilder Server permissions to Continua equivalents.
		private static IEnumerable<string> GetPermissions(string permissionName)
		{
			// An unlisted name leaves this list empty, and the method then returns null instead of
			// an empty sequence.
			var result = new List<string>();

			switch (permissionName)
			{
				case "CreateUsers":
				case "DeleteUsers":
				case "ModifyUsers":
				case "CreateRoles":
				case "DeleteRoles":
				case "ModifyRoles":
				case "AssignRoles":
					result.Add("Administration.Administrator");
					break;
				
				case "ViewProjects":
					result.Add("Projects.View");
					result.Add("Configurations.View");
					result.Add("Builds.*");
					break;

				case "CreateProjects":
					result.Add("Projects.Create");
					result.Add("Configurations.Create");
					break;

				case "DeleteProjects":
					result.Add("Projects.Delete");
					result.Add("Configurations.Delete");
					break;

				case "ModifyProjects":
					result.Add("Projects.Edit");
					result.Add("Configurations.Edit");
					break;

				case "CreateTriggers":
				case "DeleteTriggers":
				case "ModifyTriggers":
				case "CreateConditions":
				case "DeleteConditions":
				case "ModifyConditions":
				case "ClearBuildQueue":
				case "RemoveBuildQueueItems":
				case "SuspendProjects":
				case "ResumeSuspendedProjects":
				case "UploadProjectFiles":
				case "DownloadProjectFiles":
				case "DeleteProjectFiles":
				case "SetUserResponsibleForFailedProject":
				case "TakeResponsibilityForFailedProject":
				case "ViewLicenses":
				case "RemoveLicenses":
				case "DownloadLicenses":
				case "ConfigureSMTP":
				case "ConfigureAppearance":
				case "ConfigureGlobalNotificationTemplates":
				case "ConfigureGlobalProjectSettings":
				case "ViewOrClearApplicationLog":
				case "StartProjects":
				case "StopProjects":
				case "ForceProjectStart":
				case "DeleteProjectHistory":
				case "DefineVariable":
				case "UndefineVariable":
				case "ModifyDefinedVariables":
				case "ModifyProjectAccess":
				case "CreateProjectsNotifications":
				case "DeleteProjectNotifications":
				case "ModifyProjectNotifications":
				case "ModifyProjectNotificationTemplates":
					result.Add("Projects.View");
					result.Add("Configurations.Edit");
					break;
			}


			if (result != null && result.Count > 0)
			{
				return result;
			}
			return null;
		}




		public void CleanupPermissions(Dictionary<string, int> allPermsCatCount)
		{
			// Each permission's category is the text before its first '.', so every entry must
			// contain a dot. "Builds.*", for example, belongs to "Builds".
			var permCatCount = Continua.Import.Common.GetCount(Permissions.Select(s => s.Substring(0, s.IndexOf('.'))).ToList());
			foreach (var item in permCatCount)
			{
				// A category absent from allPermsCatCount yields a default pair whose value is 0.
				// That never equals a real count, so nothing is collapsed for it.
				var matchingAll = allPermsCatCount.FirstOrDefault(x => x.Key == item.Key);
				if (item.Value == matchingAll.Value)
				{
					// For example, if the totals list Projects as 3 and the role holds
					// Projects.View, Projects.Create and Projects.Edit, all three are removed and
					// "Projects.*" is added in their place.
					Permissions = Permissions.Where(x => x.Substring(0, x.IndexOf('.')) != item.Key).ToList();
					Permissions.Add(string.Format("{0}.*", item.Key));
				}
			}
		}

		private static XPathNodeIterator GetPermissionsXml(XPathNavigator xml)
		{
			// The copy is rooted at the node itself, so this path finds permissions only when that
			// node is a Role element.
			return Continua.Import.Common.GetXmlIterator(new XPathDocument(new StringReader(xml.OuterXml)), "/Role/Permissions/Permission");
		}
	}
}
