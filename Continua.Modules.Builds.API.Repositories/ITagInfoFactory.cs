using Continua.Modules.Builds.API.Common;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// The three overloads serve repository tags read from VCS, requested tag changes, and
    /// deleted-tag placeholders respectively.
    /// </summary>
    public interface ITagInfoFactory
    {
        /// <summary>
        /// Creates an inactive tag info (from a repository tag).
        /// </summary>
        /// <param name="name">Tag name</param>
        /// <param name="hash">VCS hash for this tag</param>
        /// <param name="taggerName">Tagger's Name</param>
        /// <param name="taggerEmail">Tagger's Email</param>
        ITagInfo CreateTagInfo(string name, string hash, string taggerName, string taggerEmail, System.DateTime modified, string message, string referenceHash);

        /// <summary>
        /// Creates tag info for a requested change type (create/update/delete).
        /// </summary>
        /// <param name="name">Tag name</param>
        ITagInfo CreateTagInfo(string name, System.DateTime modified, string message, Continua.Modules.Builds.Enums.ChangesetTagChangeType changeType);

        /// <summary>
        /// Creates the stand-in tag info for a changeset's delete tag action.
        /// </summary>
        /// <param name="name">The previously existing tag's name</param>
        ITagInfo CreateTagInfo(string name, Continua.Modules.Builds.Enums.ChangesetTagChangeType changeType);
    }
}
