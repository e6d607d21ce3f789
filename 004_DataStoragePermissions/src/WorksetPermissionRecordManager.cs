using System.Collections.Generic;

using DataStorage.Permissions.Utility;

namespace DataStorage.Permissions
{
	//
	// In memory manager od workset related permission records
	//
    public class WorksetPermissionRecordManager
	{
		/// <summary>
		/// Same batch read and unread tracking as the element manager, with a sorted set for the
		/// unread ids.
		/// </summary>
		public WorksetPermissionRecordManager (IWorksetPermissionSource permSource, ICollection<WorksetElementId> initalWorksetIds)
		{
			//Init members
			mUnreadIds = new Utility.SortedSet<WorksetElementId>();
			mPermissionRecordDictionary = new SortedDictionary<WorksetElementId, PermissionRecord>();

			List<PermissionRecord> worksetPermissionRecords = new List<PermissionRecord>(initalWorksetIds.Count);

			// Load record candidates
			permSource.readRecords(initalWorksetIds, worksetPermissionRecords, mUnreadIds);

			// Build local hash
			foreach (PermissionRecord worksetRecord in worksetPermissionRecords)
			{
				// Add throws if the source returns the same workset id twice.
				mPermissionRecordDictionary.Add(((worksetRecord.PermElementId) as WorksetElementId), worksetRecord);
			}

			mPermSource = permSource;
			mDirty = false;
		}//end construtor

		public UserId getOwner (WorksetElementId worksetId)
		{
			PermissionRecord record = readRecord(worksetId);

			if (null != record)
			{
				return record.PermInfo.UserId;
			}

			// A workset with no record is owned by no one; callers use exists to tell this apart
			// from a record with that owner.
			return UserId.NoOne;
		}//end getOwner

		public void setOwner (WorksetElementId worksetId, UserId userId)
		{
			PermissionRecord record = readRecord(worksetId);

			if (null != record)
			{
				// The cached record is changed in place; setOwner is not called by the helper
				// shown.
				record.PermInfo.UserId = userId;
			}
			else
			{
				record = new PermissionRecord(worksetId, new WorksetPermissionInfo(userId));
				addRecord(record);
			}
			mDirty = true;
		}//end setOwner

		public bool exists (WorksetElementId worksetId)
		{
			return null != readRecord(worksetId);
		}//end exists

		public void commit ()
		{
			if (mDirty)
			{
				// The whole cache is written, like the element manager's commit.
				mPermSource.writeRecords(mPermissionRecordDictionary.Values);
				mDirty = false;
			}
		}

        //
        // Get all record keep in record manager
        //
        public void getWorksetPermissionRecords(ICollection<PermissionRecord> permissionRecords, ICollection<WorksetElementId> unReadIds)
        {
            foreach (PermissionRecord record in mPermissionRecordDictionary.Values)
            {
                permissionRecords.Add(record);
            }

            foreach (WorksetElementId id in mUnreadIds)
            {
                unReadIds.Add(id);
            }
        }

		//PRIVATE-------------------------------------------------------------------------------------
		private PermissionRecord readRecord (WorksetElementId worksetId)
		{
			// check in "white list"
			if (mUnreadIds.Contains(worksetId))
			{
				// A known miss gives null without reading the source again, even if the record
				// exists there by now.
				return null;
			}

			// check in cache first
			if (mPermissionRecordDictionary.ContainsKey(worksetId))
			{
				return mPermissionRecordDictionary[worksetId];
			}
			else
			{
				//load from permission source and fill cache
				PermissionRecord record = mPermSource.readRecord(worksetId);
				if (null != record)
				{
					mPermissionRecordDictionary.Add(worksetId, record);
					return record;
				}
				else
				{
					//cache the result
					mUnreadIds.Add(worksetId);
					return null;
				}
			}
		}//end readRecord

		private void addRecord (PermissionRecord record)
		{
			WorksetElementId worksetId = record.PermElementId as WorksetElementId;
			mPermissionRecordDictionary.Add(worksetId, record);
			// Adding a record removes it from the unread set so later reads find it.
			mUnreadIds.Remove(worksetId);
		}//end addRecord

		//Cache the fetched permission records
		//This member has NO connection with "one-application-owns-one-workset-perm-source"
		//One application can create its own hash and each hash by ONE singleton manages ONE central workset-perm-source
		//Becasue different main-workset-perm-source-of-applications would may have same worksetid so they can't be put in same hash
		private SortedDictionary<WorksetElementId, PermissionRecord> mPermissionRecordDictionary;

		//Remember input-but-non-existent key
		private Utility.SortedSet<WorksetElementId> mUnreadIds;

		//Keep ref to Perm-Source for easy flush operation
		private IWorksetPermissionSource mPermSource;

		//Track change
		private bool mDirty;
	}//class WorksetPermissionRecordManager
}//namespace
