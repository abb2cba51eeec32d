/*
 * Wraps a PrincipalUserDTO as an IIdentity. A null user, or a user with the well-known anonymous
 * id, counts as unauthenticated, and a null user is named "Guest". IsWindowsIdentity only records
 * the constructor flag.
 */
using System.Security.Principal;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Constants;

namespace Continua.Web
{
    public class ContinuaIdentity : IIdentity
    {
        public ContinuaIdentity(PrincipalUserDTO user, bool isWindowsIdentity)
        {
            User = user;
            IsWindowsIdentity = isWindowsIdentity;
        }

        public PrincipalUserDTO User { get; }

        public string AuthenticationType
        {
            get { return "Continua"; }
        }

        public bool IsWindowsIdentity { get; private set; }
        public bool IsAuthenticated => User != null && User.Id != WellKnownID.User.Anonymous;

        public string Name => User == null ? "Guest" : User.UserName;
    }
}
