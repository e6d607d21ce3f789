/*
 * Connects native host code to a managed dashboard and manages this module's load and unload.
 * Wrapper methods turn native AString pointers into managed strings and pass session, project and
 * building values to the object returned by CEADashboardForm.GetInstance().GetCEACtrl(), mostly
 * turning a zero status into true. Load and unload share the counter lg: Initialize raises it, and
 * DomainUnload or CleanupAfterFailure lower it, running exit callbacks and calling rr when it
 * reaches zero. A GCHandle-backed context holds the failure message for the current phase, and the
 * lock helpers count references in contextRefCount around the object returned by se.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal unsafe partial class Module1
{
#pragma warning disable 436
    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one fixed address, so native code can
    /// hold pointers to them. The Reset methods further down set each one back to zero or false.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress.State initializerState;

    [FixedAddressValueType]
    internal static bool initializerDone;

    [FixedAddressValueType]
    internal static b.Progress.State startupPhaseState;

    [FixedAddressValueType]
    internal static b.Progress.State loadPhaseState;

    [FixedAddressValueType]
    internal static int domainUnloadExecuted;

    [FixedAddressValueType]
    internal static int domainUnloadEnabled;

    [FixedAddressValueType]
    internal static b.Progress.State uninitializerState;

    /// <summary>
    /// The exit-callback table for the app domain, filled in by _initatexit_app_domain. It holds a
    /// capacity in entries, a begin pointer stored in encoded form, and an end pointer that starts
    /// equal to begin, so a new table is empty.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Counts AddLockReference calls since the last restart, and ReleaseLockReference calls sf when
    /// the count drops back to zero. contextHandle is read by GetContextMarker and cleared when a
    /// new lock object is made.
    /// </summary>
    [FixedAddressValueType]
    internal static int contextRefCount;

    [FixedAddressValueType]
    internal static void* contextHandle;

    /// <summary>
    /// Native entry points with no managed body. The methods below use AStringChars, delete,
    /// _encode_pointer, RegisterDomainUnload, _cexit and the Report functions from this set.
    /// </summary>
    public static extern unsafe std.i* ListAssign(std.i* p0, std.i* p1);

    public static extern unsafe void ListDestroy(std.i* p0);

    public static extern unsafe sbyte* ListCStr(std.i* p0);

    public static extern unsafe void* @new(ulong p0);

    public static extern int __CxxQueryExceptionSize();

    public static extern unsafe int __CxxDetectRethrow(void* p0);

    public static extern unsafe void SingletonRelease(Singleton** p0);

    public static extern unsafe AString* AStringCreate(AString* p0);

    public static extern unsafe void AStringDestroy(AString* p0);

    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    public static extern unsafe void delete(void* p0);

    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    public static extern unsafe void DeleteWrapper(void* p0);

    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    public static extern unsafe DbgWarnSuppressKey* getDbgWarnDontSuppress();

    public static extern unsafe std.exception* ExceptionAssign(std.exception* p0, std.exception* p1);

    public static extern unsafe void ExceptionDestroy(std.exception* p0);

    public static extern unsafe void dbgWarn(int p0, AString* p1, AString* p2, AString* p3, AString* p4, DbgWarnSeverity p5, DbgWarnSuppressKey p6, int p7, [MarshalAs(UnmanagedType.U1)] bool p8, AString* p9);

    public static extern unsafe void ResourceIdDestroy(ResourceId* p0);

    public static extern unsafe void* LocalFree(void* p0);

    public static extern unsafe void* TransformReturn(sbyte** p0, ArrOprs* p1, void* p2, int p3, int p4, int p5, int p6);

    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool dbgAssent();

    public static extern unsafe void SingletonAssign(Singleton** p0, Singleton* p1);

    public static extern unsafe AString* AStringCreate(AString* p0, AString* p1);

    public static extern unsafe AString* AStringCreate(AString* p0, char* p1);

    /// <summary>
    /// Returns the character buffer of a native AString. Every dashboard wrapper below copies this
    /// buffer into a new managed string with new string(char*), which reads up to the terminating
    /// null character.
    /// </summary>
    [DllImport("HostNative")]
    public static extern unsafe char* AStringChars(AString* p0);

    public static extern unsafe AString* AStringAssign(AString* p0, sbyte* p1);

    [return: MarshalAs(UnmanagedType.U1)]
    public static extern unsafe bool AStringLoadResource(AString* p0, ResourceId* p1);

    public static extern unsafe ManageKeyboardShortcuts* GetKeyboardShortcuts();

    [return: MarshalAs(UnmanagedType.U1)]
    public static extern unsafe bool HandleKeyboardShortcut(ManageKeyboardShortcuts* p0);

    public static extern unsafe AString* AStringCopy(AString* p0);

    public static extern unsafe void AStringClear(AString* p0);

    public static extern unsafe ATL.h* AtlStringCreate(ATL.h* p0, char* p1);

    public static extern unsafe ATL.j* AtlStringManagerCreate(ATL.j* p0, ATL.IAtlStringMgr* p1);

    public static extern unsafe void AtlStringManagerDestroy(ATL.j* p0);

    public static extern unsafe ATL.IAtlStringMgr* AfxGetStringManager();

    public static extern unsafe AString* AStringAppend(AString* p0, AString* p1);

    public static extern unsafe int GetDeviceCaps(HDC__* p0, int p1);

    public static extern unsafe char* AStringBuffer(AString* p0);

    public static extern unsafe HDC__* GetDC(HWND__* p0);

    public static extern unsafe int ReleaseDC(HWND__* p0, HDC__* p1);

    public static extern unsafe ALocationSelectorControlBase* LocationSelectorCreate(ALocationSelectorControlBase* p0);

    public static extern unsafe void LocationSelectorDestroy(ALocationSelectorControlBase* p0);

    public static extern unsafe ManageOnlineHelp* GetOnlineHelp();

    [return: MarshalAs(UnmanagedType.U1)]
    public static extern unsafe bool ShowOnlineHelp(ManageOnlineHelp* p0, ResourceId* p1);

    public static extern unsafe std.i* ListAssign(std.i* p0, sbyte* p1);

    public static extern uint GetCurrentThreadId();

    public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    public static extern unsafe long CallNextHookEx(HHOOK__* p0, int p1, ulong p2, long p3);

    public static extern unsafe CWinThread* AfxGetThread();

    public static extern unsafe int IsDialogMessageW(HWND__* p0, tagMSG* p1);

    public static extern void _invalid_parameter_noinfo();

    public static extern unsafe int UnhookWindowsHookEx(HHOOK__* p0);

    public static extern unsafe long SetWindowLongPtrW(HWND__* p0, int p1, long p2);

    public static extern unsafe std.exception* ExceptionAssign(std.exception* p0);

    public static extern unsafe void* _getFiberPtrId();

    public static extern void _amsg_exit(int p0);

    public static extern void __security_init_cookie();

    public static extern void Sleep(uint p0);

    public static extern void ReportLoadFailure(string p0, System.Exception p1);

    public static extern void ReportLoadFailure(string p0);

    public static extern void ReportUnloadFailure();

    public static extern void ReportCleanupFailure(System.Exception p0, System.Exception p1);

    public static extern void RegisterDomainUnload(System.EventHandler p0);

    public static extern void _cexit();

    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    public static extern void terminate();

    public static extern unsafe void* _encode_pointer(void* p0);

    public static extern unsafe void* _decode_pointer(void* p0);

    public static extern unsafe void* _encoded_null();

    internal static unsafe void InitSingleton(Singleton* e)
    {
    }

    internal static unsafe void CopySingleton(Singleton* e)
    {
    }

    internal static unsafe void InitLinkedSingleton(LinkedSingleton* e) { }

    internal static unsafe void delete(void* e, void* t) { }

    /// <summary>
    /// Setting et to null makes the next EnsureDllAccess call run na again.
    /// </summary>
    internal static unsafe void ResetDllAccess(namespace_getclassConceptualEnergyAnalysisInteropDLLAccess.accessedBy_getclassConceptualEnergyAnalysisInteropDLLAccess* e)
    {
        et = null;
    }

    internal static unsafe void EnsureDllAccess()
    {
        // na runs only while et is null. When et is already set, the call does nothing.
        if (et == null)
            na();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isCEADashboardVisibleAndActive()
    {
        return global::UIFrameworkInterop.CEADashboardForm.isCEADashboardVisibleAndActive();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isDashboardInitialized()
    {
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().IsDashboardInitialized();
    }

    internal static void Dbg_SetoAuthMode([MarshalAs(UnmanagedType.U1)] bool mode)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool setSessionInvariants(AString* strCacheDir, AString* strServerURL, int nCultureId)
    {
        // Both AStrings are copied into managed strings before the call. A status of 0 from
        // SetSessionInvariants becomes true, and any other value becomes false.
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetSessionInvariants(new string(AStringChars(strCacheDir)), new string(AStringChars(strServerURL)), nCultureId) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool setUserIdentity(AString* strUserId, AString* strAccessToken, AString* strPassword, AString* strConsumerSecret)
    {
        // All four native strings are copied into managed strings in argument order, and only a
        // status of 0 counts as success.
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetUserIdentity(new string(AStringChars(strUserId)), new string(AStringChars(strAccessToken)), new string(AStringChars(strPassword)), new string(AStringChars(strConsumerSecret))) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool requestGBSAnaysisRun(AString* gbXMLFilePath)
    {
        // Unlike the other setters, success here is a result greater than zero. A result of 0 or
        // any negative value returns false.
        return UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().RequestGBSAnalysisRun(new string(AStringChars(gbXMLFilePath))) > 0;
    }

    /// <summary>
    /// The result of the setter, if any, is discarded, so the native caller gets no success flag.
    /// The same holds for the other void setters below.
    /// </summary>
    internal static unsafe void setPIRevitFileName(AString* revitFileName)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPIRevitFileName(new string(AStringChars(revitFileName)));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool setPIWeatherStation(AString* weatherStation)
    {
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPIWeatherStation(new string(AStringChars(weatherStation))) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool setPILongitude(float longitude)
    {
        // Each numeric setter from here on passes its value through unchanged. The ones that
        // return bool map a status of 0 to true.
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPILongitude(longitude) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool setPILatitude(float latitude)
    {
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPILatitude(latitude) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool setPIBuildingTypeId(int buildingTypeId)
    {
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPIBuildingTypeId(buildingTypeId) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool setPIBuildingType(AString* buildingType)
    {
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPIBuildingType(new string(AStringChars(buildingType))) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool setPIBuildingOperatingScheduleId(int buildingOperatingScheduleId)
    {
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPIBuildingOperatingScheduleId(buildingOperatingScheduleId) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool setPIBuildingOperatingSchedule(AString* buildingOperatingSchedule)
    {
        return global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPIBuildingOperatingSchedule(new string(AStringChars(buildingOperatingSchedule))) == 0;
    }

    internal static void setPICultureInfoIdentifier(int cultureInfoIdentifier)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetPICultureInfoIdentifier(cultureInfoIdentifier);
    }

    internal static void setSIUnitType([MarshalAs(UnmanagedType.U1)] bool bIsSIUnitType)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetSIUnitType(bIsSIUnitType);
    }

    internal static unsafe void setBAProjectAddress(AString* address)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBAProjectAddress(new string(AStringChars(address)));
    }

    internal static void setBAFloorArea(double floorArea)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBAFloorArea(floorArea);
    }

    internal static void setBAExternalWallArea(double externalWallArea)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBAExternalWallArea(externalWallArea);
    }

    internal static void setBARoofArea(double roofArea)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBARoofArea(roofArea);
    }

    internal static void setBAExteriorWindowWallRatio(float ratio)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBAExteriorWindowWallRatio(ratio);
    }

    internal static void setBAFuelCost(float fuelCost)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBAFuelCost(fuelCost);
    }

    internal static void setBAElectricCost(float electricCost)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBAElectricCost(electricCost);
    }

    internal static void setBAHVACSystemId(int hvacID)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBAHVACSystemId(hvacID);
    }

    internal static unsafe void setBAHVACSystem(AString* hvac)
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().GetCEACtrl().SetBAHVACSystem(new string(AStringChars(hvac)));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool isServerOnline(AString* serverUrl)
    {
        // The URL is copied before the check. GetInstance is called, but its result is not used,
        // and the online test is the static IsServerOnline, where 0 means online.
        string serverUrl2 = new string(AStringChars(serverUrl));
        global::UIFrameworkInterop.CEADashboardForm.GetInstance();
        return CEAResultsCtrlLibrary.CEAResultsCtrl.IsServerOnline(serverUrl2) == 0;
    }

    internal static unsafe void ResetLocationSelector(accessedBy_getALocationSelector* e)
    {
        // Setting hi to null makes the next EnsureLocationSelector call run nl again.
        hi = null;
    }

    internal static unsafe void EnsureLocationSelector()
    {
        if (hi == null)
            nl();
    }

    internal static IntPtr handleHwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only message 135 is handled: handled is set and the hook returns 4. For every other
        // message, handled is left untouched and zero is returned, so normal processing continues.
        if (msg == 135)
        {
            handled = true;
            return new IntPtr(4);
        }

        return IntPtr.Zero;
    }

    [global::System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe void FreeHandle(ap* e)
    {
        // The first 8 bytes of e hold a GCHandle as a raw pointer. The handle is rebuilt from that
        // pointer, freed, and then the slot is zeroed so the stale handle cannot be freed twice.
        IntPtr intPtr = new IntPtr((void*)(*(long*)e));
        global::System.Runtime.InteropServices.GCHandle gCHandle = (global::System.Runtime.InteropServices.GCHandle)intPtr;
        gCHandle.Free();
        *(long*)e = 0L;
    }

    internal static void ShowDashboard()
    {
        global::UIFrameworkInterop.CEADashboardForm.GetInstance().DisplayDialog();
    }

    internal static unsafe void DeleteBuffer(std.ax* e)
    {
        // Reads the pointer stored in the first 8 bytes of e and deletes what it points to. The
        // slot itself is not cleared.
        delete((void*)(*(long*)e));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CompareHandles(std.ak* e, HWND__** _Left, HWND__** _Right)
    {
        // Orders two window handles by their raw pointer values compared as unsigned 64-bit
        // numbers, giving a strict less-than. Example: handles 0x10 and 0x20 give true, swapped
        // they give false, and two equal handles give false.
        return (ulong)(*(long*)_Left) < (ulong)(*(long*)_Right);
    }

    internal static unsafe std.ah.const_iterator* NextIterator(std.ah.const_iterator* e)
    {
        // The iterator is changed in place by ql. The same pointer is returned so calls can be
        // chained.
        ql(e);
        return e;
    }

    internal static unsafe std.aj._Node** NodeAddress(std.aj._Node* _Pnode)
    {
        // Reinterprets the start of the node as a pointer to a node pointer, so a read through the
        // result sees the node's first pointer-sized field.
        return (std.aj._Node**)_Pnode;
    }

    internal static unsafe HWND__** ValueAddress(std.ai* _Val)
    {
        return (HWND__**)_Val;
    }

    internal static unsafe void DeallocateNode(std.az* e, std.aj._Node* _Ptr, ulong __unnamed001)
    {
        // The count argument is ignored, and the node is freed with a single delete.
        delete(_Ptr);
    }

    internal static unsafe std.ah.const_iterator* PreviousIterator(std.ah.const_iterator* e)
    {
        // Like NextIterator, but the iterator goes through qs, and the same pointer is returned.
        qs(e);
        return e;
    }

    internal static unsafe void SwapBytes(sbyte* _Left, sbyte* _Right)
    {
        // When both pointers refer to the same byte, nothing is written.
        if (_Left != _Right)
        {
            sbyte left = *_Left;
            *_Left = *_Right;
            *_Right = left;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLoadReasonSafe()
    {
        // Returns true when __native_dllmain_reason is uint.MaxValue, when __native_vcclrit_reason
        // is anything other than uint.MaxValue, or when the dllmain reason is neither 0 nor 1.
        // Example: a dllmain reason of 1 with vcclrit at uint.MaxValue returns false.
        if (__native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue || (__native_dllmain_reason != 1u && __native_dllmain_reason != 0u))
        {
            return true;
        }

        return false;
    }

    internal static unsafe int KeepAliveCallback(void* cookie)
    {
        // Passes a boxed int to GC.KeepAlive and always returns 0.
        System.GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitializationNeeded()
    {
        // True when qx() holds and lc is false, or when qy() holds, lf is false and the native
        // startup state is still 0.
        if ((qx() && !lc) || (qy() && !lf && (int)__native_startup_state == 0))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each Reset method sets one fixed-address field back to zero or false, with no locking.
    /// </summary>
    internal static void ResetDomainUnloadEnabled()
    {
        domainUnloadEnabled = 0;
    }

    internal static void ResetDomainUnloadExecuted()
    {
        domainUnloadExecuted = 0;
    }

    internal static void ResetInitializerDone()
    {
        initializerDone = false;
    }

    internal static void ResetInitializerState()
    {
        initializerState = (b.Progress.State)0;
    }

    internal static void ResetLoadPhaseState()
    {
        loadPhaseState = (b.Progress.State)0;
    }

    internal static void ResetUninitializerState()
    {
        uninitializerState = (b.Progress.State)0;
    }

    internal static void ResetStartupPhaseState()
    {
        startupPhaseState = (b.Progress.State)0;
    }

    internal static unsafe void InitializeDefaultDomain(b.LanguageSupport* e)
    {
        // The message is stored before ra runs, so a failure inside ra is reported with this text
        // by Initialize.
        SetContext((ba*)e, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        ra();
    }

    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(b.LanguageSupport* e)
    {
        SetContext((ba*)e, "The C++ module failed to load during registration for the unload events.\n");
        // Stores its failure message first, then registers DomainUnload for the unload event.
        RegisterDomainUnload(new System.EventHandler(DomainUnload));
    }

    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    internal static unsafe int ExitCallback(void* cookie)
    {
        // After the exit callbacks run, lc is cleared. When lj is set, _cexit runs, the native
        // startup state goes back to 0 and lj is cleared. lf is cleared in every case, and the
        // method returns 0.
        _exit_callback();
        lc = false;
        if (lj)
        {
            _cexit();
            __native_startup_state = (__enative_startup_state)0;
            lj = false;
        }

        lf = false;
        return 0;
    }

    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, global::System.EventArgs arguments)
    {
        // Runs at most once per domain: the Interlocked.Exchange lets only the first caller
        // through, and only while domainUnloadEnabled is nonzero. Example: with lg at 2, the first
        // domain to unload brings it to 1 and skips rr, and the last one brings it to 0 and calls
        // rr after its callbacks.
        if (domainUnloadEnabled != 0 && Interlocked.Exchange(ref domainUnloadExecuted, 1) == 0)
        {
            bool lastDomain = Interlocked.Decrement(ref lg) == 0;
            _app_exit_callback();
            if (lastDomain)
            {
                rr();
            }
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void CleanupAfterFailure(b.LanguageSupport* e, global::System.Exception innerException)
    {
        try
        {
            // Undoes the increment made by Initialize. App exit callbacks run in both branches,
            // and rr runs only when lg drops to zero, as in DomainUnload.
            if (Interlocked.Decrement(ref lg) == 0)
            {
                RunAppExitCallbacks();
                rr();
            }
            else
            {
                RunAppExitCallbacks();
            }
        }
        catch (global::System.Exception exception)
        {
            // A failure during cleanup is reported together with the original load exception, and
            // it does not propagate further.
            ReportCleanupFailure(innerException, exception);
        }
        catch
        {
            ReportCleanupFailure(innerException, null);
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void Initialize(b.LanguageSupport* e)
    {
        bool counterRaised = false;
        // The constrained region makes the increment and counterRaised in the finally block run
        // together without interruption, so cleanup is attempted only when the counter was really
        // raised.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Each phase replaces the context message before it does any work, so GetContext in
            // the handlers below returns the text of the phase that failed.
            SetContext((ba*)e, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                Interlocked.Increment(ref lg);
                counterRaised = true;
            }

            // ro runs only after the counter has been raised, so any exception from it leads to
            // CleanupAfterFailure before the load failure is reported.
            ro(e);
        }
        catch (global::System.Exception innerException)
        {
            // Without counterRaised, a failure before the increment would decrement a counter this
            // call never raised.
            if (counterRaised)
            {
                CleanupAfterFailure(e, innerException);
            }

            // The report is still made when the counter was not raised; only the cleanup step is
            // skipped.
            ReportLoadFailure(GetContext((ba*)e), innerException);
        }
        catch
        {
            if (counterRaised)
            {
                CleanupAfterFailure(e, null);
            }

            ReportLoadFailure(GetContext((ba*)e), null);
        }
    }

    internal static unsafe b.LanguageSupport* CreateLanguageSupport(b.LanguageSupport* e)
    {
        // Creates the context handle in place inside the object and returns the same pointer.
        // SetContext and GetContext need this to have run first, and DestroyLanguageSupport frees
        // the handle.
        AllocateContext((ba*)e);
        return e;
    }

    internal static unsafe void DestroyLanguageSupport(b.LanguageSupport* e)
    {
        FreeContext((ba*)e);
    }

    [DebuggerStepThrough]
    internal static unsafe ba* AllocateContext(ba* e)
    {
        // The handle starts with a null target. Its pointer value is stored in the first 8 bytes
        // of e, and SetContext, GetContext and FreeContext read it back from there.
        IntPtr intPtr = (IntPtr)global::System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(long*)e = (long)intPtr.ToPointer();
        return e;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeContext(ba* e)
    {
        // Frees the handle and zeroes the stored slot, in the same way as FreeHandle.
        IntPtr intPtr = new IntPtr((void*)(*(long*)e));
        global::System.Runtime.InteropServices.GCHandle gCHandle = (global::System.Runtime.InteropServices.GCHandle)intPtr;
        gCHandle.Free();
        *(long*)e = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe ba* SetContext(ba* e, string t)
    {
        IntPtr intPtr = new IntPtr((void*)(*(long*)e));
        global::System.Runtime.InteropServices.GCHandle gCHandle = (global::System.Runtime.InteropServices.GCHandle)intPtr;
        // Replacing the target keeps the same handle, so the pointer stored in e stays valid. Only
        // the message changes.
        gCHandle.Target = t;
        return e;
    }

    internal static unsafe string GetContext(ba* e)
    {
        IntPtr intPtr = new IntPtr((void*)(*(long*)e));
        global::System.Runtime.InteropServices.GCHandle gCHandle = (global::System.Runtime.InteropServices.GCHandle)intPtr;
        // Returns the message set most recently, or null if SetContext has not run since
        // AllocateContext.
        return (string)gCHandle.Target;
    }

    [DebuggerStepThrough]
    internal static unsafe global::System.ValueType GetContextMarker()
    {
        // With no contextHandle, null is returned. Otherwise the handle is rebuilt from the
        // pointer and returned boxed.
        if (contextHandle != null)
        {
            return global::System.Runtime.InteropServices.GCHandle.FromIntPtr(new IntPtr(contextHandle));
        }

        return null;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasLock()
    {
        // The lock exists exactly when se() returns a non-null object.
        if (se() != null)
        {
            return true;
        }

        return false;
    }

    [DebuggerStepThrough]
    internal static unsafe void AddLockReference()
    {
        // When no lock object exists, a new one is made and given to sd, contextHandle is cleared,
        // and the count restarts at 0. The increment below then brings the count to 1.
        if (!HasLock())
        {
            object obj = new object();
            contextHandle = null;
            sd(obj);
            contextRefCount = 0;
        }

        contextRefCount++;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnterLock()
    {
        bool result = false;
        if (HasLock())
        {
            // EnterLock and ExitLock each return false and do nothing when no lock object exists,
            // so callers must pair them on the same state.
            global::System.Threading.Monitor.Enter(se());
            result = true;
        }

        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ExitLock()
    {
        bool result = false;
        if (HasLock())
        {
            global::System.Threading.Monitor.Exit(se());
            result = true;
        }

        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcquireLock()
    {
        // Adds a reference, creating the lock object if needed, and then reports whether a lock
        // object now exists.
        AddLockReference();
        return HasLock();
    }

    [DebuggerStepThrough]
    internal static void ReleaseLockReference()
    {
        // There is no check for going below zero. A release without a matching AddLockReference
        // would make contextRefCount negative and skip sf.
        contextRefCount--;
        if (contextRefCount == 0)
        {
            sf();
        }
    }

    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        if (AcquireLock())
        {
            // 256 bytes hold 32 function pointers of 8 bytes each, which matches the capacity of
            // 32. The begin pointer is stored encoded, and the end pointer copies it, so the list
            // starts empty.
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            lt = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            lu = lt;
            ls = 32uL;
            return 1;
        }

        // Returns 0 and leaves lt, lu and ls unchanged when the lock could not be acquired.
        return 0;
    }

    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        // Sets up the app-domain table in the same way as _initatexit_m. The method returns 1
        // whether or not the lock was acquired, and the fields are left unchanged when it was not.
        if (AcquireLock())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }

        return 1;
    }

    [DebuggerStepThrough]
    internal static global::System.ModuleHandle GetModuleHandle()
    {
        // Uses the module that contains b.ThisModule, which ResolveMethodPointer treats as the
        // source of its tokens.
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        // The value passed in is treated as a metadata token. Casting through nint to int keeps
        // only the low 32 bits, which are then resolved against this module to get a callable
        // function pointer.
        IntPtr functionPointer = GetModuleHandle().ResolveMethodHandle((int)(nint)methodToken).GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
#pragma warning restore 436
}
