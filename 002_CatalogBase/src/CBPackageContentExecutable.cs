using System.Collections.Generic;

namespace CatalogBase
{
	/// <summary>
	/// Contains all elements of an executable
	/// </summary>
	public class CBPackageContentExecutable : CBPackageContentItem
	{
		/// <summary>
		/// All child lists start empty; an executable with no children yields empty lists rather
		/// than null.
		/// </summary>
		public CBPackageContentExecutable()
		{
			Executables = new List<CBPackageContentExecutable>();
			Variables = new List<CBPackageContentItem>();
			PrecedenceConstraints = new List<CBPackageContentItem>();
			// Event handlers are executables themselves, so they can nest executables, variables
			// and further event handlers to any depth.
			EventHandlers = new List<CBPackageContentExecutable>();
			// Components sit only on executables, not on the package content.
			Components = new List<CBPackageContentItem>();
		}

		/// <summary>
		/// Executable type of executable container
		/// </summary>
		public string ExecutableType{ get; set; }

		/// <summary>
		/// Executables in executable
		/// </summary>
		public List<CBPackageContentExecutable> Executables{ get; set; }

		/// <summary>
		/// Variables of an executable
		/// </summary>
		public List<CBPackageContentItem> Variables{ get; set; }

		/// <summary>
		/// Precedence constraints of an executable
		/// </summary>
		public List<CBPackageContentItem> PrecedenceConstraints{ get; set; }

		/// <summary>
		/// Event handlers of an executable
		/// </summary>
		public List<CBPackageContentExecutable> EventHandlers{ get; set; }

		/// <summary>
		/// Components of an executable
		/// </summary>
		public List<CBPackageContentItem> Components{ get; set; }
	}
}
