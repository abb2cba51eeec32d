using Continua.Shared.PropertyCollectors.DTO;
using Continua.API.PlugIns;

namespace Continua.Web.Builds.Models
{
	/// <summary>
	/// Data to populate the Property Collector Edit/Submit Files page
	/// </summary>
	public class EditCollectorModel
	{
		/// <summary>
		/// Starts with an empty collector so the page can render before one is loaded.
		/// </summary>
		public EditCollectorModel()
		{
			PropertyCollector = new PropertyCollectorDTO();
		}

		/// <summary>
		/// Collector currently being edited
		/// </summary>
		public PropertyCollectorDTO PropertyCollector { get; set; }

		/// <summary>
		/// Title, Description, SectionName and the HTML for the collector
		/// </summary>
		public PlugInDescription PlugInDescription { get; set; }
	}
}
