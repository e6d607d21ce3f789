using System;
using System.Collections.Generic;

using DataStorage.Permissions.Utility;

namespace DataStorage.Permissions
{
	/// <summary>
	/// Collects new permission requests and checks them against stored and pending ones before
	/// writing.
	/// </summary>
	public class RequestManager
	{
		public RequestManager (IRequestPermissionSource permSource)
		{
			mPermissionSource = permSource;
			
			mRequestList = null;
			mPendingRequests = new List<ElementPermissionRequest>();
		}

		public ElementPermissionRequest placeRequest (InvariantElementIdSet elemIdSet, UserId userId)
		{
			// A null set or invalid user gives null instead of throwing; callers must expect a
			// null request.
			if (null == elemIdSet || !userId.isValid())
			{
				return null;
			}

			ElementPermissionRequest request = wouldBeDuplicate(elemIdSet, userId);
			if (null == request)
			{
				request = new ElementPermissionRequest();
				
				// A fresh GUID is used so requests from different clients do not collide.
				request.RequestId = new PermissionRequestId(new GUIDValue(Guid.NewGuid()));
				request.UserId = userId;
				request.ElementIdSet = elemIdSet;
				// TimeStamp converts the local time to UTC.
				request.CreationTimeStamp = new TimeStamp(DateTime.Now);

				//cache request
				mPendingRequests.Add(request);
			}

			return request;
		}//end placeRequest

		//
		// Save pending requests to permission source
		//
		public void commit ()
		{
			//refresh cache
			mRequestList = null;

			foreach (ElementPermissionRequest request in mPendingRequests)
			{
				// Requests are appended one by one; if one fails, the earlier ones stay written
				// and the list is not cleared.
				mPermissionSource.appendRequest(request);
			}
			mPendingRequests.Clear();
		}//end commit

		private ElementPermissionRequest wouldBeDuplicate (InvariantElementIdSet elemIdSet, UserId userId)
		{
			//lazy init cache
			if (null == mRequestList)
			{
				List<ElementPermissionRequest> requestList = new List<ElementPermissionRequest>();
				// All stored requests are read on first use and kept until commit.
				mPermissionSource.readAll(requestList);
				mRequestList = requestList;
			}

			//Check in loaded file content
			for (int i = 0; i < mRequestList.Count; i++)
			{
				ElementPermissionRequest request = mRequestList[i];
				// A duplicate needs the same user and an equal id set, as decided by the set's
				// Equals.
				if (userId.Equals(request.UserId) && elemIdSet.Equals(request.ElementIdSet))
				{
					return request;
				}
			}

			//Check in pending cache in case duplicates also come from the local client
			for (int i = 0; i < mPendingRequests.Count; i++)
			{
				ElementPermissionRequest request = mPendingRequests[i];
				if (userId.Equals(request.UserId) && elemIdSet.Equals(request.ElementIdSet))
				{
					return request;
				}
			}
			return null;//not found
		}//end wouldBeDuplicate

		private IRequestPermissionSource mPermissionSource;
		private List<ElementPermissionRequest> mRequestList;
		private List<ElementPermissionRequest> mPendingRequests;
	}//end class RequestManager
}//end namespace
