/*
 * Holds one comment for display, with its post and edit dates in client and human-readable forms,
 * an edit permission and the total comment count. The constructor renders the message to HTML
 * once.
 */
using Continua.Shared;
using Continua.Shared.Utils;
using Continua.Shared.Constants;

namespace Continua.Web.Builds.Models
{
	public class CommentModel
	{
		public string Hash { get; set; }
		public string Name { get; set; }
		public string PostDateClient { get; set; }
		public string PostDateHuman { get; set; }
		public string Message { get; set; }
		public string MessageHtml { get; set; }
		public bool CanEdit { get; set; }
		public bool Edited { get; set; }
		public int TotalComments { get; set; }
		public string LastEditedBy { get; set; }
		public string LastEditedDateClient { get; set; }
		public string LastEditedDateHuman { get; set; }

		public CommentModel(string hash, string name, string postDateClient, string postDateHuman, string message, bool editPermission, bool edited, int totalComments, string lastEditedBy, string lastEditedDateClient, string lastEditedDateHuman)
		{
			this.Hash = hash;
			this.Name = name;
			this.PostDateClient = postDateClient;
			this.PostDateHuman = postDateHuman;
            // MessageHtml is rendered only here, so changing Message later leaves MessageHtml
            // unchanged.
            this.MessageHtml = Helpers.RenderPlainTextAsHtml(message);
            this.Message = message;
			this.CanEdit = editPermission;
			this.TotalComments = totalComments;
			this.Edited = edited;
			this.LastEditedBy = lastEditedBy;
			this.LastEditedDateClient = lastEditedDateClient;
			this.LastEditedDateHuman = lastEditedDateHuman;
		}

		/// <summary>
		/// All members stay at their defaults, and no HTML is rendered.
		/// </summary>
		public CommentModel() { }
	}
}
