/*
 * Carries only the user name submitted with a password reset request.
 */
namespace Continua.Web.Models
{
    public class PasswordResetRequestModel
    {
        public string UserName { get; set; }
    }
}
