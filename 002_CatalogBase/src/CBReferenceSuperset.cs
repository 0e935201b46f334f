/*
 * Gathers references that share one display name within a project or package. The constructor
 * names the group after its first reference and adds that reference. AddReference accepts a later
 * reference only when returnDedupeReference finds no current member that points at the same
 * CatalogBaseObject. returnSupersetScopeEnum turns an integer back into a scope name.
 */
using ALog;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel; 

namespace CatalogBase
{
    [DefaultProperty(name: ("Name"))]
    public class CBReferenceSuperset
    {
        /// <summary>
        /// The CBReferenceSuperset object groups distinct references under one name within a project or package.
        /// </summary>
        public enum EnumSupersetScope
        {
            Project,
            ProjectConnection,
            ProjectPackage,
            ProjectPackageConnection
        }

        ALog.KLog klog;
        ALog.KLogMessage klm;
        string sourceClass;
        string method;
        string msg;
        ALog.KLogMessage.EventType eventtype;
        ALog.KLogMessage.LevelType level;

        public String Name { get; set; }
        public EnumSupersetScope SupersetScope { get; set; }
        public long ProjectId { get; set; }
        public long PackageId { get; set; }
        public CBReference.EnumReferenceScope Scope { get; set; }
        public List<CBReference> References { get; set; }
        private CBOptions Options { get; set; }

        public string Path { get; set; }

        public CBComparison Comparison { get; set; }
        public CBObject CatalogBaseObject { get; set; }
        public string PathSafeName { get; set; }

        public string LogFileFolder { get; set; }
        public string LogFileName { get; set; }
        /// <summary>
        /// packageId defaults to -1 for a superset that belongs to a project. The first reference
        /// supplies Name and is added before Comparison and CatalogBaseObject exist. References
        /// starts out null and is created inside returnDedupeReference.
        /// </summary>
        public CBReferenceSuperset(long projectId,
                                    CBReference.EnumReferenceScope scope,
                                    CBReference reference,
                                    CBOptions opt,
                                    string path,
                                    long packageId = -1)
        {
            this.Options = opt;
            this.Name = reference.DisplayName;
            this.ProjectId = projectId;
            this.PackageId = packageId;
            this.Scope = scope;
            this.Path = path;
            this.PathSafeName = CBUtil.returnPathSafeName(this.Name, "path");
            AddReference(reference);
            this.Comparison = new CBComparison();  
            this.CatalogBaseObject = new CBObject(this);
        }

        /// <summary>
        /// Creates References on first use, which is why AddReference can call Add without its own
        /// null check. It returns rfr when the list is empty or when no member's CatalogBaseObject
        /// equals rfr's when compared with ==. It returns null when a match exists.
        /// </summary>
        public CBReference returnDedupeReference(CBReference rfr)
        {
            CBReference resultRfr = null;
            if(References == null)
            {
                References = new List<CBReference>();
            }
            if (References.Count > 0)
            {
                //Determine if there is an existing reference with the same catalog object
                bool foundMatch = false;
                foreach (CBReference r in this.References)
                {
                    if (r.CatalogBaseObject == rfr.CatalogBaseObject)
                    {
                        foundMatch = true;
                        break;
                    }                   
                }
                if (foundMatch != true)
                {
                    resultRfr= rfr;
                }
            }
            else
            {
                resultRfr = rfr;
            }
            return resultRfr;
            
        }

        /// <summary>
        /// A reference whose catalog object is already present is dropped silently, and the caller
        /// gets nothing back to show whether rfr was added.
        /// </summary>
        public void AddReference(CBReference rfr)
        {
            if(returnDedupeReference(rfr) != null)
            {
                this.References.Add(rfr);
            }
        }

        /// <summary>
        /// Example: 2 gives "ProjectPackage"; any value outside 0 to 3 gives "None".
        /// </summary>
        public string returnSupersetScopeEnum(int ordinal)
        {
            string returnString = "None";
            switch(ordinal)
            {
                case (int)EnumSupersetScope.Project:
                    returnString = EnumSupersetScope.Project.ToString();
                    break;
                case (int)EnumSupersetScope.ProjectConnection:
                    returnString = EnumSupersetScope.ProjectConnection.ToString();
                    break;
                case (int)EnumSupersetScope.ProjectPackage:
                    returnString = EnumSupersetScope.ProjectPackage.ToString();
                    break;
                case (int)EnumSupersetScope.ProjectPackageConnection:
                    returnString = EnumSupersetScope.ProjectPackageConnection.ToString();
                    break;
            }
            return returnString;
        }

        /// <summary>
        /// Returns the object's default text, which is the type's full name, not Name.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }
    }
}
