/*
 * Exposes the permissions service contract as a thin forwarding layer: every contract method
 * passes its arguments unchanged to an IPermissionsCentralService implementation resolved from the
 * Castle container and returns whatever that implementation returns, including out values. The
 * implementation is resolved lazily on first use and cached in a field for the life of the
 * instance. Because the service is hosted per call, each incoming request gets its own instance,
 * so resolution, use and release all happen within one request. A failure to resolve reaches the
 * client as a typed PermissionFault, and Dispose hands the resolved instance back to the
 * container.
 */
using System;
using System.Collections.Generic;
using DataStorage.Permissions.Utility;
using Autodesk.Social.Core.InversionOfControl;
using DataStorage.Permissions.ServiceContracts;
using System.ServiceModel;
using DataStorageDataContract;
using System.IO;
using DataStorageUtility;

namespace DataStorage.Permissions.Service
{
    /// <summary>
    /// PerCall means a fresh instance for each request, so m_implementation is never shared between
    /// requests and ConcurrencyMode.Multiple has no instance state to protect here. WCF disposes
    /// the instance after the call, which triggers the release in Dispose.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple )]
    public class PermissionsCentralService : IPermissionsCentralService, IDisposable
    {        
        /// <summary>
        /// Runs for every request because of PerCall hosting. Both config files are added to the
        /// shared factory before any member can reach ServiceImplementation, so the resolve there
        /// sees them.
        /// </summary>
        public PermissionsCentralService()
        {
            CastleClassFactory.Instance.AddConfigFile("CoreCastle.config");
            CastleClassFactory.Instance.AddConfigFile("PermissionsServiceCastle.config");
        }

        /// <summary>
        /// Cached implementation; null until the first member call resolves it, and null again
        /// after Dispose.
        /// </summary>
        private IPermissionsCentralService m_implementation;
        private IPermissionsCentralService ServiceImplementation
        {
            get
            {
                // Only the first access resolves; later calls in the same request reuse the cached
                // instance.
                if (null == m_implementation)
                {
                    try
                    {
                        // If Resolve throws, m_implementation stays null, so another access would
                        // try to resolve again.
                        m_implementation = CastleClassFactory.Instance.Resolve<IPermissionsCentralService>();
                    }
                    catch (Exception xcp)
                    {
                        // Any resolve failure becomes a FaultException<PermissionFault> whose
                        // reason text is the full exception string, so the client receives a typed
                        // fault rather than a generic one; the fault detail itself is only a
                        // default PermissionFault.
                        PermissionFault fault = new PermissionFault();
                        throw new FaultException<PermissionFault>(fault, new FaultReason(xcp.ToString()));
                    }
                }
                return m_implementation;
            }
        }

        #region IPermissionsCentralService Members

        /// <summary>
        /// From here on each member forwards to the resolved implementation with identical
        /// arguments; whichever is called first in a request triggers resolution and may throw the
        /// fault above.
        /// </summary>
        public bool createPermissions(ServiceModelSessionToken sessionToken)
        {
            return ServiceImplementation.createPermissions(sessionToken);
        }

        /// <summary>
        /// lockTally is assigned by the implementation; this layer adds no value of its own.
        /// </summary>
        public LockStatus lockPermissions(ServiceModelSessionToken sessionToken, bool bReadOnly, out uint lockTally)
        {
            return ServiceImplementation.lockPermissions(sessionToken, bReadOnly, out lockTally);
        }

        public LockStatus unlockPermissions(ServiceModelSessionToken sessionToken)
        {
            return ServiceImplementation.unlockPermissions(sessionToken);
        }

        /// <summary>
        /// Returns nothing, so a failed commit can reach the caller only as an exception.
        /// </summary>
        public void CommitPermissions(ServiceModelSessionToken sessionToken)
        {
            ServiceImplementation.CommitPermissions(sessionToken);
        }


        public bool readAllUsernames(ServiceModelSessionToken sessionToken, out UserTable userTable)
        {
            return ServiceImplementation.readAllUsernames(sessionToken, out userTable);
        }

