/*
 * Declares a disposable contract for sending a message, with attachment JSON, to a channel.
 */
using System;

namespace Continua.Notifications.Mattermost
{
    public interface IMattermostSender : IDisposable
    {
        MattermostResponse SendMessage(string message, string attachmentsJson, string channel);
    }
}
