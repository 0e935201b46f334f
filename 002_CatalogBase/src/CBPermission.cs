using System;

namespace CatalogBase
{
    /// <summary>
	/// Custom types and enums for working with catalog permissions.
/// </summary>
public static class CBPermission
{
    /// <summary>
    /// Permission Object
    /// </summary>
    public enum PermissionObject
    {
        /// <summary>
        /// Folder
        /// </summary>
        Folder = 1,
        /// <summary>
        /// Project
        /// </summary>
        Project = 2,
        /// <summary>
        /// Environment
        /// </summary>
        Environment = 3,
        /// <summary>
        /// Operation
        /// </summary>
        Operation = 4
    };

    /// <summary>
    /// Permission Type
    /// </summary>
    public enum PermissionType
    {
        /// <summary>
        /// Read
        /// </summary>
        READ = 1,
        /// <summary>
        /// Modify
        /// </summary>
        MODIFY = 2,
        /// <summary>
        /// Execute
        /// </summary>
        EXECUTE = 3,
        /// <summary>
        /// Permissions
        /// </summary>
        MANAGE_PERMISSIONS = 4,

        /// <summary>
        /// Create new objects
        /// </summary>
        CREATE_OBJECTS = 100,
        /// <summary>
        /// Read objects
        /// </summary>
        READ_OBJECTS = 101,
        /// <summary>
        /// Modify objects
        /// </summary>
        MODIFY_OBJECTS = 102,
        /// <summary>
        /// Execute objects
        /// </summary>
        EXECUTE_OBJECTS = 103,
        /// <summary>
        /// Manage object permissions
        /// </summary>
        MANAGE_OBJECT_PERMISSIONS = 104
    };

    /// <summary>
    /// Grant or Revoke Result
    /// </summary>
    public enum GrantPermissionResult
    {
        /// <summary>
        /// Success
        /// </summary>
        Success = 0,
        /// <summary>
        /// ObjectClassInvalid
        /// </summary>
        ObjectClassInvalid = 1,
        /// <summary>
        /// ObjectIdDoesNotExist
        /// </summary>
        ObjectIdDoesNotExist = 2,
        /// <summary>
        /// PrincipalDoesNotExist
        /// </summary>
        PrincipalDoesNotExist = 3,
        /// <summary>
        /// PermissionIsInvalid
        /// </summary>
        PermissionIsInvalid = 4,
        /// <summary>
        /// OtherError
        /// </summary>
        OtherError = 5
    };

    #region "Public Methods"

    /// <summary>
    /// Validates that the permission works with that object type.
    /// </summary>
    public static Boolean PermissionWorksWithObject(PermissionType permission_type, PermissionObject permission_object)
    {
        // Rules: READ, MODIFY and MANAGE_PERMISSIONS apply to every object. EXECUTE applies only
        // to Project. The *_OBJECTS kinds apply only to Folder. For example, EXECUTE on Folder
        // gives false.
        switch (permission_type)
        {
            case PermissionType.READ:
            case PermissionType.MODIFY:
            // These return true for any object value, even an undefined cast such as
            // (PermissionObject)9.
            case PermissionType.MANAGE_PERMISSIONS:

                //available for all objects...
                return true;

            case PermissionType.EXECUTE:

                //available for projects only...
                if (permission_object == PermissionObject.Project)
                {
                    return true;
                }
                // break falls through to the final false, so EXECUTE on anything but a Project is
                // rejected.
                break;

            // The 100+ kinds concern objects held inside a container, so only Folder accepts them.
            case PermissionType.CREATE_OBJECTS:
            case PermissionType.READ_OBJECTS:
            case PermissionType.MODIFY_OBJECTS:
            case PermissionType.EXECUTE_OBJECTS:
            case PermissionType.MANAGE_OBJECT_PERMISSIONS:

                //available for folders only...
                if (permission_object == PermissionObject.Folder)
                {
                    return true;
                }
                break;
        }
        // Reached for rejected pairs and for permission values not listed, such as
        // (PermissionType)5.
        return false;
    }

    #endregion
}
}
