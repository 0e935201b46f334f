/*
 * Holds what was read from a package: a normalized XML document, lists of connection managers, log
 * providers, variables, parameters, precedence constraints, event handlers and executables, and
 * one item for package-level properties. The constructor fills each list with an empty list, so
 * callers can add to them without null checks.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace CatalogBase
{
	/// <summary>
	/// All CatalogBase objects of a project or packages contained in the build of a package or project.
	/// </summary>
	public class CBPackageContent
	{
		public CBPackageContent()
		{
			ConnectionManagers = new List<CBPackageContentItem>();
			LogProviders = new List<CBPackageContentItem>();
			Variables = new List<CBPackageContentItem>();
			Parameters = new List<CBPackageContentItem>();
			PrecedenceConstraints = new List<CBPackageContentItem>();
			EventHandlers = new List<CBPackageContentExecutable>();
			Executables = new List<CBPackageContentExecutable>();
			// Package properties live in one preset item labelled "Package" and "(package)".
			PackageProperties = new CBPackageContentItem()
			{
				Category = "Package",
				Name = "(package)"
			};
		}

		/// <summary>
		/// The constructor leaves this null until a caller assigns it.
		/// </summary>
		public XDocument NormalizedDocument{ get; set; }
		
		public List<CBPackageContentItem> ConnectionManagers{ get; set; }

		public List<CBPackageContentItem> LogProviders{ get; set; }

		public List<CBPackageContentItem> Variables{ get; set; }

		public List<CBPackageContentItem> Parameters{ get; set; }

		public List<CBPackageContentItem> PrecedenceConstraints{ get; set; }

		/// <summary>
		/// Event handlers and executables use the executable type, so each can hold nested
		/// children.
		/// </summary>
		public List<CBPackageContentExecutable> EventHandlers{ get; set; }

		public List<CBPackageContentExecutable> Executables{ get; set; }

		public CBPackageContentItem PackageProperties{ get; set; }
	}
}
