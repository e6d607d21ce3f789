using System.Collections.Generic;
using System.Reflection;

using DataStorage.Permissions.Utility;
using DataStorageUtility.Logging;

namespace DataStorage.Permissions
{
	//
	// This class is an adapter for all purpose of "Element Permission"
	// It's NOT thread-safe and you need one instance per thread 
	// 
	public class ElementPermissionHelper
	{
		/// <summary>
		/// Snapshots are kept by reference, so later changes to the caller's collection are seen by
		/// checkAllElementsState; it runs once, in the constructor.
		/// </summary>
		private ICollection<KingElementSnapshot> mKingSnapshots;

		private UserId mUserId;
		private IElementPermissionSource mElementPermissionSource;
		private IWorksetPermissionSource mWorksetPermissionSource;
		private IRequestPermissionSource mRequestPermissionSource;
		private IUserPermissionSource mUserPermissionSource;

		private ElementPermissionRecordManager mElementPermissionRecordManager;
		private WorksetPermissionRecordManager mWorksetPermissionRecordManager;
		private UserManager mUserManager;
		private ElementPermissionRequest mRequest;

		//This helper class is designed for local transaction, so you need re-create the checkoutHelper every time 
		//  after central commit or local sync and before next series of checkout operations
		//
		//WARNING:
		//  If init the helper with transient/intermediate KingElementIds (like paste with temproary Id in 2011), 
		//    maybe some records will got by default value.
		//  Call "commit()" ensure the changes are saved to harddisk.
		//
		public ElementPermissionHelper (
			ICollection<KingElementSnapshot> snapshots,
			UserName userName,
			IElementPermissionSource elementPermissionSource,
			IWorksetPermissionSource worksetPermissionSource,
			IRequestPermissionSource requestPermissionSource,
			IUserPermissionSource userPermissionSource)
		{
			// The timer is disposed when the block ends, so the timing covers all reads done at
			// construction, including the classification pass.
			using (new BlockTimer(MethodInfo.GetCurrentMethod()))
			{
				//
				// Keep sources
				mElementPermissionSource = elementPermissionSource;
				mWorksetPermissionSource = worksetPermissionSource;
				mRequestPermissionSource = requestPermissionSource;
				mUserPermissionSource = userPermissionSource;

				//
				// Read record of all relevant worksets/elements into memory in batch way
				List<InvariantElementId> elementIds = new List<InvariantElementId>(snapshots.Count);
				// The dictionary only removes duplicate workset ids; many elements usually share a
				// workset, and each workset should be read once.
				Dictionary<WorksetElementId, byte> worksetDict = new Dictionary<WorksetElementId, byte>();//byte is dummy
				foreach (KingElementSnapshot snapshot in snapshots)
				{
					elementIds.Add(snapshot.KingElementId);
					worksetDict[snapshot.WorksetId] = 0;
				}

				// Element records are read in one batch here; ids the source does not return
				// become unread, and later lookups of them give null without another read.
				mElementPermissionRecordManager = new ElementPermissionRecordManager(mElementPermissionSource, elementIds);
				// Workset records are read the same way, after elements, using only the distinct
				// workset ids.
				mWorksetPermissionRecordManager = new WorksetPermissionRecordManager(mWorksetPermissionSource, worksetDict.Keys);

				//
				// Keep snapshots
				mKingSnapshots = snapshots;
				mRequest = null;

				//
				// Setup UserManager and get user-id
				mUserManager = new UserManager(mUserPermissionSource);
				// An unknown user name gets a new id here, but the user table is only written when
				// checkout calls the user manager's commit.
				mUserManager.getUserId(userName, out mUserId);

				//
				// Compute state of all incoming elements
				checkAllElementsState();
			}//using
		}//end ElementPermissionHelper

		//
		//also update the element-permission-records in memory, caller should invoke commit() to save records to harddisk
		//
		public bool checkout(bool bPreCheckout, bool bPlaceRequest)
		{
			// Checkout changes the in-memory sets, so a second call on the same instance finds no
			// free elements left to claim.
			using (new BlockTimer(MethodInfo.GetCurrentMethod()))
			{
				//
				// Check
				if (mDeletedElementIds.Count > 0 && ! bPreCheckout)
				{
					// With any deleted element and no pre-checkout, nothing is claimed, requested
					// or written.
					return false;
				}

				//
				// Take ownership of all NO-ONE elements by setting OWNER
				foreach (InvariantElementId elemId in mOwnedByNoneElementIds)
				{
					// Only the in-memory record changes here; the commit below writes it to the
					// element source.
					mElementPermissionRecordManager.setOwner(elemId, mUserId);
					mEditbaleElementIds.Add(elemId);
				}
				// Claimed elements have moved to the editable set, and clearing keeps each element
				// in exactly one set.
				mOwnedByNoneElementIds.Clear();

				//
				// Place Request for all OWNED-OTHERS elements
				if (bPlaceRequest && mOwnedByOthersElementIds.Count > 0)
				{
					// A new manager is built each time, so duplicate checks reread all requests
					// stored in the source.
					RequestManager requestManager = new RequestManager(mRequestPermissionSource);
					// An identical request from the same user is returned rather than added again;
					// the set is passed by reference, not copied.
					mRequest = requestManager.placeRequest(mOwnedByOthersElementIds, mUserId);

					//Flush requests
					requestManager.commit();
				}

				//
				// Flush changes
				mElementPermissionRecordManager.commit();

				//
				// Flush changes OPTIONALLY
				mUserManager.commit();

				// Deleted elements are never claimed, even when pre-checkout lets the call go
				// ahead.
				return true;
			}//using
		}//end checkout

