/*
 * Declares an empty public class with no members of its own.
 */
namespace Continua.API.Notifications
{
    public class PublisherNameValueOptionsGetter
    {
    }
}
