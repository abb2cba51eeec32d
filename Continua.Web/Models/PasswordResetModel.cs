/*
 * Carries password-reset form state: the user, the token and its validity, the temporary and new
 * passwords, a nullable authorised outcome and a validation message.
 */
using System;

namespace Continua.Web.Models
{
    public class PasswordResetModel
    {
        public string UserName { get; set; }
        public bool ValidToken { get; set; }
        public Guid Token { get; set; }
        public string TemporaryPassword { get; set; }
        public string NewPassword { get; set; }
        public bool? Authorised { get; set; }
        public string ValidationMessage { get; set; }
    }
}
