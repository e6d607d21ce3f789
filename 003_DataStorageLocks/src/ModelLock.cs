/*
 * Grants, releases, queries and upgrades one user's lock of a given kind on a model path, with
 * admin locks checked first. Each public operation stores the token and kind through Init, opens
 * the admin lock database, and runs a gate check that throws DataStorageAdminLockBusyException
 * when an admin lock blocks. Only after that does it open the model lock database for that path
 * and kind and read or change the caller's record. Cleanup closes both databases in every finally
 * block. DataStorageException types pass through unchanged, and any other exception is wrapped in
 * DataStorageModelLockException.
 */
using System;
using System.Collections.Generic;

using Autodesk.Social.Core.InversionOfControl;

using DataStorageUtility;
using DataStorageUtility.Exceptions;

using DataStorageDataContract;
using DataStorageLocks.Exceptions;
using DataStorageLocks.LockDatabases;

namespace DataStorageLocks
{

  public class ModelLock : IDisposable
  {
    /// <summary>
    /// Runs once for the type, before any instance exists, so the constructor's Resolve calls can
    /// find the registered IAdminLockDB and IModelLockDB components.
    /// </summary>
    static ModelLock()
    {
      CastleClassFactory.Instance.AddConfigFile("DataStorageLocksCastle.config");
    }

    public ModelLock()
    {
      // Both resolved components are handed back to the factory in Dispose(bool), so every
      // instance should be disposed.
      aldb = CastleClassFactory.Instance.Resolve<IAdminLockDB>();
      mldb = CastleClassFactory.Instance.Resolve<IModelLockDB>();
    }

    public bool Create(ServiceModelSessionToken sessionToken, ModelLockKind lockKind)
    {
      bool bResult = true;

      try
      {
        Init(sessionToken, lockKind);

        aldb.openDB(true);
        // The admin gate runs before the model database is touched, so a blocked request throws
        // without creating anything.
        checkWhetherCreateCanProceed();

        // Create never calls mldb.openDB, yet Cleanup still closes mldb along with aldb.
        bResult = mldb.createDB(sessionToken.ModelPath, lockKind, true);
      }
      catch (DataStorageException)
      {
        // This catch must stay ahead of the general one; otherwise domain exceptions would be
        // wrapped a second time as unclassified.
        throw;
      }
      catch (Exception e)
      {
        throw new DataStorageModelLockException(
            sessionToken.ModelPath, 
            lockKind, 
            "Unclassified exception in " + System.Reflection.MethodInfo.GetCurrentMethod().Name, 
            e);
      }
      finally
      {
        Cleanup();
      }

      return bResult;
    }

    public void Lock(ServiceModelSessionToken sessionToken, ModelLockKind lockKind, uint lockOption)
    {
      try
      {
        Init(sessionToken, lockKind);

        aldb.openDB(true);
        checkWhetherLockModelCanProceed(lockOption);

        mldb.openDB(sessionToken.ModelPath, lockKind, false);

        // The admin gate has already passed here, so only conflicts with other users' model locks
        // can still refuse the request.
        LockModel(lockOption);
      }
      catch (DataStorageException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DataStorageModelLockException(
            sessionToken.ModelPath, 
            lockKind, 
            "Unclassified exception in " + System.Reflection.MethodInfo.GetCurrentMethod().Name, 
            e);
      }
      finally
      {
        Cleanup();
      }
    }

    public void Unlock(
        ServiceModelSessionToken sessionToken, 
        ModelLockKind lockKind,
        out uint wasLockedFor)
    {
      try
      {
        Init(sessionToken, lockKind);

        aldb.openDB(true);
        checkWhetherUnlockModelCanProceed();

        mldb.openDB(sessionToken.ModelPath, lockKind, false);

        // A missing record surfaces as DataStorageModelWasNotLockedException from ReleaseLock.
        UnlockModel(out wasLockedFor);
      }
      catch (DataStorageException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DataStorageModelLockException(
            sessionToken.ModelPath, 
            lockKind, 
            "Unclassified exception in " + System.Reflection.MethodInfo.GetCurrentMethod().Name, 
            e);
      }
      finally
      {
        Cleanup();
      }
    }

