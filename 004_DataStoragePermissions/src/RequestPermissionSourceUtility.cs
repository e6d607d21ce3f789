/*
 * Validates a request list as non-null, free of null entries, and free of any two requests sharing
 * a RequestId.
 */
using System.Collections.Generic;

namespace DataStorage.Permissions
{
    internal class RequestPermissionSourceUtility
    {
        /// <summary>
        /// Compares every pair once, so the cost grows with the square of the list length. An empty
        /// list passes.
        /// </summary>
        public static bool checkRequests(IList<ElementPermissionRequest> reqList)
        {
            if (reqList == null) { return false; }
            for (int i = 0; i < reqList.Count; i++)
            {
                if (reqList[i] == null) { return false; }
                for (int j = i + 1; j < reqList.Count; j++)
                {
                    if (reqList[i].RequestId.Equals(reqList[j].RequestId))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
