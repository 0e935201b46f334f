/*
 * Holds one deployment progress snapshot: the current script, artifacts done against the total,
 * outcome flags, and the error count and message.
 */
namespace DILMDeploymentUtility
{
    class DeploymentProgress
    {
        internal string ScriptName { get; set; }
        internal string ScriptPath { get; set; }
        internal int ArtifactsSoFar { get; set; }
        internal int ArtifactsCount { get; set; }
        internal bool Success { get; set; }
        internal bool WasSkipped { get; set; }
        internal bool IsStarting { get; set; }
        internal int ErrorCount { get; set; }
        internal string ErrorMessage { get; set; }
    }
}
