using Continua.API;

namespace Continua.Notifications.Email
{
	/// <summary>
	///     Encapsulates the data required to send an email message.
	/// </summary>
	public class EmailMessage
	{
		/// <summary>
		///     Constructs an <see cref="EmailMessage" />.
		/// </summary>
		/// <param name="user">A <see cref="IUser"/> providing authentication for the message.</param>
		/// <param name="subject">the subject of the email.</param>
		/// <param name="useHtmlFormat">True if the email supports HTML formating, otherwise false.</param>
		/// <param name="body">Default or plain text version of the body of the email.</param>
		/// <param name="htmlBody">HTML version of the body.</param>
		public EmailMessage( IUser user, string subject, bool useHtmlFormat, string body, string? htmlBody = null)
		{
			// Supplies the recipient address for the message.
			User = user;

			Subject = subject;
			Body = body;
			// May be null; a null HTML body means a plain text only message.
			HTMLBody = htmlBody;
			// Stored separately from HTMLBody, so a message can prefer HTML yet have no HTML body.
			UseHtmlFormat = useHtmlFormat;
		}


		/// <summary>
		///     Gets or sets the User containing the Email address from which to send the email.
		/// </summary>
		public IUser User { get; set; }

		/// <summary>
		///     Gets or sets the Subject of the email.
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		///     Gets or sets the body of the email.
		/// </summary>
		public string Body { get; set; }

		/// <summary>
		///     Gets or sets the HTML version of the email.
		/// </summary>
		public string? HTMLBody { get; set; }

		/// <summary>
		///     Gets or sets the number of attempts to send this email.
		/// </summary>
		public int Attempts { get; set; }

		/// <summary>
		///     Gets or sets whether this message will be sent using HTML format.
		/// </summary>
		public bool UseHtmlFormat { get; set; }
	}
}
