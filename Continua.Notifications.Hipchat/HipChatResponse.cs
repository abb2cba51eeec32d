/*
 * Carries the outcome of one HipChat send: success, error text, a retry flag and optional times
 * for the publisher or flood-control key to pause until, which the sender compares with UTC now.
 */
using System;

namespace Continua.Notifications.Hipchat
{
  public class HipChatResponse
  {
    public HipChatResponse(bool result, string errorMessage = null, DateTime? publisherPauseUntilTime = null, DateTime? floodControlPauseUntilTime = null)
    {
      this.Result = result;
      this.ErrorMessage = errorMessage;
      this.PublisherPauseUntilTime = publisherPauseUntilTime;
      this.FloodControlPauseUntilTime = floodControlPauseUntilTime;
    }
    public bool Result { get; set; }
    /// <summary>
    /// The constructor does not set Retry, so it stays false unless it is assigned.
    /// </summary>
    public bool Retry { get; set; }
    public string ErrorMessage { get; set; }
    public DateTime? PublisherPauseUntilTime { get; set; }
    public DateTime? FloodControlPauseUntilTime { get; set; }
  }
}