    public bool IsLocked(ServiceModelSessionToken sessionToken, ModelLockKind lockKind)
    {
      // Reflects only the caller's own record, because Option reads by user name; locks held by
      // other users do not make this true.
      return (ModelLockOption.LockNone != Option(sessionToken, lockKind));
    }

    public ModelLockOption Option(ServiceModelSessionToken sessionToken, ModelLockKind lockKind)
    {
      ModelLockOption result;

      try
      {
        Init(sessionToken, lockKind);

        aldb.openDB(true);
        checkWhetherGetStatusCanProceed();

        mldb.openDB(sessionToken.ModelPath, lockKind, true);
        // Only the calling user's record is read, so the result says nothing about other users'
        // locks.
        ModelLockRecord record = mldb.readRecord(((ServiceSessionToken)sessionToken).UserName);
        if (record == null)
        {
          result = ModelLockOption.LockNone;
        }
        else
        {
          result = (ModelLockOption)record.Option;
        }
      }
      catch (DataStorageException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DataStorageModelLockException(
            sessionToken.ModelPath, 
            lockKind, 
            "Unclassified exception in " + System.Reflection.MethodInfo.GetCurrentMethod().Name, 
            e);
      }
      finally
      {
        Cleanup();
      }

      return result;
    }

    /// <summary>
    /// Uses the request's token directly, without Init, and opens only the admin database, so
    /// SessionToken, LockKind and mldb are left untouched.
    /// </summary>
    public IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(
        IsModelLockedByAdminMessage request)
    {
      IsModelLockedByAdminResponseMessage Response = new
        IsModelLockedByAdminResponseMessage();

      // These defaults hold when no admin rows exist: the loop never runs, so the result is "not
      // locked" with bLockedForReadOnly still true.
      Response.bModelLockedByAdmin = false;
      Response.bLockedForReadOnly = true;

      AdminLockRecord alRecord = null;

      ICollection<AdminLockRecord> cldAlRecOutOfOrder = null;
      ICollection<AdminLockRecord> cldAlRecTopDown = null;

      try
      {
        aldb.openDB(true);
        alRecord = aldb.readRecord(
            request.sessionToken.ModelPath,
            AdminLockLevels.ModelLock,
            out cldAlRecOutOfOrder,
            out cldAlRecTopDown);
      }
      finally
      {
        aldb.closeDB();
      }

      if (null == cldAlRecOutOfOrder)
      {
        cldAlRecOutOfOrder = new List<AdminLockRecord>();
      }

      if (null != alRecord)
      {
        // The record at the model level is judged together with the out-of-order rows, so a lock
        // at either place counts.
        cldAlRecOutOfOrder.Add(alRecord);
      }

      foreach (AdminLockRecord row in cldAlRecOutOfOrder)
      {
        // AND over every row: a single row that is not read-only makes the result false. Example:
        // rows {read-only, writable} give false, while {read-only} alone gives true.
        Response.bLockedForReadOnly &=
          LockUtilities.IsAdminLockForReadOnly(row.LockOption);

        Response.bModelLockedByAdmin = true;
      }

      return Response;
    }

    public void UpgradeLockToExclusive(
        ServiceModelSessionToken sessionToken,
        ModelLockKind lockKind)
    {
      try
      {
        Init(sessionToken, lockKind);

        aldb.openDB(true);
        checkWhetherUpgradeToExclusiveCanProceed();

        mldb.openDB(sessionToken.ModelPath, lockKind, false);

        // The stored option is read, converted to its exclusive form, and passed to the private
        // overload, which then compares it again against the caller's current option.
        ModelLockRecord record = mldb.readRecord(((ServiceSessionToken)sessionToken).UserName);
        if (null == record)
        {
          throw new DataStorageModelWasNotLockedException(
              SessionToken.ModelPath, 
              LockKind, 
              "Invalid upgrade call.");
        }

        uint lockOption = record.Option;
        lockOption = LockUtilities.ConvertModelLockOptionToExclusive(lockOption);

        UpgradeLockToExclusive(lockOption);
      }
      catch (DataStorageException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new DataStorageModelLockException(
            sessionToken.ModelPath, 
            lockKind, 
            "Unclassified exception in " + System.Reflection.MethodInfo.GetCurrentMethod().Name, 
            e);
      }
      finally
      {
        Cleanup();
      }
    }