		//PRIVATE------------------------------------------------------------------------

		//Compute current state of all incoming elements
		private void checkAllElementsState()
		{
			//Clear existing states
			mDeletedElementIds = new InvariantElementIdSet();
			// Fresh sets are made on each call, so no earlier classification is carried over.
			mOwnedByNoneElementIds = new InvariantElementIdSet();
			mOwnedByOthersElementIds = new InvariantElementIdSet();
			mEditbaleElementIds = new InvariantElementIdSet();

			//
			// Classify all incoming elements by checking their current state.
			foreach (KingElementSnapshot incoming in mKingSnapshots)
			{
				// Each snapshot goes into exactly one set; a duplicate element id lands in the
				// same set again.
				switch (elementState(incoming.KingElementId, incoming.WorksetId))
				{
					case ElementState.Deleted:
						mDeletedElementIds.Add(incoming.KingElementId);
						break;

					case ElementState.OwnedByOthers:
						mOwnedByOthersElementIds.Add(incoming.KingElementId);
						break;

					case ElementState.OwnedByNone:
						mOwnedByNoneElementIds.Add(incoming.KingElementId);
						break;

					case ElementState.Editable:
						mEditbaleElementIds.Add(incoming.KingElementId);
						break;
				}//end switch
			}//end foreach
		}//end checkAllElementsState

		//
		// Check the incoming element's state - whether it's EDITABLE or OWNED-BY-OTHERS or OWN-BY-NONE
		//
		public ElementState elementState(InvariantElementId elemId, WorksetElementId worksetId)
		{
			// Check deleted
			if (mElementPermissionRecordManager.isDeleted(elemId))
			{
				// An element with no record is reported deleted, so missing ids never reach the
				// ownership checks.
				return ElementState.Deleted;
			}

			// Check ownership
			UserId ownerId = mElementPermissionRecordManager.getOwner(elemId);
			// The element owner overrides the workset owner; the workset is consulted only when
			// the element has no owner.
			if (ownerId.isNoOne())
			{
				if (mWorksetPermissionRecordManager.exists(worksetId))
				{
					ownerId = mWorksetPermissionRecordManager.getOwner(worksetId);
				}
				else
				{
					// A workset with no record counts as owned by no one, so the element is free
					// to claim.
					ownerId = UserId.NoOne;
				}
			}

			if (ownerId.isNoOne())
			{
				return ElementState.OwnedByNone;
			}
			else if (! ownerId.Equals(mUserId))
			{
				return ElementState.OwnedByOthers;
			}
			else
			{
				return ElementState.Editable;
			}
		}//end elementState
        // for batch reading permission records which every copy will try to get, we need to get the remained unread records
        // at one time
        public void getPermissionRecords(ICollection<PermissionRecord> elementPermissionRecords, ICollection<InvariantElementId> unReadElementIds, 
            ICollection<PermissionRecord> worksetPermissionRecords, ICollection<WorksetElementId> unReadWorksetIds)
        {
            // Both outputs are appended to, not cleared, so callers should pass empty collections.
            mElementPermissionRecordManager.getElementPermissionRecords(elementPermissionRecords, unReadElementIds);
            mWorksetPermissionRecordManager.getWorksetPermissionRecords(worksetPermissionRecords, unReadWorksetIds);
        }

        //placed request with the calling user accquired in constructor
        public ElementPermissionRequest PlacedRequest { get { return mRequest; } }
		
		//
		//Category incoming elements as series of SortedSet
		//Each elemnet belongs to ONE and ONLY ONE of following sets
		InvariantElementIdSet mDeletedElementIds;
		/// <summary>
		/// These sets are filled by checkAllElementsState; checkout moves ids from the no-one set
		/// to the editable set.
		/// </summary>
		InvariantElementIdSet mOwnedByOthersElementIds;
		InvariantElementIdSet mOwnedByNoneElementIds;
		InvariantElementIdSet mEditbaleElementIds;
	}//end class ElementPermissionHelper
}//end namespace
