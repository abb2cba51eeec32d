/*
 * Maps notification event values to and from the text of their Description attributes, falling
 * back to the enum name when a value has no attribute.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Continua.API.Notifications
{
    /// <summary>
    /// Extension methods relating to the NotificationEventType enum.
    /// </summary>
    public static class NotificationEventTypeExtensions
    {
        public static string Description(this NotificationEventType value)
        {
            var descriptionAttribute = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).SingleOrDefault() as DescriptionAttribute;
            if (descriptionAttribute != null)
            {
                return descriptionAttribute.Description;
            }

            return value.ToString();
        }

        public static NotificationEventType FromDescription(string value)
        {
            // Matching is exact and case-sensitive against the description text, so "Build Failed"
            // gives BuildFailed; unmatched text yields the enum default, NotDefined.
            return Enum.GetValues(typeof(NotificationEventType)).Cast<NotificationEventType>().FirstOrDefault(v => v.Description() == value);
        }
    }
}
