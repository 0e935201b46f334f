/*
 * Two authentication choices: SQL authentication or Entra ID.
 */
namespace DILMDeploymentUtility
{
    public enum AuthMode
    {
        SqlAuth,
        EntraId
    }
}
