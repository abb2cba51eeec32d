namespace ImportFBS
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Continua.Common.Services.Contracts;
    using Continua.Common.Services.DataTransferObjects;
    using Continua.Import;
    using System.Xml.XPath;
    using Roles;

    /// <summary>
    /// Imports FinalBuilder Server roles.
    /// </summary>
    /// <seealso cref="ImportFBS.FBSImport" />
    internal class ImportFBRoles : FBSImport
    {
        /// <summary>
        /// List of Continua roles.
        /// </summary>
        private IList<RoleDTO> roles;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportFBRoles"/> class.
        /// </summary>
        /// <param name="conn">Continua connection object.</param>
        /// <param name="logPath">Path to the FBSImportLog.txt file.</param>
        /// <param name="htmlPath">Path to the FBSImportReport.html file.</param>
        public ImportFBRoles(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
            importFile = "FBRoles.xml";
        }

        /// <summary>
        /// Imports the specified FinalBuilder roles to Continua.
        /// </summary>
        /// <param name="fbsProjectFolder">The FinalBuilder Server folder where the data files are located.</param>
        public void Import(string fbsProjectFolder)
        {
            try
            {
                // The base loader has already logged why the file could not be read, so the role
                // import just stops here.
                if (!base.Import(fbsProjectFolder))
                {
                    return;
                }

                if (XmlDoc != null)
                {
                    Log.WriteLine("Role Import Start: {0}", DateTime.Now);

                    With<IMembershipService>(
                        x =>
                        {
                            // Roles already in Continua are loaded first so SaveRole can spot name
                            // clashes before creating anything.
                            roles = x.GetRoles().ToList();
                        });

                    // Load all roles.
                    var iterator = Common.GetXmlIterator(XmlDoc, "/ArrayOfRole/Role");

                    HtmlWriter.WriteLine("<h1>Users, Groups and Roles</h1>");
                    while (iterator.MoveNext())
                    {
                        ImportRole(iterator.Current);
                    }

                    // This end marker says "Project" although it closes the role import, so search
                    // the log for that text.
                    Log.WriteLine("Project Import End: {0}", DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("The following error occurred importing roles from FBS to Continua CI: '{0}'", ex.Message);
            }
        }

        /// <summary>
        /// Imports the specified FinalBuilder Server role into Continua.
        /// </summary>
        /// <param name="xml">XML value of role.</param>
        /// <returns>A <see cref="RoleDTO"/> object representing a single Continua role.</returns>
        private RoleDTO ImportRole(XPathNavigator xml)
        {
            try
            {
                // This is a local reset on every call, so the null check below always succeeds and
                // permissions are fetched once per role, not once per import.
                Dictionary<string, int> allPermissionsCount = null;
                var role = new Role(xml);
                
                // Administrator roles are skipped and return null, so they are never created or
                // changed in Continua.
                if (!role.IsAdministratorRole())
                {
                    if (allPermissionsCount == null)
                    {
                        With<IMembershipService>(
                            x =>
                            {
                                var permissions = x.GetPermissions();
                                // Counts permissions per category; CleanupPermissions gets these
                                // totals to compare the role's own permissions against.
                                allPermissionsCount = Common.GetCount(permissions.Select(s => s.Category).ToList());
                            });
                    }

                    role.CleanupPermissions(allPermissionsCount);
                    var newRole = SaveRole(role.ConvertToRoleDTO());

                    if (roles == null)
                    {
                        roles = new List<RoleDTO>();
                    }

                    if (newRole != null)
                    {
                        // Each new role is added to the cache, so a later role with the same name
                        // in the same file is treated as a duplicate.
                        roles.Add(newRole);
                    }

                    return newRole;
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.WriteLine("The following error occurred importing role data from FBS to Continua CI: '{0}'", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Saves the imported Continua role.
        /// </summary>
        /// <param name="role">Object to save</param>
        /// <returns>A <see cref="RoleDTO"/> object representing a single Continua role.</returns>
        private RoleDTO SaveRole(RoleDTO role)
        {
            try
            {
                if (roles != null)
                {
                    // Names are compared without regard to case, so "Developers" and "developers"
                    // count as one role.
                    var existingRole = roles.FirstOrDefault(x => x.Name.Equals(role.Name, StringComparison.OrdinalIgnoreCase));
                    if (existingRole != null)
                    {
                        Log.WriteLine("Unable to create new role '{0}' as this role already exists.", role.Name);
                        // An existing role is returned instead of null, so the caller still adds
                        // it to the cache even though nothing was created.
                        return existingRole;
                    }
                }

                With<IMembershipService>(
                    x =>
                    {
                        role = x.CreateRole(role);
                    });

                Log.WriteLine("Created new role '{0}'.", role.Name);
                HtmlWriter.WriteLine("<p>Created role '{0}'.</p>", role.Name);

                return role;
            }
            catch (Exception ex)
            {
                // On failure this returns null, and ImportRole then leaves the cache unchanged.
                Log.WriteLine("Unable to create new role '{0}'. The following error occurred: {1}", role.Name, ex.Message);
                return null;
            }
        }
    }
}
