using Continua.API.Notifications;
using System.Collections.Generic;

namespace Continua.API.Notifications
{
    /// <summary>
    /// Provides the templates for various notification types.
    /// </summary>
    public interface ITemplateProvider
    {
        /// <summary>
        /// Gets the name of this publisher plugin.
        /// </summary>
        /// <returns>Plugin name.</returns>
        string GetPluginName();

        /// <summary>
        /// Gets a default template of a specified format for a specified event type.
        /// </summary>
        /// <param name="template">Template of specified format for specified event type.
        /// This template will start with a line '$GroupId=xxxxx'. Neither this line nor the one after is required.</param>
        /// <param name="templateFormat">Template format.</param>
        /// <param name="eventType">Event type.</param>
        /// <returns>True when we have a default template for the specfied format and event type.</returns>
        bool GetDefaultTemplate(string templateFormat, NotificationEventType eventType, out string template);

        /// <summary>
        /// Provides a list of template formats specifically for the export provider.
        /// </summary>
        /// <returns>A list of template formats as string</returns>
        IList<string> GetTemplateFormats();
    }
}
