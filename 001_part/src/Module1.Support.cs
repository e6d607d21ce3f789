// The other half of Module1: the start-up state and helpers that Module1.cs uses, and the native
// types its signatures name. The native types are opaque unless a helper here reads their fields.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: InternalsVisibleTo("DashboardHost")]
[assembly: InternalsVisibleTo("Security.Tests")]

internal unsafe partial class Module1
{
    // Native entry reasons; MaxValue means never recorded.
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;

    // Domains that hold the module; process start-up done; native start-up done, and done here.
    internal static int lg;
    internal static bool lc, lf, lj;

    // Process-wide exit list: encoded begin and end, and its capacity.
    internal static delegate*<void>* lt, lu;
    internal static ulong ls;

    internal static namespace_getclassConceptualEnergyAnalysisInteropDLLAccess.accessedBy_getclassConceptualEnergyAnalysisInteropDLLAccess* et;
    internal static accessedBy_getALocationSelector* hi;

    internal static void na() => et = (namespace_getclassConceptualEnergyAnalysisInteropDLLAccess.accessedBy_getclassConceptualEnergyAnalysisInteropDLLAccess*)Marshal.AllocHGlobal(sizeof(namespace_getclassConceptualEnergyAnalysisInteropDLLAccess.accessedBy_getclassConceptualEnergyAnalysisInteropDLLAccess));

    internal static void nl() => hi = (accessedBy_getALocationSelector*)Marshal.AllocHGlobal(sizeof(accessedBy_getALocationSelector));

    // The lock object is kept in contextHandle as a GCHandle.
    internal static object se() => contextHandle == null ? null : GCHandle.FromIntPtr((IntPtr)contextHandle).Target;

    internal static void sd(object value) => contextHandle = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(value));

    internal static void sf()
    {
        GCHandle.FromIntPtr((IntPtr)contextHandle).Free();
        contextHandle = null;
    }

    // The module keeps a process-wide exit list; it has no native start-up of its own.
    internal static bool qx() => true;

    internal static bool qy() => false;

    internal static void ra()
    {
        if (IsInitializationNeeded() && _initatexit_m() == 1)
            lc = true;
    }

    internal static void ro(b.LanguageSupport* e)
    {
        InitializeDefaultDomain(e);
        _initatexit_app_domain();
        RegisterUnloadEvents(e);
        domainUnloadEnabled = 1;
    }

    internal static void rr() => ExitCallback(null);

    internal static void _app_exit_callback() => RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);

    internal static void _exit_callback() => RunExitList(ref lt, ref lu);

    // Calls the entries last first, frees the list and gives back its lock reference.
    private static void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end)
    {
        if (begin == null)
            return;
        var first = (delegate*<void>*)_decode_pointer(begin);
        for (var p = (delegate*<void>*)_decode_pointer(end); --p >= first;)
            ((delegate*<void>)_decode_pointer((void*)*p))();
        Marshal.FreeHGlobal((IntPtr)first);
        begin = end = null;
        ReleaseLockReference();
    }

    // In-order steps of a tree iterator; the nil node is the head, whose right is the last node.
    internal static void ql(std.ah.const_iterator* it)
    {
        std.aj._Node* p = it->_Ptr, q;
        if (p->_Right->_Isnil == 0)
            for (p = p->_Right; p->_Left->_Isnil == 0; p = p->_Left) { }
        else
        {
            while ((q = p->_Parent)->_Isnil == 0 && p == q->_Right)
                p = q;
            p = q;
        }
        it->_Ptr = p;
    }

    internal static void qs(std.ah.const_iterator* it)
    {
        std.aj._Node* p = it->_Ptr, q;
        if (p->_Isnil != 0)
            p = p->_Right;
        else if (p->_Left->_Isnil == 0)
            for (p = p->_Left; p->_Right->_Isnil == 0; p = p->_Right) { }
        else
        {
            while ((q = p->_Parent)->_Isnil == 0 && p == q->_Left)
                p = q;
            if (p->_Isnil == 0)
                p = q;
        }
        it->_Ptr = p;
    }
}

// The host's string: its native functions keep a character pointer here.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AString { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ba { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ap { }

internal enum __enative_startup_state { }

internal enum DbgWarnSeverity { }

internal struct DbgWarnSuppressKey { }
internal struct Singleton { }
internal struct LinkedSingleton { }
internal struct ResourceId { }
internal struct ArrOprs { }
internal struct ManageKeyboardShortcuts { }
internal struct ManageOnlineHelp { }
internal struct ALocationSelectorControlBase { }
internal struct accessedBy_getALocationSelector { }
internal struct CWinThread { }
internal struct _s__ThrowInfo { }
internal struct _EXCEPTION_POINTERS { }
internal struct HWND__ { }
internal struct HDC__ { }
internal struct HHOOK__ { }
internal struct tagMSG { }

namespace namespace_getclassConceptualEnergyAnalysisInteropDLLAccess
{
    internal struct accessedBy_getclassConceptualEnergyAnalysisInteropDLLAccess { }
}

namespace b
{
    internal static class Progress
    {
        internal enum State { }
    }

    // Starts with the context slot (ba) that Module1 casts it to.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport { }

    internal class ThisModule { }
}

namespace ATL
{
    internal struct h { }
    internal struct j { }
    internal struct IAtlStringMgr { }
}

namespace std
{
    internal struct i { }
    internal struct exception { }
    internal struct ai { }
    internal struct ak { }
    internal struct ax { }
    internal struct az { }

    internal unsafe struct ah
    {
        internal struct const_iterator
        {
            internal aj._Node* _Ptr;
        }
    }

    internal unsafe struct aj
    {
        internal struct _Node
        {
            internal _Node* _Left, _Parent, _Right;
            internal sbyte _Color, _Isnil;
        }
    }
}
