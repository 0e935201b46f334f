/*
 * GetProductGuid returns null for every productName.
 */
using System;
using System.Windows.Forms;

namespace DILMDeploymentUtility
{
    internal static class SPUtil
    {
        public static Guid? GetProductGuid(string productName)
        {
            return null;
        }
    }
}
