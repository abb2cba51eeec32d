namespace Continua.API.Notifications
{
    /// <summary>
    /// Liquid notification template used to generate a message. These are defined in other assemblies and brought into
    /// Continua using MEF.
    /// </summary>
    public interface INotificationTemplate
    {
        /// <summary>
        /// Name of the template type.
        /// Example: "InContinua.Html", "InContinua.Plain", "InContinua.Wiki", "Slack"
        /// This is also the key for the chosen template content in the Publisher Message object, under "Templates
        /// </summary>
        string TemplateFormat { get; set; }

        /// <summary>
        /// Content of the template.
        /// </summary>
        string TemplateContent { get; set;}
    }
}
