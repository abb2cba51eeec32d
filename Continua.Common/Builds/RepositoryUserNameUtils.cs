using System;

namespace Continua.Modules.Builds.Common
{
    public static class RepositoryUserNameUtils
    {
        /// <summary>
        /// The name a repository user is shown by: a missing name shows as "Unknown" and the local system account
        /// (as "SYSTEM" or "NT AUTHORITY\SYSTEM") as "System".
        /// </summary>
        public static string FixSystemUserNameForDisplay(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return "Unknown";
            var name = userName.Trim();
            if (name.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) || name.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase))
                return "System";
            return name;
        }
    }
}
