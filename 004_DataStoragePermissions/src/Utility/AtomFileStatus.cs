namespace DataStorage.Permissions.Utility
{
	/// <summary>
	/// Outcome of saving a data file, possibly via backup restore.
	/// </summary>
	public enum AtomFileStatus
	{
		Success,
		RestoreSuccess,
		RestoreFailed
	}
}
