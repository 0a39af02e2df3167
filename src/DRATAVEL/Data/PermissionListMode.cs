namespace DRATAVEL.Data
{
    /// <summary>
    /// Result format requested from CUBE_P_PermissionsRead (its Format parameter); without a format
    /// the procedure lists the user's permission levels and group memberships.
    /// </summary>
    public enum PermissionListMode
    {
        /// <summary>
        /// Access control entries of the user, read as AccessControlResult records
        /// </summary>
        Access = 1
    }
}
