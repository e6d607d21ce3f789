using System.Collections.Generic;

using DataStorage.Permissions.Utility;

namespace DataStorage.Permissions
{
	//
	// In memory manager od element related permission records
	//
	public class ElementPermissionRecordManager
	{
		/// <summary>
		/// Records for the initial ids are read once in a batch; missing ids are remembered as
		/// unread.
		/// </summary>
		public ElementPermissionRecordManager (
			IElementPermissionSource permSource, 
			ICollection<InvariantElementId> initalElementIds)
		{
			//Init members
			mUnreadIds = new List<InvariantElementId>();
			mPermissionRecordDictionary = new SortedDictionary<InvariantElementId, PermissionRecord>();

			List<PermissionRecord> elementPermissionRecords = new List<PermissionRecord>(initalElementIds.Count);

			// Load record candidates
			permSource.readRecords(initalElementIds, elementPermissionRecords, mUnreadIds);

			// Build local hash
			foreach (PermissionRecord elementRecord in elementPermissionRecords)
			{
				// Add throws on a duplicate key, so the source must return each id at most once.
				mPermissionRecordDictionary.Add(((elementRecord.PermElementId) as InvariantElementId), elementRecord);
			}

			mPermissionSource = permSource;
			mDirty = false;
		}//end construtor

		/// <summary>
		/// True when any requested element has no record in the source.
		/// </summary>
		public bool HasUnreadPermissionRecord { get { return mUnreadIds.Count > 0; } }

		//
		// See if the PermissionRecrod for elemId exits
		public bool exists (InvariantElementId elemId)
		{
			return null != readRecord(elemId);
		}//end exists

		public void commit ()
		{
			if (mDirty)
			{
				// All cached records are written, not only the changed ones, so the source is
				// replaced with the whole cache.
				mPermissionSource.writeRecords(mPermissionRecordDictionary.Values);
				mDirty = false;
			}
		}//end commit

		//
		// See if an element has been deleted from central
		//
		public bool isDeleted (InvariantElementId elemId)
		{
			PermissionRecord record = readRecord(elemId);

			if (null == record)
			{
				// A missing record is treated the same as one marked deleted from central.
				return true;
			}

			ElementPermissionInfo info = record.PermInfo as ElementPermissionInfo;
			// GrantDate holds an episode id; a special value marks deletion. The cast assumes
			// every element record has ElementPermissionInfo.
			if (info.GrantDate.Equals(EpisodeId.DeletedFromCentralEpisodeId))
			{
				return true;
			}

			return false;
		}//end isDeleted

		//
		// Get UserId of who took ownership of the element so far
		//
		public UserId getOwner (InvariantElementId elemId)
		{
			PermissionRecord record = readRecord(elemId);
			if (null != record)
			{
				return record.PermInfo.UserId;
			}

			// Missing records report Unassigned, unlike the workset manager, which reports NoOne.
			return UserId.Unassigned;
		}//end getOwner

		//
		// Take ownership of the element by changing its Owner in memeory
		//
		public void setOwner (InvariantElementId elemId, UserId userId)
		{
			PermissionRecord record = readRecord(elemId);
			if (null != record)
			{
				// Records are shared objects, so this changes the cached record in place.
				record.PermInfo.UserId = userId;
			}
			else
			{
				// A new record gets an invalid grant date until setGrantDate sets it.
				record = new PermissionRecord(elemId, new ElementPermissionInfo(userId, EpisodeId.Invalid));
				addRecord(record);
			}

			//Mark change bit
			mDirty = true;
		}//end setOwner

		//
		// Get the central grant data of an element
		//
		public EpisodeId getGrantDate (InvariantElementId elemId)
		{
			PermissionRecord record = readRecord(elemId);

			if (null != record)
			{
				ElementPermissionInfo info = record.PermInfo as ElementPermissionInfo;
				return info.GrantDate;
			}

			return EpisodeId.Invalid;
		}//end getGrantDate
		
		//
		// Update the cached central grant data of an element by update the records in memory
		//
		public void setGrantDate (InvariantElementId elemId, EpisodeId grantDate)
		{
			PermissionRecord record = readRecord(elemId);

			if (null != record)
			{
				ElementPermissionInfo info = record.PermInfo as ElementPermissionInfo;
				info.GrantDate = grantDate;
			}
			else
			{
				// A record made here has no owner until setOwner is called.
				record = new PermissionRecord(elemId, new ElementPermissionInfo(UserId.Unassigned, grantDate));
				addRecord(record);
			}

			//Mark change
			mDirty = true;
		}//end setGrantDate

        //
        // Get all record keep in record manager
        //
        public void getElementPermissionRecords(ICollection<PermissionRecord> permissionRecords, ICollection<InvariantElementId> unReadIds)
        {
            foreach (PermissionRecord record in mPermissionRecordDictionary.Values)
            {
                permissionRecords.Add(record);
            }

            // Unread ids are also handed out so callers can skip them in later reads.
            foreach (InvariantElementId invariantElementId in mUnreadIds)
            {
                unReadIds.Add(invariantElementId);
            }
        }

		//PRIVATE-------------------------------------------------------------------

		//
		// get the PermissionRecord from mRecordTable. if it doesn't exist, then try loading 
		// from Central hardisk-file. 
		private PermissionRecord readRecord (InvariantElementId elemId)
		{
			//NOTE:
			//  This is a optimization: it needs go through the Element-Permission.bin to 
			//    see if the record exists. It's quite heavy if we can't accept such record loss.
			if (mUnreadIds.Contains(elemId))
			{
				// A known miss returns null without touching the file, but a record added to the
				// file later is not seen by this instance.
				return null;
			}

			if (mPermissionRecordDictionary.ContainsKey(elemId))
			{
				return mPermissionRecordDictionary[elemId];
			}
			else
			{
				PermissionRecord record = mPermissionSource.readRecord(elemId);
				if (null != record)
				{
					// A record found one at a time is cached, so each id is read from the source
					// at most once.
					mPermissionRecordDictionary.Add(elemId, record);
					return record;
				}
				else
				{
					// A miss is remembered; a list lookup is linear, so many misses make each
					// lookup slower.
					mUnreadIds.Add(elemId);
					return null;
				}
			}
		}//end readRecord

		//
		// Add a record to mRecordTable
		//
		private void addRecord (PermissionRecord record)
		{
			InvariantElementId elemId = record.PermElementId as InvariantElementId;
			
			mPermissionRecordDictionary.Add(elemId, record);
			// Once a record exists, the id must not count as unread, or readRecord would hide it.
			mUnreadIds.Remove(elemId);
		}//end addRecord

		//Keep ref to Perm-Source for easy flush operation
		private IElementPermissionSource mPermissionSource;

		//NOTE:
		//   We still need keep a *memory-only* list to remember 
		//   which element-permission-record doesn't exist in the source (only if they're not returned in one query on cetain source!). 
		//   because the source is file-based and reading a whole file needs huge memory and long time
		//   and after paste, the temp-element-id will be rearranged and we're unaware of the change.
		//   So we remember which element-id is NOT in source as unread.
		private List<InvariantElementId> mUnreadIds;

		//Cache the fetched permission records
		//This member has NO connection with "one-applition-owns-one-elem-perm-source"
		//One application can create its own hash and each hash by ONE singleton manages ONE central elem-perm-source
		//Becasue different main-elem-perm-source would may have same KingElemId so they can't be put in same hash
		private SortedDictionary<InvariantElementId, PermissionRecord> mPermissionRecordDictionary;

		//Track change status
		private bool mDirty;
	}//class ElementPermissionRecordManager
}//namespace
