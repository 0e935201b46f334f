namespace VelvoTro
{
    /// <summary>What happened when the app tried to open documentation.</summary>
    public enum DocOpenOutcome
    {
        /// <summary>
        /// Success outcomes come first; NotAvailable covers missing configuration, manager or user
        /// refusal, and Failed means a launch error.
        /// </summary>
        OpenedLocal,
        LaunchedManager,
        OpenedOnline,
        NotAvailable,
        Failed
    }
}
