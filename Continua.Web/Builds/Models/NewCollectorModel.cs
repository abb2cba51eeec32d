using Continua.Shared.PropertyCollectors.DTO;
using Continua.API.PlugIns;
using System.Collections.Generic;

namespace Continua.Web.Builds.Models
{
	/// <summary>
	/// Data to populate the Add Property Collector to Job page
	/// </summary>
	public class NewCollectorModel
	{
		/// <summary>
		/// Both arguments are stored as given, with no null replacement.
		/// </summary>
		public NewCollectorModel(IEnumerable<PlugInDescription> plugIns, PropertyCollectorDTO propertyCollector)
		{
			PlugIns = plugIns;
			PropertyCollector = propertyCollector;
		}

		public NewCollectorModel(IEnumerable<PlugInDescription> plugIns) : this(plugIns, new PropertyCollectorDTO()) { }
		/// <summary>
		/// The default constructor supplies an empty plug-in list and a blank collector, so the
		/// view has something to list and bind.
		/// </summary>
		public NewCollectorModel() : this(new PlugInDescription[] { }, new PropertyCollectorDTO()) { }

		/// <summary>
		/// List of collectors that are available to select from
		/// </summary>
		public IEnumerable<PlugInDescription> PlugIns { get; set; }

		/// <summary>
		/// Current collector that is selected (or none)
		/// </summary>
		public PropertyCollectorDTO PropertyCollector { get; set; }
	}
}
