/*
 * Reads the process's command-line arguments and counts them in a local variable. The constructor
 * accepts an argument array but keeps nothing.
 */
namespace DILMDeploymentUtility
{
    public class CmdExec
    {
        public CmdExec(string[] args)
        {
        }

        public void One()
        {
            string[] arguments = System.Environment.GetCommandLineArgs();

            int i = 0;
            string exe = string.Empty;
            string args = string.Empty;

            foreach (string arg in arguments)
            {
                i++;
            }
        }
    }
}
