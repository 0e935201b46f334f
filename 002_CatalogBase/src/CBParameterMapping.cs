/*
 * Holds one mapping between a catalog parameter and an environment variable. The ids, names and
 * scope are stored exactly as given. The matching CBEnvironmentVariable is looked up in the static
 * CBCatalog.EnvironmentVariables list, and when it is found its name, type and value form a
 * display string.
 */
using ALog;
using Microsoft.Data.SqlClient;
using System;
using System.ComponentModel;

namespace CatalogBase
{
    [DefaultProperty(name: ("Name"))]
    public class CBParameterMapping
    {
        /// <summary>
        /// Parameter mappings are between parameters in a project/package/connection and an environment variable        
        /// </summary>
        public CBOptions Options { get; set; }

        public long ParameterId { get; set; }
        public long ReferenceId { get; set; }
        public long EnvironmentVariableId { get; set; }
        public CBReference.EnumReferenceScope Scope { get; set; }
        public int ParameterScopeEnum { get; set; }

        public string ConnectionName { get; set; }
        public long ProjectFolderId { get; set; }
        public long ProjectId { get; set; }
        public long PackageId { get; set; }
        public long EnvironmentFolderId { get; set; }
        public long EnvironmentId { get; set; }
        public string ParameterName { get; set; }
        public string Path { get; set; }
        public string ReferenceName { get; set; }
        public string EnvironmentVariableName { get; set; }
        public string EnvironmentVariableValueString { get; set; }

        public CBEnvironmentVariable EnvironmentVariable { get; set; }
        public string ProjectFolderName { get; set; }
        public string ProjectName { get; set; }
        public string PackageName { get; set; }
        public string EnvironmentFolderName { get; set; }
        public string EnvironmentName { get; set; }
        public CBReference.ReferenceType Type { get; set; }

        public String ValueString { get; set; }

        /// <summary>
        /// Arguments are positional, and their order differs from the property layout: projectId
        /// and environmentId come before parameterId. Many neighbouring arguments share the type
        /// long or string, so a swapped pair still compiles, and callers must follow this exact
        /// signature.
        /// </summary>
        public CBParameterMapping(CBOptions opt,
            long referenceId,
            long projectId,
            long environmentId,
            long parameterId,
            long environmentVariableId,
            string environmentVariableValueString,
            CBReference.EnumReferenceScope parameterScope,
            string connectionName,
            long projectFolderId,
            long packageId,
            long environmentFolderId,
            string parameterName,
            string parameterMappingPath,
            string referenceName,
            string environmentVariableName,
            string projectFolderName,
            string projectName,
            string packageName,
            int parameterScopeEnum,
            string environmentFolderName,
            string environmentName,
            CBReference.ReferenceType referenceType
            )
        {
            this.Options = opt;

            this.ReferenceId = referenceId;
            this.ProjectId = projectId;
            this.EnvironmentId = environmentId;
            this.ParameterId = parameterId;
            this.EnvironmentVariableId = environmentVariableId;
            this.EnvironmentVariableValueString = environmentVariableValueString;
            // The lambda reads this.EnvironmentVariableId, so that id must be assigned first.
            // CBCatalog.EnvironmentVariables must already be filled. When no variable has that id,
            // EnvironmentVariable stays null.
            this.EnvironmentVariable = CBCatalog.EnvironmentVariables.Find(e => e.EnvironmentVariableId == this.EnvironmentVariableId);
            if (this.EnvironmentVariable != null)
            {
                // ValueString is set only when a match is found; otherwise it stays null. Example:
                // a variable Conn of type String with value X gives "Conn [String] X".
                this.ValueString = String.Format("{0} [{1}] {2}", this.EnvironmentVariable.Name, this.EnvironmentVariable.DataType, this.EnvironmentVariable.Value.ToString());
            }
            
            this.Scope = parameterScope;
            this.ConnectionName = connectionName;
            this.ProjectFolderId = projectFolderId;
            this.PackageId = packageId;
            this.EnvironmentFolderId = environmentFolderId;
            this.ParameterName = parameterName;
            this.Path = parameterMappingPath;
            this.ReferenceName = referenceName;
            this.EnvironmentVariableName = environmentVariableName;
            this.ProjectFolderName = projectFolderName;
            this.ProjectName = projectName;
            this.PackageName = packageName;
            this.ParameterScopeEnum = parameterScopeEnum;
            this.EnvironmentFolderName = environmentFolderName;
            this.EnvironmentName = environmentName;
            this.Type = referenceType;
        }

        /// <summary>
        /// Builds a key of seven bracketed parts joined by dots, in a fixed order. A null part
        /// becomes empty brackets, and Scope is written as its enum member name, so a mapping with
        /// no connection ends in ".[]".
        /// </summary>
        public override string ToString()
        {
           return $@"[{this.ReferenceName}].[{this.ProjectName}].[{this.EnvironmentName}].[{this.ParameterName}].[{this.EnvironmentVariableName}].[{this.Scope.ToString()}].[{this.ConnectionName}]";            
        }
    }
}
