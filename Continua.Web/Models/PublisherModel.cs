/*
 * Copies the display fields of a publisher DTO into a view model.
 */
using System;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Models
{
    public class PublisherModel
    {
        public PublisherModel(PublisherDTO publisherDTO)
        {
            this.Id = publisherDTO.Id;
            this.Name = publisherDTO.Name;
            // A publisher with no plug-in gets a null PlugInName instead of throwing.
            this.PlugInName = publisherDTO.PlugIn?.Name;
            this.Enabled = publisherDTO.Enabled;
            this.IsEditable = publisherDTO.IsEditable;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public String PlugInName { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Deprecated and its description are not set by the constructor and stay false and null
        /// unless assigned.
        /// </summary>
        public bool Deprecated { get; set; }
        public string DeprecatedDescription { get; set; }
        public bool IsEditable { get; set; }
    }
}
