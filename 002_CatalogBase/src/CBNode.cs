/*
 * Holds a node's display settings (image indexes, font, fore and back colors) together with a
 * NodeType that classifies it. setNodeType turns a type name into that enum value and stores it in
 * Type, so a caller can set the node's type from a string and get the resulting value back.
 */
using System;
using System.Drawing;
using System.Drawing.Text;

namespace CatalogBase
{
    public class CBNode
    {
        public int ImageIndex{get;set;}

        public int SelectedImageIndex{get;set;}

        public Font NodeFont{get;set;}

        public Color NodeForeColor{get;set;}

        public Color NodeBackColor{get;set;}

        /// <summary>
        /// Values are numbered explicitly from 0 to 75 with no gaps or repeats, so Enum.GetValues
        /// returns each once in that order; the project entries (21 to 46) and package entries (47
        /// to 75) repeat the same naming pattern, with the package group adding
        /// PackageParameterReference, PackageParameterReferenceMapping and
        /// PackageParameterReferenceMappingValue at 69 to 71.
        /// </summary>
        public enum NodeType {
            None=0,
            Server=1,
            IS=2,
            Catalog=3, 
            CatalogProperties=4, 
            CatalogProperty=5, 
            Folders=6, 
            Folder=7, 
            FolderProperties=8, 
            FolderProperty=9, 
            Environments=10, 
            Environment=11, 
            EnvironmentProperties=12, 
            EnvironmentProperty=13, 
            EnvironmentVariables=14, 
            EnvironmentVariableProperties=15, 
            EnvironmentVariable=16,
            EnvironmentVariableType=17, 
            EnvironmentVariableDescription=18, 
            EnvironmentVariableNameTypeValue=19, 
            EnvironmentVariableSensitive=20,
            Projects=21, 
            Project=22, 
            ProjectProperties=23, 
            ProjectProperty=24, 
            ProjectConnections=25, 
            ProjectConnection=26, 
            ProjectConnectionProperties=27,
            ProjectConnectionPropertyUnmapped=28,
            ProjectConnectionPropertyLiteral=29, 
            ProjectConnectionPropertyReferenceMapped=30, 
            ProjectConnectionPropertyReferenceMappedReference=31, 
            ProjectConnectionPropertyReferenceMappedEnvironmentVariableNameTypeValue=32, 
            ProjectConnectionReferences=33, 
            ProjectConnectionReference=34, 
            ProjectConnectionReferenceMapping=35, 
            ProjectConnectionReferenceMappingEnvironmentVariableNameTypeValue=36, 
            ProjectParameters=37, 
            ProjectParameterUnmapped=38,
            ProjectParameterLiteral=39, 
            ProjectParameterReferenceMapped=40, 
            ProjectParameterReferenceMappedReference=41, 
            ProjectParameterReferenceMappedEnvironmentVariableNameTypeValue=42, 
            ProjectReferences=43, 
            ProjectReference=44, 
            ProjectReferenceMapping=45, 
            ProjectReferenceMappingEnvironmentVariableNameTypeValue=46,
            Packages=47, 
            Package=48, 
            PackageProperties=49, 
            PackageProperty=50, 
            PackageConnections=51, 
            PackageConnection=52, 
            PackageConnectionProperties=53, 
            PackageConnectionPropertyUnmapped=54,
            PackageConnectionPropertyLiteral=55, 
            PackageConnectionPropertyReferenceMapped=56, 
            PackageConnectionPropertyReferenceMappedReference=57, 
            PackageConnectionPropertyReferenceMappedEnvironmentVariableNameTypeValue=58, 
            PackageConnectionReferences=59, 
            PackageConnectionReference=60, 
            PackageConnectionReferenceMapping=61, 
            PackageConnectionReferenceMappingEnvironmentVariableNameTypeValue=62, 
            PackageParameters=63, 
            PackageParameterUnmapped=64,
            PackageParameterLiteral=65, 
            PackageParameterReferenceMapped=66, 
            PackageParameterReferenceMappedReference=67, 
            PackageParameterReferenceMappedEnvironmentVariableNameTypeValue=68, 
            PackageParameterReference=69, 
            PackageParameterReferenceMapping=70, 
            PackageParameterReferenceMappingValue=71, 
            PackageReferences=72, 
            PackageReference=73, 
            PackageReferenceMapping=74, 
            PackageReferenceMappingEnvironmentVariableNameTypeValue=75}

        /// <summary>
        /// Defaults to None (0) until set, either directly or through setNodeType.
        /// </summary>
        public NodeType Type{get;set;}

        /// <summary>
        /// Returns Type after the lookup, so an unknown name returns whatever Type already held
        /// rather than failing.
        /// </summary>
        public NodeType setNodeType(string nodTypeName)
        {
            try {
                // Compares each enum name with the argument by exact, case-sensitive string
                // equality and stops at the first match; for example "Folder" sets Type to Folder
                // (7), while "folder" or null matches nothing and leaves Type unchanged.
                foreach (NodeType nt in Enum.GetValues(typeof(NodeType))) {
                    if (nt.ToString() == nodTypeName) {
                        Type = nt;
                        break;
                    }
                }
            } catch {
                // Any exception is rethrown unchanged with its original stack trace, so it reaches
                // the caller as if there were no try block.
                throw;
            }
            return Type;
        }
    }
}
