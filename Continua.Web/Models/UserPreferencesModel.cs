/*
 * Carries the user preferences form: user name, password, first and last name, email, and
 * validation and error messages.
 */
namespace Continua.Web.Models
{
    public class UserPreferencesModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string ValidationMessage { get; set; }
        public string ErrorMessage { get; set; }
    }
}
