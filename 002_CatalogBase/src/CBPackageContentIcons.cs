namespace CatalogBase
{
    /// <summary>
    /// SVG icon identifiers used by the xml Tab of a selected SSIS package.
    /// </summary>
    public static class CBPackageContentIcons
    {
        /// <summary>
        /// Each value is an icon key, so renaming one breaks any lookup that uses the old string.
        /// </summary>
        public const string Package = "pkg-package";
        public const string Folder = "pkg-folder";
        public const string Connection = "pkg-conn";
        public const string Task = "pkg-task";
        public const string Sequence = "pkg-seq";
        public const string DataFlow = "pkg-dataflow";
        public const string Component = "pkg-component";
        public const string Variable = "pkg-var";
        public const string Constraint = "pkg-constraint";
        public const string EventHandler = "pkg-evt";
        public const string Parameter = "pkg-param";
    }
}
