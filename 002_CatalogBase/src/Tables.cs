namespace CatalogBase.Tables
{
    public static class Constants
    {
        /// <summary>
        /// Which parameters a parameter list holds; the values are the state codes that
        /// CBPackage's parameter lists take as literals.
        /// </summary>
        public enum PARAMETER_STATES
        {
            PARAMETER_REFERENCES = 1,       // not referenced
            REFERENCES_ONLY = 2,            // referenced
            PARAMETER_REFERENCES_UNMATCHED = 3,
            REFERENCES_ONLY_UNMATCHED = 4,
            PARAMETER_LITERALS = 5,         // not literal
            LITERALS_ONLY = 6,              // literal
            PARAMETER_LITERALS_UNMATCHED = 7,
            LITERALS_ONLY_UNMATCHED = 8
        }
    }
}
