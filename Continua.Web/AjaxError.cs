/*
 * Carries an error result for an Ajax response as settable flags and a message.
 */
namespace Continua.Web
{
    public class AjaxError
    {
        #region Constructors

        /// <summary>
        /// Starts flagged as an error with no override; the other flags keep their default of
        /// false.
        /// </summary>
        public AjaxError()
        {
            IsError = true;
            ErrorOverride = false;
        }

        public AjaxError(string message)
            : this()
        {
            ErrorMessage = message;
        }

        #endregion Constructors

        #region Properties

        public bool IsError { get; set; }

        public bool ErrorOverride { get; set; }

        public string ErrorMessage { get; set; }

        public bool ErrorRedirect { get; set; }

        public bool AllowBypass { get; set; }

        #endregion Properties
    }
}
