/*
 * Holds an identity and a permission list for permission-based checks in the web front end, and
 * refuses role checks. Each Has method first grants access if any held permission has IsAdmin set.
 * Otherwise it tests the requested names through PermissionDTO.Matches or MatchesAny, or tests the
 * category name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Globalization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web
{
    public class ContinuaPrincipal : IPrincipal
    {
        public ContinuaPrincipal(ContinuaIdentity identity, IEnumerable<PermissionDTO> permissions)
        {
            Identity = identity;
            Permissions = permissions;
        }

        public IIdentity Identity { get; }
        public IEnumerable<PermissionDTO> Permissions { get; }
        public CultureInfo UICulture { get; set; }

        /// <summary>
        /// Always throws NotSupportedException, so callers must use the permission methods below.
        /// </summary>
        public bool IsInRole(string role)
        {
            throw new NotSupportedException("Continua does not support role based security on the web front end, use Permissions based checking instead.");
        }

        public bool HasPermission(string permission)
        {
            if (Permissions.Any(p => p.IsAdmin)) // If you are an administrator you have all the permissions. :)
                return true;

            return Permissions.Any(x => x.Matches(permission));
        }

        public bool HasAllPermissions(params string[] permissions)
        {
            if (Permissions.Any(p => p.IsAdmin)) // If you are an administrator you have all the permissions. :)
                return true;

            // An empty argument list yields true for a non-admin, because All over no items is
            // true.
            return permissions.All(p => Permissions.Any(x => x.Matches(p)));
        }

        public bool HasAnyPermission(params string[] permissions)
        {
            if (Permissions.Any(p => p.IsAdmin)) // If you are an administrator you have all the permissions. :)
                return true;

            return permissions.Any(p => Permissions.Any(x => x.MatchesAny(permissions)));

        }

        public bool HasAnyPermissionsInCategory(string category)
        {
            if (Permissions.Any(p => p.IsAdmin)) // If you are an administrator you have all the permissions. :)
                return true;

            // Category names are compared ignoring case, and the result is true as soon as one
            // held permission is in the category.
            return Permissions.Any(x => x.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compares only by Name, ignoring case, and has no IsAdmin shortcut. For example, holding
        /// "Build.View" and asking for ("build.view", "Build.Edit") yields just "Build.Edit". The
        /// Where is lazy and runs when the result is enumerated.
        /// </summary>
        public IEnumerable<string> Missing(params string[] permissions)
        {
            return permissions
                .ToList()
                .Where(x => !Permissions.Any(p => p.Name.Equals(x, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