        /// <summary>
        /// The _Data variants take or return byte arrays in place of the typed collections; this
        /// layer neither converts nor inspects them.
        /// </summary>
        public bool readAllUsernames_Data(ServiceModelSessionToken sessionToken, out byte[] userTableData)
        {
            return ServiceImplementation.readAllUsernames_Data(sessionToken, out userTableData);
        }

        public bool readAllElementCheckoutRecords(ServiceModelSessionToken sessionToken, out List<PermissionRecord> elementCheckoutRecords)
        {
            return ServiceImplementation.readAllElementCheckoutRecords(sessionToken, out elementCheckoutRecords);
        }

        public bool readAllElementCheckoutRecords_Data(ServiceModelSessionToken sessionToken, out byte[] elementCheckoutRecordsData)
        {
            return ServiceImplementation.readAllElementCheckoutRecords_Data(sessionToken, out elementCheckoutRecordsData);
        }

        /// <summary>
        /// Returns an int rather than a bool; its meaning, and how ids are split between
        /// readPermRecords and unreadIds, are decided by the implementation.
        /// </summary>
        public int readElementPermissionRecords(ServiceModelSessionToken sessionToken, List<InvariantElementId> toReadElemIds,
            out List<PermissionRecord> readPermRecords, out List<InvariantElementId> unreadIds)
        {
            return ServiceImplementation.readElementPermissionRecords(sessionToken, toReadElemIds, out readPermRecords, out unreadIds);
        }

        public int readElementPermissionRecords_Data(ServiceModelSessionToken sessionToken, byte[] toReadElemIdsData,
            out byte[] readPermRecordsData, out byte[] unreadIdsData)
        {
            return ServiceImplementation.readElementPermissionRecords_Data(sessionToken, toReadElemIdsData,
                out readPermRecordsData, out unreadIdsData);
        }

        /// <summary>
        /// The returned Stream comes straight from the implementation; this layer neither opens nor
        /// closes it.
        /// </summary>
        public System.IO.Stream readAllElementCheckoutRecordsFromStream(ServiceModelSessionToken token, bool bCompressStream)
        {
            return ServiceImplementation.readAllElementCheckoutRecordsFromStream(token, bCompressStream);
        }

        public bool readAllElementCheckoutRecordsIntoTempFile(ServiceModelSessionToken token, string strFileName, 
            bool bCompressFile)
        {
            return ServiceImplementation.readAllElementCheckoutRecordsIntoTempFile(token, strFileName, bCompressFile);
        }

        /// <summary>
        /// The only parameter is the message contract; no separate session token is passed at this
        /// layer.
        /// </summary>
        public void writeAllElementCheckoutRecordsToStream(PermissionsStreamMessageContract fromClient)
        {
            ServiceImplementation.writeAllElementCheckoutRecordsToStream(fromClient);
        }

        public bool readAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, out List<PermissionRecord> worksetCheckoutRecords)
        {
            return ServiceImplementation.readAllWorksetCheckoutRecords(sessionToken, out worksetCheckoutRecords);
        }

        public bool readAllWorksetCheckoutRecords_Data(ServiceModelSessionToken sessionToken, out byte[] worksetCheckoutRecordsData)
        {
            return ServiceImplementation.readAllWorksetCheckoutRecords_Data(sessionToken, out worksetCheckoutRecordsData);
        }

        public bool readAllEditingRequestRecords(ServiceModelSessionToken sessionToken, out List<ElementPermissionRequest> editingRequestRecords)
        {
            return ServiceImplementation.readAllEditingRequestRecords(sessionToken, out editingRequestRecords);
        }

        public bool readAllEditingRequestRecords_Data(ServiceModelSessionToken sessionToken, out byte[] editingRequestRecordsData)
        {
            return ServiceImplementation.readAllEditingRequestRecords_Data(sessionToken, out editingRequestRecordsData);
        }

        /// <summary>
        /// permType is not checked here and goes to the implementation as given.
        /// </summary>
        public bool readAllBytes(ServiceModelSessionToken sessionToken, PermissionType permType, out byte[] rawData)
        {
            return ServiceImplementation.readAllBytes(sessionToken, permType, out rawData);
        }
        
