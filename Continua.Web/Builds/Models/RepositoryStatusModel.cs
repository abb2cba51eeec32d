using System;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The status fields of a repository, for the pages that poll it.
    /// </summary>
    public class RepositoryStatusModel
    {
        public Guid Id { get; set; }
        public string CheckHref { get; set; }
        public string LastCheckedHumanised { get; set; }
        public string LastCheckedString { get; set; }
        public long LastCheckedTicks { get; set; }
        public string StatusText { get; set; }
        public string IconType { get; set; }
        public string Icon { get; set; }
    }
}
