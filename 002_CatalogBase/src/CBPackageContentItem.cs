using System.Collections.Generic;
using System.Xml.Linq;

namespace CatalogBase
{
	/// <summary>
	/// Represents a single executable, connection manager, log provider, variable, component, expression, property expression or property. This is the base class.
	/// </summary>
	public class CBPackageContentItem
	{
		public CBPackageContentItem()
		{
			// A comparison object is always created, so comparison results can be written without
			// first checking for null.
			Comparison = new CBComparison();

			Properties = new List<CBPackageContentItem>();
		}

		public string Name{ get; set; }

		public string Category{ get; set; }

		public XElement RawXml{ get; set; }

		public XElement NormalizedXml{ get; set; }

		public string NormalizedHash{ get; set; }

		/// <summary>
		/// Kept apart from NormalizedHash so items can also be matched on a hash that leaves out
		/// the version GUID.
		/// </summary>
		public string NormalizedHashNoVersionGuid{ get; set; }

		public CBComparison Comparison{ get; set; }

		public List<CBPackageContentItem> Properties{ get; set; }

		public string Value{ get; set; }
	}
}