        public bool writeElementCheckoutRecordsFromTempFile(ServiceModelSessionToken sessionToken, string strFileName, bool isCompressedFile)
        {
            return ServiceImplementation.writeElementCheckoutRecordsFromTempFile(sessionToken, strFileName, isCompressedFile);
        }

        public bool writeElementCheckoutRecords(ServiceModelSessionToken sessionToken, List<PermissionRecord> elementCheckoutRecords)
        {
            return ServiceImplementation.writeElementCheckoutRecords(sessionToken, elementCheckoutRecords);                           
        }
                
        public bool writeElementCheckoutRecords_Data(ServiceModelSessionToken sessionToken, byte[] elementCheckoutRecordsData)
        {
            return ServiceImplementation.writeElementCheckoutRecords_Data(sessionToken, elementCheckoutRecordsData);
        }

        /// <summary>
        /// Accepts any ICollection, while the element variant takes a List; the argument is
        /// forwarded as the same reference.
        /// </summary>
        public bool writeWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, ICollection<PermissionRecord> worksetCheckoutRecords)
        {
            return ServiceImplementation.writeWorksetCheckoutRecords(sessionToken, worksetCheckoutRecords);
        }

        public bool writeWorksetCheckoutRecords_Data(ServiceModelSessionToken sessionToken, byte[] worksetCheckoutRecordsData)
        {
            return ServiceImplementation.writeWorksetCheckoutRecords_Data(sessionToken, worksetCheckoutRecordsData);
        }

        public bool writeEditingRequestRecords(ServiceModelSessionToken sessionToken, IList<ElementPermissionRequest> editingRequestRecords)
        {
            return ServiceImplementation.writeEditingRequestRecords(sessionToken, editingRequestRecords);
        }

        public bool writeEditingRequestRecords_Data(ServiceModelSessionToken sessionToken, byte[] editingRequestRecordsData)
        {
            return ServiceImplementation.writeEditingRequestRecords_Data(sessionToken, editingRequestRecordsData);
        }

        public bool writeUserTable(ServiceModelSessionToken sessionToken, UserTable userTable)
        {
            return ServiceImplementation.writeUserTable(sessionToken, userTable);
        }

        public bool writeUserTable_Data(ServiceModelSessionToken sessionToken, byte[] userTableData)
        {
            return ServiceImplementation.writeUserTable_Data(sessionToken, userTableData);
        }

        public bool writeAllBytes(ServiceModelSessionToken sessionToken, PermissionType permType, byte[] rawData)
        {
            return ServiceImplementation.writeAllBytes(sessionToken, permType, rawData);
        }
        
        /// <summary>
        /// Arguments are forwarded in declaration order, with the two out parameters interleaved
        /// among the inputs exactly as in the contract signature.
        /// </summary>
        public bool checkoutElements(ServiceModelSessionToken sessionToken,
            ICollection<KingElementSnapshot> toCheckoutElements, bool bPreCheckout,
            out PermissionsUpdates permissionsUpdates, bool bPlaceRequest, out ElementPermissionRequest request)
        {
            return ServiceImplementation.checkoutElements(sessionToken,
            toCheckoutElements, bPreCheckout,
            out permissionsUpdates, bPlaceRequest, out request);
        }
        
        public bool checkoutElements_Data(ServiceModelSessionToken sessionToken,
            byte[] toCheckoutElementsData, bool bPreCheckout,
            out CompressedPermissionsUpdates compressedPermsUpdates,
            bool bPlaceRequest, out byte[] requestData)
        {
            return ServiceImplementation.checkoutElements_Data(sessionToken,
                toCheckoutElementsData, bPreCheckout,
                out compressedPermsUpdates, bPlaceRequest, out requestData);
        }
        
        /// <summary>
        /// lastCommonEpisodeId is passed through unchanged; the three out lists are filled by the
        /// implementation.
        /// </summary>
        public bool readLatestElementPermissionsUpdates(ServiceModelSessionToken sessionToken, EpisodeId lastCommonEpisodeId,
            out List<PermissionRecord> borrowedElements, out List<PermissionRecord> updatedElements, out List<InvariantElementId> deletedElements)
        {
            return ServiceImplementation.readLatestElementPermissionsUpdates(sessionToken, lastCommonEpisodeId,
                out borrowedElements, out updatedElements, out deletedElements);
        }

        public bool readLatestElementPermissionsUpdates_Data(ServiceModelSessionToken sessionToken, EpisodeId lastCommonEpisodeId,
            out byte[] borrowedElementsData, out byte[] updatedElementsData, out byte[] deletedElementsData)
        {
            return ServiceImplementation.readLatestElementPermissionsUpdates_Data(sessionToken, lastCommonEpisodeId,
                out borrowedElementsData, out updatedElementsData, out deletedElementsData);
        }

        public bool writeUpdatedElementPermissionsRecords(ServiceModelSessionToken sessionToken,
            List<PermissionRecord> updatedPermissionRecList, List<PermissionRecord> deletedPermissionRecList)
        {
            return ServiceImplementation.writeUpdatedElementPermissionsRecords(sessionToken,
                updatedPermissionRecList, deletedPermissionRecList);
        }

        public bool writeUpdatedElementPermissionsRecords_Data(ServiceModelSessionToken sessionToken,
            byte[] updatedPermissionRecListData, byte[] deletedPermissionRecListData)
        {
            return ServiceImplementation.writeUpdatedElementPermissionsRecords_Data(sessionToken,
                updatedPermissionRecListData, deletedPermissionRecListData);
        }

        #endregion

        #region IDisposable Members
        /// <summary>
        /// Called by WCF once the per-call instance is done; releases whatever the request
        /// resolved.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the managed path does work; with disposing false nothing happens.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Get rid of managed resources
                if (m_implementation != null)
                {
                    // The instance is handed back to the same factory that resolved it, then the
                    // field is nulled, so a second Dispose skips this block. If no member was
                    // called or resolution failed, there is nothing to release.
                    CastleClassFactory.Instance.Release(m_implementation);
                    m_implementation = null;
                }
            }
        }
        #endregion

        #region Backware compatible APIs

        /// <summary>
        /// Takes a ServiceSessionToken rather than a ServiceModelSessionToken, unlike the other
        /// members; it still goes through ServiceImplementation, so a resolve failure surfaces as
        /// the same PermissionFault.
        /// </summary>
        public bool IsServiceAlive(ServiceSessionToken sessionToken)
        {
            return ServiceImplementation.IsServiceAlive(sessionToken);
        }

        /// <summary>
        /// These combined calls cover the user table and workset records together; each is
        /// forwarded as a single call to the implementation.
        /// </summary>
        public bool readAllUsernamesAndAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, out UserTable userTable, out List<PermissionRecord> worksetCheckoutRecords)
        {
            return ServiceImplementation.readAllUsernamesAndAllWorksetCheckoutRecords(sessionToken, out userTable, out worksetCheckoutRecords);
        }

        public bool readAllUsernamesAndAllWorksetCheckoutRecords_Data(ServiceModelSessionToken sessionToken, out byte[] userTableData, out byte[] worksetCheckoutRecordsData)
        {
            return ServiceImplementation.readAllUsernamesAndAllWorksetCheckoutRecords_Data(sessionToken, out userTableData, out worksetCheckoutRecordsData);
        }

        public void writeAllUsernamesAndAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, UserTable userTable, List<PermissionRecord> worksetCheckoutRecords)
        {
            ServiceImplementation.writeAllUsernamesAndAllWorksetCheckoutRecords(sessionToken, userTable, worksetCheckoutRecords);
        }

        /// <summary>
        /// The void write variants report failure only by throwing, since they return nothing.
        /// </summary>
        public void writeAllUsernamesAndAllWorksetCheckoutRecords_Data(ServiceModelSessionToken sessionToken, byte[] userTableData, byte[] worksetCheckoutRecordsData)
        {
            ServiceImplementation.writeAllUsernamesAndAllWorksetCheckoutRecords_Data(sessionToken, userTableData, worksetCheckoutRecordsData);
        }        
        #endregion
    }
}
