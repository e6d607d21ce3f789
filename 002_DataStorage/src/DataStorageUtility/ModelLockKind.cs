namespace DataStorageUtility
{
    /// <summary>
    /// Kind of a model lock; each kind lives in its own lock database under the model's storage
    /// folder (see DataStorageLockDBUtils.GetModelLockDBName).
    /// </summary>
    public enum ModelLockKind
    {
        DATA_CHANGE,
        PERMANENT,
        ItemLock,
        ModelLock,
        ReadOptimizedVersion,
        Permissions
    }
}
