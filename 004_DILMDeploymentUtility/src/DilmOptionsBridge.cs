/*
 * Converts option settings both ways between SPOptions and DilmOptions: ToDilm builds a new
 * DilmOptions from SPOptions, and ApplyTo writes DilmOptions values back onto SPOptions, adding a
 * trailing backslash to the results folder and recomputing ResultsPath.
 */
using DILMOptions;

namespace DILMDeploymentUtility
{
    /// <summary>
    /// Bridge between DU's SPOptions and DILM core's DilmOptions. Copies
    /// settings from SPOptions into a new DilmOptions instance and applies
    /// DilmOptions values back onto SPOptions.
    /// </summary>
    internal static class DilmOptionsBridge
    {
        internal static DILMOptions.DilmOptions ToDilm(SPOptions o)
        {
            // Null strings become empty, so no string field in the new DilmOptions is null;
            // LogDepth is converted by casting its numeric value.
            return new DILMOptions.DilmOptions
            {
                LogDepth = (DilmLogDepth)o.LogDepth,
                LogFileRetentionDays = o.LogFileRetentionDays,
                LogToTheCloud = o.LogToTheCloud,
                StoreQueryResults = o.StoreQueryResults,
                ResultsFolderPath = o.ResultsFolderPath ?? "",
                ResultsBaseFileName = o.ResultsBaseFileName ?? "",
                SkipFileMask = o.SkipFileMask ?? "",
                AdminFolder = o.AdminFolder ?? ""
            };
        }

        internal static void ApplyTo(DILMOptions.DilmOptions d, SPOptions o)
        {
            o.LogDepth = (ALog.KLogMessage.LogDepth)d.LogDepth;
            o.LogFileRetentionDays = d.LogFileRetentionDays;
            o.LogToTheCloud = d.LogToTheCloud;
            o.StoreQueryResults = d.StoreQueryResults;
            o.ResultsBaseFileName = d.ResultsBaseFileName ?? "";
            o.SkipFileMask = d.SkipFileMask ?? "";

            // Preserve existing trailing-backslash convention
            string resultsFolder = d.ResultsFolderPath ?? "";
            // Adds a backslash only when one is missing, so "C:\Res" becomes "C:\Res\" and an
            // empty value becomes "\".
            if (!resultsFolder.EndsWith("\\")) resultsFolder += "\\";
            o.ResultsFolderPath = resultsFolder;
            // ResultsPath is refreshed after ResultsFolderPath and ResultsBaseFileName have
            // already been set on o.
            o.ResultsPath = o.ReturnResultsPath();

            o.AdminFolder = d.AdminFolder ?? "";
        }
    }
}
