namespace VelvoTro
{
    /// <summary>Result of attempting to open documentation from an installed app.</summary>
    public class DocOpenResult
    {
        public DocOpenOutcome Outcome { get; }
        public string Message { get; }

        /// <summary>
        /// Outcome says which path was taken; Message holds the opened path, URL or manager exe on
        /// success, or the text shown to the user.
        /// </summary>
        public DocOpenResult(DocOpenOutcome outcome, string message)
        {
            Outcome = outcome;
            Message = message;
        }
    }
}
