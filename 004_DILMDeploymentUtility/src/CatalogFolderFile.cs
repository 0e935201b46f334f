/*
 * Groups the scripts and ispac packages that belong to one named folder. It keeps them in two
 * lists, and each list is deduplicated by Name through its own Add overload. The static getIspac
 * and getScript search whatever list they are given and return the first match by name, or null.
 * The constructor creates both lists so that Add and the lookups start from non-null lists.
 * ScriptName and FolderScript are plain properties with no logic here.
 */
namespace DILMDeploymentUtility
{
    //'File' in the name reflects that this class object is not the Folder, but all the .ispac|.sql|.dtsx files associated with the folder.

    internal class CatalogFolderFile
    {
        /*
         CatalogFolderFile - An "Folder" represents all the .ispac|.sql|.dtsx files associated with the Folder and presents them in a list for automation purposes.
        */
        #region Attributes
        internal string Name { get; set; }
        internal System.Collections.Generic.List<Script> Scripts { get; set; }
        internal System.Collections.Generic.List<Ispac> Ispacs { get; set; }
        internal string ScriptName { get; set; }
        internal Script FolderScript { get; set; }
        #endregion

        #region Constructors
        internal CatalogFolderFile(string name)
        {
            this.Name = name;
            this.initObjects();
        }
        #endregion

        #region Methods
        public override string ToString()
        {
            return this.Name;
        }
        #endregion

        #region Class Methods
        /// <summary>
        /// Each list is created only when null, so existing contents survive a repeated call.
        /// </summary>
        internal void initObjects()
        {
            if (this.Scripts == null)
            {
                this.Scripts = new System.Collections.Generic.List<Script>();
            }

            if (this.Ispacs == null)
            {
                this.Ispacs = new System.Collections.Generic.List<Ispac>();
            }
        }

        /// <summary>
        /// Adding two Script objects that are both named 'Deploy.sql' keeps only the first. The
        /// comparison is case-sensitive, and a duplicate is ignored without any signal to the
        /// caller.
        /// </summary>
        internal void Add(Script script)
        {
            if (this.Scripts == null)
            {
                this.Scripts = new System.Collections.Generic.List<Script>();
            }

            bool inList = false;

            foreach (Script scr in this.Scripts)
            {
                if (scr.Name == script.Name)
                {
                    inList = true;
                }
            }

            if (inList == false)
            {
                this.Scripts.Add(script);
            }
        }

        /// <summary>
        /// Follows the same rule as the Script overload but on a separate list, so a script and an
        /// ispac may share a name.
        /// </summary>
        internal void Add(Ispac ispac)
        {
            if (this.Ispacs == null)
            {
                this.Ispacs = new System.Collections.Generic.List<Ispac>();
            }

            bool inList = false;

            foreach (Ispac isp in this.Ispacs)
            {
                if (isp.Name == ispac.Name)
                {
                    inList = true;
                }
            }

            if (inList == false)
            {
                this.Ispacs.Add(ispac);
            }
        }

        /// <summary>
        /// The search stops at the first match. It returns null when nothing matches, and a null
        /// list throws at the foreach.
        /// </summary>
        internal static Ispac getIspac(string ispacName, System.Collections.Generic.List<Ispac> Ispacs)
        {
            Ispac ispac = null;

            foreach (Ispac isp in Ispacs)
            {
                if (isp.Name == ispacName)
                {
                    ispac = isp;
                    break;
                }
            }

            return ispac;
        }

        /// <summary>
        /// Takes the list as an argument rather than using Scripts, so it can search a list owned
        /// by any folder object.
        /// </summary>
        internal static Script getScript(string scriptName, System.Collections.Generic.List<Script> Scripts)
        {
            Script script = null;

            foreach (Script scr in Scripts)
            {
                if (scr.Name == scriptName)
                {
                    script = scr;
                    break;
                }
            }

            return script;
        }
        #endregion
    }
}
