using DataStorage.Permissions.Utility;

namespace DataStorage.Permissions
{
	//
	// Maintain user-related info - user-id-table, user-caches and who's the current user
	//
	public class UserManager
	{
		/// <summary>
		/// The whole user table is read at construction; later changes by others are not seen.
		/// </summary>
		public UserManager (IUserPermissionSource userPermSource)
		{
			userPermSource.readUserTable(out mUserTable);
			mUserPermSource = userPermSource;
			mDirty = false;
		}

		public bool isValidUser (UserId userId)
		{
			return mUserTable.has(userId);
		}//end isValidUser

		//
		// Make the the mapping of userName->userId available, by adding to user-id-table if needed
		//
		public bool getUserId (UserName userName, out UserId userId)
		{
			if (mUserTable.has(userName))
			{
				// The return value of getId is passed through, while a new name always returns
				// true.
				return mUserTable.getId(userName, out userId);
			}
			else
			{
				// The new id exists only in memory until commit writes the table.
				userId = mUserTable.addName(userName);
				mDirty = true;

				return true;
			}
		}//end getUserId

		//
		// Save changes to the the mapping of userName->userId - if any
		//
		public void commit ()
		{
			if (mDirty)
			{
				// The whole table is written, only when a name was added.
				mUserPermSource.writeUserTable(mUserTable);
				mDirty = false;
			}
		}//end commit

		//Local copy of user-id-map
		private UserTable mUserTable;

		//Keep ref to Perm-Source for easy flush operation
		private IUserPermissionSource mUserPermSource;

		//Track change status
		private bool mDirty;
	}//end class UserManager

}//end namespace
