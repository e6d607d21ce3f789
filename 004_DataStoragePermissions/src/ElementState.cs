namespace DataStorage.Permissions
{
    /// <summary>
    /// State of an element regarding its permission.
    /// </summary>
    public enum ElementState
    {
        Deleted = 0,
        Editable = 1,
        OwnedByNone = 2,
        OwnedByOthers = 3,
        /// <summary>
        /// Same value as OwnedByNone, so the two compare equal and cannot both be switch cases.
        /// </summary>
        Checkoutable = 2,
    }
}