    #region IDisposable Members
    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the disposing path does work. It closes both databases again and releases the resolved
    /// components; with false nothing happens.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        Cleanup();
        CastleClassFactory.Instance.Release(aldb);
        CastleClassFactory.Instance.Release(mldb);
      }
    }
    #endregion

    /// <summary>
    /// Public, and overwrites the instance's shared token and kind, which every private helper
    /// reads afterwards.
    /// </summary>
    public void Init(ServiceModelSessionToken sessionToken, ModelLockKind lockKind)
    {
      SessionToken = sessionToken;
      LockKind = lockKind;
    }

    private void Cleanup()
    {
      aldb.closeDB();
      mldb.closeDB();
    }

    private void checkWhetherCreateCanProceed()
    {
      ICollection<AdminLockRecord> admOutOfOrder, admTopDown;
      AdminLockRecord alRecord = aldb.readRecord(
          SessionToken.ModelPath, 
          AdminLockLevels.ModelLock, 
          out admOutOfOrder, 
          out admTopDown);

      // Stricter than Lock: any admin record at the model level or any out-of-order row blocks
      // creation, whatever its option or compatibility.
      bool bCreateCanProceed =
        (null == alRecord && (null == admOutOfOrder || 0 == admOutOfOrder.Count));

      if (!bCreateCanProceed)
      {
        throw new DataStorageAdminLockBusyException(
            AdminLockLevels.ModelLock, 
            SessionToken.ModelPath, 
            "Model has been locked by admin.");
      }
    }

    /// <summary>
    /// Gathers the model-level admin record together with the out-of-order rows and refuses the
    /// lock on the first incompatible row that cannot be excused.
    /// </summary>
    private void checkWhetherLockModelCanProceed(uint lockOption)
    {
      ICollection<AdminLockRecord> admOutOfOrder, admTopDown;
      AdminLockRecord alRecord = aldb.readRecord(
          SessionToken.ModelPath, 
          AdminLockLevels.ModelLock, 
          out admOutOfOrder, 
          out admTopDown);

      if (null == admOutOfOrder)
      {
        admOutOfOrder = new List<AdminLockRecord>();
      }

      if (null != alRecord)
      {
        admOutOfOrder.Add(alRecord);
      }

      bool bLockModelCan_tProceed = false;

      // to avoid checking all model locks multiple times
      bool bCheckedMySisterModelLock = false;
      bool bMySisterModelLockExists = false;

      foreach (AdminLockRecord row in admOutOfOrder)
      {
        // An incompatible admin lock does not always block. For an item lock, an admin row that is
        // not Locked is skipped when the same user already holds the sister model lock. Any other
        // incompatible row refuses the request.
        if (!LockUtilities.IsAdminLockCompatibleWithModelLock(row.LockOption, lockOption, LockKind))
        {
          // If we have an admin lock held by one model lock kind,
          // it doesnt necessarily mean we canNOT grant the other model lock kind.

          if ((LockDatabases.LockStatus.Locked != row.Status) 
              && (ModelLockKind.ItemLock == LockKind))
          {
            // The sister lookup builds a second ModelLock and opens the databases again, so it is
            // done lazily and at most once however many rows need it.
            if (!bCheckedMySisterModelLock)
            {
              // Reached only for ItemLock requests, so the sister looked up here is always the
              // ModelLock kind.
              bMySisterModelLockExists = doesMySisterModelLockExist();
              bCheckedMySisterModelLock = true;
            }

            if (bMySisterModelLockExists)
            {
              // The same user already holds the other lock kind, so this not-Locked admin row is
              // skipped and the next row is checked.
              continue;
            }

            bLockModelCan_tProceed = true;
            break;
          }

          // An incompatible row blocks when its status is Locked or when the request is not an
          // ItemLock.
          bLockModelCan_tProceed = true;
          break;
        }
      }

      if (bLockModelCan_tProceed)
      {
        throw new DataStorageAdminLockBusyException(
            AdminLockLevels.ModelLock, 
            SessionToken.ModelPath, 
            "Model has been locked by admin.");
      }
    }

    private bool doesMySisterModelLockExist()
    {
      ModelLockKind mlKind_sister;

      switch (LockKind)
      {
        case ModelLockKind.ItemLock:
          {
            mlKind_sister = ModelLockKind.ModelLock;
            break;
          }
        case ModelLockKind.ModelLock:
          {
            mlKind_sister = ModelLockKind.ItemLock;
            break;
          }
        default:
          {
            throw new System.ArgumentException("Unknown ModelLockKind!");
          }
      }

      // A separate instance keeps this object's SessionToken, LockKind and open databases
      // unchanged. Its Option call runs its own admin gate, so it can throw
      // DataStorageAdminLockBusyException itself.
      using (ModelLock mlSisterObj = new ModelLock())
      {
        return (ModelLockOption.LockNone != mlSisterObj.Option(SessionToken, mlKind_sister));
      }
    }

    /// <summary>
    /// Blocks only when some admin row is Canceling and its option is not read-only. Get-status and
    /// upgrade reuse this same rule.
    /// </summary>
    private void checkWhetherUnlockModelCanProceed()
    {
      ICollection<AdminLockRecord> admOutOfOrder, admTopDown;
      AdminLockRecord alRecord = aldb.readRecord(
          SessionToken.ModelPath, 
          AdminLockLevels.ModelLock, 
          out admOutOfOrder, 
          out admTopDown);

      if (null == admOutOfOrder)
      {
        admOutOfOrder = new List<AdminLockRecord>();
      }

      if (null != alRecord)
      {
        admOutOfOrder.Add(alRecord);
      }

      foreach (AdminLockRecord row in admOutOfOrder)
      {
        if (row.Status == LockDatabases.LockStatus.Canceling &&
            !LockUtilities.IsAdminLockForReadOnly(row.LockOption))
        {
          throw new DataStorageAdminLockBusyException(
              AdminLockLevels.ModelLock, 
              SessionToken.ModelPath, 
              "Model has been locked by admin.");
        }
      }
    }

    private void checkWhetherGetStatusCanProceed()
    {
      checkWhetherUnlockModelCanProceed();
    }

    private void checkWhetherUpgradeToExclusiveCanProceed()
    {
      checkWhetherUnlockModelCanProceed();
    }

    /// <summary>
    /// Makes a single pass over all model lock records. The caller's own row supplies
    /// optionForCurrentUser and isUpgradingForCurrentUser, and every other user's row sets the
    /// summary flags used below.
    /// </summary>
    private void CheckLockCompatibility(uint lockOption, out uint optionForCurrentUser, out bool isLockBusyWithOtherLocks, out bool isUpgradingForCurrentUser)
    {
      ICollection<ModelLockRecord> stModLkRecords = mldb.readAllRecords();

      bool bNewLockIsExclusive = LockUtilities.IsModelLockExclusive(lockOption);
      bool bNewLockIsForWrite = LockUtilities.IsModelLockForWrite(lockOption);
      bool bNewLockIsForRead = LockUtilities.IsModelLockForRead(lockOption);

      bool bOtherLocksExist = false;
      bool bOtherLocksAreForWrite = false;
      bool bOtherLocksAreExclusive = false;
      bool bOtherLocksAreForReadExclusive = false;

      // Zero means the caller has no record, and LockModel and UpgradeLockToExclusive both depend
      // on that sentinel.
      optionForCurrentUser = 0;
      isUpgradingForCurrentUser = false;

      if (null != stModLkRecords)
      {
        foreach (ModelLockRecord row in stModLkRecords)
        {
          if (false == row.UserName.Equals(((ServiceSessionToken)SessionToken).UserName))
          {
            bOtherLocksExist = true;

            if (LockUtilities.IsModelLockForWrite(row.Option))
            {
              bOtherLocksAreForWrite = true;

              if (LockUtilities.IsModelLockExclusive(row.Option))
              {
                // Exclusivity is recorded only for other write locks; read-exclusive locks go into
                // the separate flag below.
                bOtherLocksAreExclusive = true;
              }
            }

            if (LockUtilities.IsModelLockForRead(row.Option) &&
                LockUtilities.IsModelLockExclusive(row.Option))
            {
              bOtherLocksAreForReadExclusive = true;
            }
          }
          else
          {
            optionForCurrentUser = row.Option;
            isUpgradingForCurrentUser = row.IsUpgrading;
          }
        }
      }

      isLockBusyWithOtherLocks = false;

      if (false == bOtherLocksExist)
      {
        // With no other users' locks, nothing can conflict, whatever the requested option.
        return;
  	  }

      // Rules: exclusive write conflicts with any other lock; shared write conflicts with other
      // write or read-exclusive locks; exclusive read conflicts with other write locks; shared
      // read conflicts only with other exclusive write locks. Example: another user holds shared
      // read, so a shared write request is not busy but an exclusive write request is.
      if (bNewLockIsForWrite)
      {
        if (bNewLockIsExclusive)
        {
          isLockBusyWithOtherLocks = true;
        }
        else if (bOtherLocksAreForWrite || bOtherLocksAreForReadExclusive)
        {
          isLockBusyWithOtherLocks = true;
        }
      }
      else /* new lock is not for write, but is just for read */
      {
        if (bNewLockIsExclusive)
        {
          if (bOtherLocksAreForWrite)
          {
            isLockBusyWithOtherLocks = true;
          }
        }
        else if (bOtherLocksAreExclusive)
        {
          isLockBusyWithOtherLocks = true;
        }
      }
    }

    private void LockModel(uint lockOption)
    {
      uint optionForCurrentUser;
      bool isLockBusyWithOtherLocks, isUpgradingForCurrentUser;
      bool bNewLockIsForRead = LockUtilities.IsModelLockForRead(lockOption);

      CheckLockCompatibility(lockOption, out optionForCurrentUser, out isLockBusyWithOtherLocks, out isUpgradingForCurrentUser);

      if (isLockBusyWithOtherLocks)
      {
        throw new DataStorageModelLockBusyException(SessionToken.ModelPath, LockKind, string.Empty);
      }


      // No record yet, so a new one is written. Example: option 0 leads to AddLock, while holding
      // exactly the requested option throws already-locked.
      if ((0 == optionForCurrentUser))
      {
        AddLock(lockOption);
      }
      else if (lockOption == optionForCurrentUser)
      {
        throw new DataStorageModelAlreadyLockedException(SessionToken.ModelPath, LockKind, string.Empty);
      }
      else if (bNewLockIsForRead && LockUtilities.IsModelLockForWrite(optionForCurrentUser))
      {
        throw new DataStorageModelAlreadyLockedException(SessionToken.ModelPath, LockKind, string.Empty);
      }
      else
      {
        // Any other change replaces the caller's record with the new option, and the upgrading
        // flag is cleared.
        UpgradeLock(lockOption, false);
      }
    }

    private void UpgradeLockToExclusive(uint lockOption)
    {
      bool bNewLockIsForRead = LockUtilities.IsModelLockForRead(lockOption);

      uint optionForCurrentUser;
      bool isLockBusyWithOtherLocks, isUpgradingForCurrentUser;

      CheckLockCompatibility(lockOption, out optionForCurrentUser, out isLockBusyWithOtherLocks, out isUpgradingForCurrentUser);

      // These checks run in order, so the first failure decides the exception: no lock, then a
      // non-exclusive target, then already exclusive with no upgrade pending, then a target that
      // is not the exclusive form of the current option.
      if (0 == optionForCurrentUser)
      {
        throw new DataStorageModelWasNotLockedException(SessionToken.ModelPath, LockKind, "Invalid upgrade call.");
      }
      else if (LockUtilities.IsModelLockNonExclusive(lockOption))
      {
        throw new DataStorageModelLockUpgradeConflictException(SessionToken.ModelPath, LockKind, "Invalid upgrade call.");
      }
      else if (!isUpgradingForCurrentUser && LockUtilities.IsModelLockExclusive(optionForCurrentUser))
      {
        throw new DataStorageModelAlreadyLockedException(SessionToken.ModelPath, LockKind, "Invalid upgrade call.");
      }
      else if (lockOption != LockUtilities.ConvertModelLockOptionToExclusive(optionForCurrentUser))
      {
        throw new DataStorageModelLockUpgradeConflictException(SessionToken.ModelPath, LockKind, "Invalid upgrade call.");
      }

      // While others block, the first attempt stores the exclusive option with isUpgrading true
      // and then throws busy. A retry sees that flag, skips the already-exclusive refusal, and
      // does not rewrite the record; once no conflict remains it writes the record with the flag
      // cleared.
      if (isLockBusyWithOtherLocks)
      {
        if (false == isUpgradingForCurrentUser)
        {
          UpgradeLock(lockOption, true);
        }

        throw new DataStorageModelLockBusyException(SessionToken.ModelPath, LockKind, string.Empty);
      }
      else
      {
        UpgradeLock(lockOption, false);
      }
    }

    private void UnlockModel(out uint wasLockedFor)
    {
      ReleaseLock(out wasLockedFor);
    }

    private void AddLock(uint option)
    {

      // Uses local time. A false result from writeRecord is reported as the lock already existing.
      ModelLockRecord record = new ModelLockRecord(((ServiceSessionToken)SessionToken).UserName, option, DateTime.Now, false);
      bool bAdded = mldb.writeRecord(record);
      if (false == bAdded)
      {
        throw new DataStorageModelAlreadyLockedException(SessionToken.ModelPath, LockKind, string.Empty);
      }
    }

    private void UpgradeLock(uint option, bool isUpgrading)
    {
      // Rewrites the whole record, so the timestamp is reset on every upgrade.
      ModelLockRecord record = new ModelLockRecord(((ServiceSessionToken)SessionToken).UserName, option, DateTime.Now, isUpgrading);

      bool bUpdated = mldb.updateRecord(record);
      if (false == bUpdated)
      {
        throw new DataStorageModelWasNotLockedException(SessionToken.ModelPath, LockKind, string.Empty);
      }
    }

    private void ReleaseLock(out uint wasLockedFor)
    {
      // wasLockedFor is whatever deleteRecord reports; a false return means the caller held no
      // lock.
      bool bDeleted = mldb.deleteRecord(((ServiceSessionToken)SessionToken).UserName, out wasLockedFor);
      if (false == bDeleted)
      {
        throw new DataStorageModelWasNotLockedException(SessionToken.ModelPath, LockKind, string.Empty);
      }
    }

    /// <summary>
    /// Resolved in the constructor and released in Dispose; each public operation opens and closes
    /// it within the same call.
    /// </summary>
    private IAdminLockDB aldb
    {
      get;
      set;
    }

    private IModelLockDB mldb
    {
      get;
      set;
    }

    /// <summary>
    /// Set by Init at the start of each public call and read by the private helpers, so those
    /// helpers assume Init has already run.
    /// </summary>
    private ServiceModelSessionToken SessionToken
    {
      get;
      set;
    }

    private ModelLockKind LockKind
    {
      get;
      set;
    }
  }
}
