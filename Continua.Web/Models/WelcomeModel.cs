/*
 * Carries welcome form data: user name, first and last name, email, the HTML email preference, an
 * LDAP SID, and flags for existing admin users and for LDAP administrators group membership.
 */
namespace Continua.Web.Models
{
    public class WelcomeModel
    {
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public bool HtmlEmail { get; set; }
        public string LdapSid { get; set; }
        public bool HasAdminUsers { get; set; }
        public bool IsMemberOfLdapAdministatorsGroup { get; set; }
    }
}
