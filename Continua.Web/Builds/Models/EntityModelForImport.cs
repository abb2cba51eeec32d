/*
 * Adds a slug and export and administration permission flags to a named entity for import and
 * export lists.
 */
using System;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
	public class EntityModelForImport : NamedEntityDTO
    {
        public EntityModelForImport()
            : base()
        {
        }

        /// <summary>
        /// Slug stays null here, and both permission flags start false.
        /// </summary>
        public EntityModelForImport(Guid id, string name)
            : base()
        {
            this.Name = name;
            this.Id = id;
        }

        public EntityModelForImport(Guid id, string name, string slug)
            : base()
        {
            this.Name = name;
            this.Id = id;
            this.Slug = slug;
        }

        public string Slug { get; set; }
        public bool CanExport { get; set; }
        public bool CanAdministrate { get; set; }
    }
}
