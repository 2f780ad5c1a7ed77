/*
 * Bridges a 44-byte unmanaged QualityStatsCpp object to a managed EvritraQualityStats. Each
 * wrapper method reads a GCHandle from byte offset 4 of the object, resolves it to the managed
 * instance and forwards the call. When the handle has no target, the wrapper does nothing or
 * returns a fixed default. Alongside the wrappers sit native imports and helpers that work on raw
 * memory: a string whose size and capacity words sit at offsets 16 and 20, and an allocator that
 * aligns large blocks to 32 bytes. The rest runs module load and unload, using a reference-counted
 * lock object, encoded exit-callback tables grown under that lock, and GCHandle-held error
 * messages reported when loading fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using _003CCrtImplementationDetails_003E;
using Evritra.QualityStats;

internal partial class Module1
{
    /// <summary>
    /// Progress of the first initialization stage. ResetStage1Progress sets it back to
    /// Progress.Queued. FixedAddressValueType keeps this static value at a fixed address, so native
    /// code can hold a pointer to it.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress initStage1Progress;

    /// <summary>
    /// DomainUnload sets this to 1 through Interlocked.Exchange. Only the call that sees the old
    /// value 0 does the unload work, so a repeated unload event does nothing. ResetUnloadStarted
    /// clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadStarted;

    /// <summary>
    /// Progress of the second initialization stage. ResetStage2Progress sets it back to
    /// Progress.Queued.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress initStage2Progress;

    /// <summary>
    /// While this is 0, DomainUnload returns without doing anything. ResetInitialized sets it back
    /// to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;

    /// <summary>
    /// Progress of the third initialization stage. ResetStage3Progress sets it back to
    /// Progress.Queued.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress initStage3Progress;

    /// <summary>
    /// ResetInitFlag clears this back to false.
    /// </summary>
    [FixedAddressValueType]
    internal static bool initFlag;

    /// <summary>
    /// Progress of the fourth initialization stage. ResetStage4Progress sets it back to
    /// Progress.Queued.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress initStage4Progress;

    /// <summary>
    /// End of the used part of the app-domain exit table, stored encoded with EncodePointer.
    /// _initatexit_app_domain makes it equal to the begin pointer, which means the table is empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Raw GCHandle value that GetLockHandle turns back into a handle. Null means no handle is
    /// available. SetLockObject clears it before storing a new lock object.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* lockHandle;

    /// <summary>
    /// Counts references to the lock object. AddLockRef raises it and ReleaseLockRef lowers it. At
    /// 0 the lock object is destroyed, and AddLockRef restarts the count at 0 whenever it creates a
    /// fresh object.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;

    /// <summary>
    /// Capacity of the app-domain exit table, counted in entries rather than bytes. It starts at
    /// 32, matching the 128-byte block allocated for 4-byte entries.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit table, stored encoded. Decode it with DecodePointer before
    /// reading or writing entries.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Windows API that reverses EncodePointer. The exit-table pointers are kept encoded at rest
    /// and pass through this before any use.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public unsafe static extern void* DecodePointer([In][Out] void* _Ptr);

    /// <summary>
    /// Windows API that encodes a pointer so it can be stored at rest. _atexit_helper and the two
    /// table initializers write their begin and end pointers through it.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void* EncodePointer([In][Out] void* _Ptr);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.ThisCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe char* GetStringChars([In][Out] ATL.CSimpleStringT* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete([In][Out] void* p0);

    /// <summary>
    /// Called by AllocateBytes and DeallocateBytes whenever an allocation fails or a block's stored
    /// bookkeeping does not check out.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.ThisCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ATL.CStringT* AssignCString([In][Out] ATL.CStringT* p0, [In][Out] char* p1);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void aep([In][Out] sbyte* p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.ThisCall, ExactSpelling = false)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ATL.CStringT* AssignCString([In][Out] ATL.CStringT* p0, [In][Out] ATL.CStringT* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.ThisCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void DestroyCString([In][Out] ATL.CStringT* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.ThisCall, ExactSpelling = false)]
    internal unsafe static extern ATL.CSimpleStringT* ConstructSimpleString([In][Out] ATL.CSimpleStringT* p0, [In][Out] ATL.IAtlStringMgr* p1);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern ATL.IAtlStringMgr* AfxGetStringManager();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.ThisCall, ExactSpelling = false)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void DestroySimpleString([In][Out] ATL.CSimpleStringT* p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.ThisCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern ATL.CStringT* ConstructCString([In][Out] ATL.CStringT* p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void aeu([In][Out] sbyte* p0);

    /// <summary>
    /// Raw allocation used by AllocateBytes and GetQualityStatsCollector. Callers check the result
    /// for null themselves.
    /// </summary>
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* @new(uint p0);

    /// <summary>
    /// Called by AllocateBytes when adding the alignment padding to the requested size overflows.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    internal static extern void _Xbad_alloc();

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void __CxxUnregisterExceptionObject([In][Out] void* p0, int p1);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxDetectRethrow([In][Out] void* p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxRegisterExceptionObject([In][Out] void* p0, [In][Out] void* p1);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int __CxxExceptionFilter([In][Out] void* p0, [In][Out] void* p1, int p2, [In][Out] void* p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void _CxxThrowException([In][Out] void* p0, _s__ThrowInfo* p1);

    /// <summary>
    /// Standard memmove, which copies correctly even when source and destination overlap. MoveChars
    /// relies on this.
    /// </summary>
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* memmove([In][Out] void* p0, [In][Out] void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __ExceptionPtrCopy([In][Out] void* p0, [In][Out] void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __ExceptionPtrDestroy([In][Out] void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void aew([In][Out] void* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete([In][Out] void* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_destroy([In][Out] __std_exception_data* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    internal unsafe static extern void __std_exception_copy([In][Out] __std_exception_data* p0, [In][Out] __std_exception_data* p1);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void AfxThrowMemoryException();

    /// <summary>
    /// Returns the byte length of a BSTR. CopyBstrValue uses it so the copy keeps every byte of the
    /// source.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = false)]
    internal unsafe static extern uint SysStringByteLen([In][Out] char* p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void AfxThrowOleException(int p0);

    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern char* SysAllocStringByteLen([In][Out] sbyte* p0, uint p1);

    /// <summary>
    /// Returns an HRESULT, where any negative value means failure. The copy helpers below test for
    /// hr &lt; 0.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = false)]
    internal unsafe static extern int VariantCopy([In][Out] tagVARIANT* p0, [In][Out] tagVARIANT* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* _getFiberPtrId();

    /// <summary>
    /// Runs the native runtime's exit processing. ExitCallback calls it only when native
    /// initialization was started from the class constructor.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    internal static extern void _cexit();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.StdCall, ExactSpelling = false)]
    internal static extern void Sleep(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int __FrameUnwindFilter([In][Out] _EXCEPTION_POINTERS* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = false)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Releases the exception_ptr storage by passing it to __ExceptionPtrDestroy.
    /// </summary>
    internal unsafe static void DestroyExceptionPtr([In][Out] std.exception_ptr* s)
    {
        __ExceptionPtrDestroy(s);
    }

    /// <summary>
    /// Copies _Rhs into s through __ExceptionPtrCopy, then returns s so the call can be chained
    /// like an assignment.
    /// </summary>
    [SpecialName]
    internal unsafe static std.exception_ptr* CopyExceptionPtr([In][Out] std.exception_ptr* s, std.exception_ptr* _Rhs)
    {
        __ExceptionPtrCopy(s, _Rhs);
        return s;
    }

    /// <summary>
    /// With a count of 0, returns _First1 and never calls memmove. Otherwise it returns whatever
    /// memmove returns.
    /// </summary>
    internal unsafe static sbyte* MoveChars(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        sbyte* result;
        if (_Count == 0)
        {
            result = _First1;
        }
        else
        {
            result = (sbyte*)memmove(_First1, _First2, _Count);
        }
        return result;
    }

    internal unsafe static void AssignChar(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }

    /// <summary>
    /// Writes 0 into the first 4-byte word of s and ignores A_0 entirely, so nothing from the
    /// source object carries over.
    /// </summary>
    [SpecialName]
    internal unsafe static std._Container_base12* ResetContainer([In][Out] std._Container_base12* s, std._Container_base12* A_0)
    {
        *(int*)s = 0;
        return s;
    }

    /// <summary>
    /// Copies the first 4-byte word of _Parent into s. When _Parent is null, s is left exactly as
    /// it was.
    /// </summary>
    internal unsafe static void AdoptParent([In][Out] std._Iterator_base12* s, std._Container_base12* _Parent)
    {
        if (_Parent != null)
        {
            *(int*)s = *(int*)_Parent;
        }
    }

    /// <summary>
    /// Returns s unchanged and ignores A_0. No bytes are copied.
    /// </summary>
    [SpecialName]
    internal unsafe static std.bx* AssignIterator([In][Out] std.bx* s, std.bx* A_0)
    {
        return s;
    }

    /// <summary>
    /// Passes threaded on to the managed instance when the handle resolves. Returns 0 whether or
    /// not a call was made.
    /// </summary>
    internal unsafe static int Initialize(QualityStatsCpp* self, [MarshalAs(UnmanagedType.U1)] bool threaded)
    {
        // The GCHandle for the managed instance sits 4 bytes into the native object. Every wrapper
        // below reads it from this same offset, so the object layout must keep it there.
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        // The handle is resolved twice. The first result is only tested for null, and the second
        // fetch is the one actually called.
        if (TryGetManagedImpl(impl) != null)
        {
            GetManagedImpl(impl).Initialize(threaded);
        }
        return 0;
    }

    /// <summary>
    /// Does nothing when the handle has no target; otherwise asks the managed instance to reset its
    /// session.
    /// </summary>
    internal unsafe static void ResetSession([In][Out] QualityStatsCpp* self)
    {
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            GetManagedImpl(impl).ResetSession();
        }
    }

    /// <summary>
    /// Does nothing when the handle has no target; otherwise forwards the cancel to the managed
    /// instance.
    /// </summary>
    internal unsafe static void Cancel([In][Out] QualityStatsCpp* self)
    {
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            GetManagedImpl(impl).Cancel();
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool AreMetricsEnabled([In][Out] QualityStatsCpp* self)
    {
        // Without an attached instance this reports true, so callers see metrics as enabled by
        // default.
        bool result = true;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            result = GetManagedImpl(impl).AreMetricsEnabled();
        }
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool CanUserChangeOptinSetting([In][Out] QualityStatsCpp* self)
    {
        // Without an attached instance this reports true, meaning the user may change the setting.
        bool result = true;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            result = GetManagedImpl(impl).CanUserChangeOptinSetting();
        }
        return result;
    }

    internal unsafe static SettingReason GetOptInSettingLocation([In][Out] QualityStatsCpp* self)
    {
        // Defaults to 6 when no instance is attached. Otherwise the managed enum value is passed
        // through as an int.
        int result = 6;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            result = (int)GetManagedImpl(impl).GetOptInSettingLocation();
        }
        return (SettingReason)result;
    }

    /// <summary>
    /// Forwards the user's choice to the managed instance. Without an instance the value is dropped
    /// silently.
    /// </summary>
    internal unsafe static void SetUserOptInState([In][Out] QualityStatsCpp* self, [MarshalAs(UnmanagedType.U1)] bool userOptedIn)
    {
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            GetManagedImpl(impl).SetUserOptInState(userOptedIn);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool DoesCacheContainData([In][Out] QualityStatsCpp* self)
    {
        // Reports false, meaning no cached data, when no instance is attached.
        bool result = false;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            result = GetManagedImpl(impl).DoesCacheContainData();
        }
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool FlushCache([In][Out] QualityStatsCpp* self)
    {
        // Returns the managed flush result, or false without an instance.
        bool result = false;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            result = GetManagedImpl(impl).FlushCache();
        }
        return result;
    }

    /// <summary>
    /// Converts the native event into managed strings and a key/value dictionary, then forwards it.
    /// Returns true once the managed call returns. Returns false if the handle has no target,
    /// eventName or eVarArray is null, or iNumEvars is 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool LogEvent([In][Out] QualityStatsCpp* self, [In][Out] char* eventName, eVarElement_t* eVarArray, uint iNumEvars, [In][Out] char* category, [In][Out] char* subCategory, EventPriority_t iPriority)
    {
        bool result = false;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        // The loop below tests its condition only after the first element is read, so iNumEvars
        // must be at least 1. This check guarantees that before the loop starts.
        if (TryGetManagedImpl(impl) != null && eventName != null && eVarArray != null && 0 < iNumEvars)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            uint num = 0u;
            while (true)
            {
                // Each eVarElement_t is read as two char pointers, key then value, at an 8-byte
                // stride, which assumes 4-byte pointers. For num = 2, the element starts 16 bytes
                // past eVarArray.
                char** element = (char**)((byte*)eVarArray + num * 8u);
                // Dictionary.Add throws ArgumentException on a repeated key. Two evars with the
                // same name therefore end the call with an exception, rather than keeping one of
                // the values.
                dictionary.Add(new string(element[0]), new string(element[1]));
                num++;
                if (num >= iNumEvars)
                {
                    break;
                }
            }
            // The priority is passed through unchanged. The result is true whenever this call
            // returns normally.
            GetManagedImpl(impl).LogEvent(new string(eventName), dictionary, new string(category), new string(subCategory), iPriority);
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Converts the event exactly as LogEvent does, but returns the managed status.
    /// LOGEVENTRESULTFAIL_UNINITIALIZED covers both a missing instance and rejected arguments.
    /// </summary>
    internal unsafe static LogEventStatus_t LogEventWaited([In][Out] QualityStatsCpp* self, [In][Out] char* eventName, eVarElement_t* eVarArray, uint iNumEvars, [In][Out] char* category, [In][Out] char* subCategory, EventPriority_t iPriority)
    {
        LogEventStatus_t result = LogEventStatus_t.LOGEVENTRESULTFAIL_UNINITIALIZED;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null && eventName != null && eVarArray != null && 0 < iNumEvars)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            uint num = 0u;
            while (true)
            {
                char** element = (char**)((byte*)eVarArray + num * 8u);
                dictionary.Add(new string(element[0]), new string(element[1]));
                num++;
                if (num >= iNumEvars)
                {
                    break;
                }
            }
            // The status comes straight from the managed LogEventWaited, so any other status value
            // is produced there.
            result = GetManagedImpl(impl).LogEventWaited(new string(eventName), dictionary, new string(category), new string(subCategory), iPriority);
        }
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool GetDefaultOptInState([In][Out] QualityStatsCpp* self)
    {
        // Without an attached instance the default opt-in state is reported as true.
        bool result = true;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            GetManagedImpl(impl);
            // The answer comes from the static EvritraQualityStats.GetDefaultOptInState, not from
            // the attached instance.
            result = EvritraQualityStats.GetDefaultOptInState();
        }
        return result;
    }

    /// <summary>
    /// Returns false for a null wcMtm or when no instance is attached. Otherwise stores the
    /// converted string in Mtm and returns true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SetMtm(QualityStatsCpp* self, [In][Out] char* wcMtm)
    {
        bool result = false;
        if (wcMtm != null)
        {
            EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
            if (TryGetManagedImpl(impl) != null)
            {
                string value = new string(wcMtm);
                if (null != value)
                {
                    GetManagedImpl(impl).Mtm = value;
                    result = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Same pattern as SetMtm, applied to the Brand property.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SetBrand(QualityStatsCpp* self, [In][Out] char* wcBrand)
    {
        bool result = false;
        if (wcBrand != null)
        {
            EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
            if (TryGetManagedImpl(impl) != null)
            {
                string value = new string(wcBrand);
                if (null != value)
                {
                    GetManagedImpl(impl).Brand = value;
                    result = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Same pattern as SetMtm, applied to the SubBrand property.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SetSubBrand(QualityStatsCpp* self, [In][Out] char* wcSubBrand)
    {
        bool result = false;
        if (wcSubBrand != null)
        {
            EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
            if (TryGetManagedImpl(impl) != null)
            {
                string value = new string(wcSubBrand);
                if (null != value)
                {
                    GetManagedImpl(impl).SubBrand = value;
                    result = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Same pattern as SetMtm, applied to the Family property.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SetFamily(QualityStatsCpp* self, [In][Out] char* wcFamily)
    {
        bool result = false;
        if (wcFamily != null)
        {
            EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
            if (TryGetManagedImpl(impl) != null)
            {
                string value = new string(wcFamily);
                if (null != value)
                {
                    GetManagedImpl(impl).Family = value;
                    result = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Reads the managed Debug property. Reports false when no instance is attached.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsDebug([In][Out] QualityStatsCpp* self)
    {
        bool result = false;
        EvritraQualityStatsHandle* impl = (EvritraQualityStatsHandle*)((byte*)self + 4);
        if (TryGetManagedImpl(impl) != null)
        {
            result = GetManagedImpl(impl).Debug;
        }
        return result;
    }

    /// <summary>
    /// Runs DestroyQualityStatsCpp and then frees the 44 bytes. A null pointer is ignored.
    /// </summary>
    internal unsafe static void DestroyAndFree([In][Out] QualityStatsCpp* p)
    {
        if (p != null)
        {
            DestroyQualityStatsCpp(p);
            // 44 matches the size GetQualityStatsCollector allocates. A sized delete has to be
            // given the same size the block was allocated with.
            delete(p, 44u);
        }
    }

    /// <summary>
    /// Flag bit 0 decides whether the memory is freed after destruction. Without it, only
    /// DestroyQualityStatsCpp runs, for objects whose memory is owned elsewhere.
    /// </summary>
    internal unsafe static void* DeletingDestructor([In][Out] QualityStatsCpp* self, uint flags)
    {
        DestroyQualityStatsCpp(self);
        if ((flags & 1u) != 0)
        {
            delete(self, 44u);
        }
        // self is returned in both cases. After a call with bit 0 set, it points at released
        // memory.
        return self;
    }

    /// <summary>
    /// The body is empty, so calling this leaves the object and its managed handle untouched.
    /// </summary>
    internal unsafe static void NoOpDestructor([In][Out] QualityStatsCpp* self)
    {
    }

    /// <summary>
    /// Allocates the 44-byte QualityStatsCpp and constructs it with ConstructQualityStatsCpp. If the
    /// constructor throws, constructed stays false and the finally block frees the raw memory.
    /// Returns null if the allocation returned null.
    /// </summary>
    internal unsafe static IQualityStatsCollector* GetQualityStatsCollector(char* appName, char* appVersion, char* installFolder, char* appID, char* appDeliveryChannel, [MarshalAs(UnmanagedType.U1)] bool debug)
    {
        QualityStatsCpp* memory = (QualityStatsCpp*)@new(44u);
        bool constructed = false;
        QualityStatsCpp* collector;
        try
        {
            // When memory is null the constructor is skipped and null is returned. constructed is
            // still set to true, so the finally block does not call delete.
            if (memory != null)
            {
                collector = ConstructQualityStatsCpp(memory, appName, appVersion, installFolder, appID, appDeliveryChannel, debug);
            }
            else
            {
                collector = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                // This runs only when ConstructQualityStatsCpp threw, because constructed is set
                // only after it returns.
                delete(memory, 44u);
            }
        }
        // The same address is returned, typed as IQualityStatsCollector, with no pointer
        // adjustment.
        return (IQualityStatsCollector*)collector;
    }

    /// <summary>
    /// True only when impl is null. self is never read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsImplMissing(QualityStatsCpp* self, EvritraQualityStats impl)
    {
        return impl == null;
    }

    [SecuritySafeCritical]
    internal unsafe static EvritraQualityStats GetManagedImpl(EvritraQualityStatsHandle* self)
    {
        // The first 4 bytes of EvritraQualityStatsHandle hold a GCHandle made by AllocManagedImpl.
        // Casting it back assumes a 32-bit handle value.
        return (EvritraQualityStats)((GCHandle)new IntPtr((void*)(*(uint*)self))).Target;
    }

    /// <summary>
    /// Reads the handle exactly as GetManagedImpl does. Callers treat a null result as meaning no
    /// managed instance is attached.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static EvritraQualityStats TryGetManagedImpl(EvritraQualityStatsHandle* self)
    {
        return (EvritraQualityStats)((GCHandle)new IntPtr((void*)(*(uint*)self))).Target;
    }

    /// <summary>
    /// Changes the target of the existing handle instead of allocating a new one, so
    /// AllocManagedImpl must have run on this memory first. Returns self.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static EvritraQualityStatsHandle* SetManagedImpl([In][Out] EvritraQualityStatsHandle* self, EvritraQualityStats value)
    {
        GCHandle handle = (GCHandle)new IntPtr((void*)(*(uint*)self));
        handle.Target = value;
        return self;
    }

    /// <summary>
    /// Frees the handle and writes 0 back, so the word no longer names a freed handle. Call it at
    /// most once for each AllocManagedImpl.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeManagedImpl([In][Out] EvritraQualityStatsHandle* self)
    {
        ((GCHandle)new IntPtr((void*)(*(uint*)self))).Free();
        *(int*)self = 0;
    }

    /// <summary>
    /// Allocates a GCHandle with no target and stores its value in the first 4 bytes.
    /// SetManagedImpl fills in the target later.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static EvritraQualityStatsHandle* AllocManagedImpl([In][Out] EvritraQualityStatsHandle* self)
    {
        *(int*)self = (int)(IntPtr)GCHandle.Alloc(null);
        return self;
    }

    /// <summary>
    /// Destruction is handed to TidyString. CopyString makes the same call but passes false instead
    /// of true.
    /// </summary>
    internal unsafe static void DestroyString([In][Out] std.basic_string* s)
    {
        TidyString(s, true, 0u);
    }

    /// <summary>
    /// Zeroes the size and capacity words at offsets 16 and 20 first, so TidyString sees an empty string.
    /// Then AssignString copies all of _Right, since uint.MaxValue means everything from offset 0.
    /// </summary>
    [SpecialName]
    internal unsafe static std.basic_string* CopyString([In][Out] std.basic_string* s, std.basic_string* _Right)
    {
        *(int*)((byte*)s + 16) = 0;
        *(int*)((byte*)s + 20) = 0;
        TidyString(s, false, 0u);
        AssignString(s, _Right, 0u, uint.MaxValue);
        return s;
    }

    /// <summary>
    /// Returns other and ignores s, so the result is always the source's allocator.
    /// </summary>
    internal unsafe static std._Wrap_alloc* SelectAllocator(std._Wrap_alloc* s, std._Wrap_alloc* other, std._Nil A_0)
    {
        return other;
    }

    /// <summary>
    /// Offset 16 holds the size word and offset 20 the capacity word. InitStringValue, InitPair and
    /// InitValue zero both, and GetStringSize reads offset 16.
    /// </summary>
    internal unsafe static uint* GetSizeField(std._String_alloc* s)
    {
        return (uint*)((byte*)s + 16);
    }

    /// <summary>
    /// The allocator is treated as living at offset 0, so the same address comes back.
    /// </summary>
    internal unsafe static std._Wrap_alloc* GetBaseAllocator(std._String_alloc* s)
    {
        return (std._Wrap_alloc*)s;
    }

    /// <summary>
    /// Same as GetBaseAllocator: the allocator is at offset 0, so s is returned as is.
    /// </summary>
    internal unsafe static std._Wrap_alloc* GetBaseAllocatorConst(std._String_alloc* s)
    {
        return (std._Wrap_alloc*)s;
    }

    /// <summary>
    /// Zeroes size and capacity and ignores _Al. The buffer bytes at offsets 0 to 15 are left as
    /// they were.
    /// </summary>
    internal unsafe static std._String_alloc* InitStringValue([In][Out] std._String_alloc* s, std.allocator* _Al)
    {
        *(int*)((byte*)s + 16) = 0;
        *(int*)((byte*)s + 20) = 0;
        return s;
    }

    /// <summary>
    /// Reads the size word at offset 16 as a character count.
    /// </summary>
    internal unsafe static uint GetStringSize(std.basic_string* s)
    {
        return (uint)(*(int*)((byte*)s + 16));
    }

    /// <summary>
    /// The allocator view of the pair starts at offset 0, so s itself is returned.
    /// </summary>
    internal unsafe static std._Wrap_alloc* GetPairAllocator(std._Compressed_pair* s)
    {
        return (std._Wrap_alloc*)s;
    }

    internal unsafe static std._Wrap_alloc* GetPairAllocatorConst(std._Compressed_pair* s)
    {
        return (std._Wrap_alloc*)s;
    }

    /// <summary>
    /// Returns s unchanged; no allocator state is copied from _Al.
    /// </summary>
    internal unsafe static std.allocator* AssignAllocator([In][Out] std.allocator* s, std.allocator* _Al)
    {
        return s;
    }

    /// <summary>
    /// Frees through DeallocateBytes. _Count must equal the count used at allocation, because
    /// DeallocateBytes decides from it whether the block went through the aligned path.
    /// </summary>
    internal unsafe static void DeallocateChars([In][Out] std._Wrap_alloc* s, sbyte* _Ptr, uint _Count)
    {
        DeallocateBytes(_Ptr, _Count);
    }

    internal unsafe static std._Wrap_alloc* ConvertAllocator([In][Out] std._Wrap_alloc* s, std.allocator* _Right)
    {
        return s;
    }

    /// <summary>
    /// Returns a pointer to the capacity word at offset 20.
    /// </summary>
    internal unsafe static uint* GetCapacityField(std._String_alloc* s)
    {
        return (uint*)((byte*)s + 20);
    }

    internal unsafe static uint* GetSizeFieldConst(std._String_alloc* s)
    {
        return (uint*)((byte*)s + 16);
    }

    /// <summary>
    /// The character buffer begins at offset 0, before the size and capacity words.
    /// </summary>
    internal unsafe static std._String_val._Bxty* GetBuffer(std._String_alloc* s)
    {
        return (std._String_val._Bxty*)s;
    }

    /// <summary>
    /// The string value, the buffer and the allocator all share offset 0 in this layout.
    /// </summary>
    internal unsafe static std._String_val* GetStringValue(std._String_alloc* s)
    {
        return (std._String_val*)s;
    }

    internal unsafe static std._String_val* GetStringValueConst(std._String_alloc* s)
    {
        return (std._String_val*)s;
    }

    /// <summary>
    /// The pair's value view also starts at offset 0, so s is returned unchanged.
    /// </summary>
    internal unsafe static std._String_val* GetPairValue(std._Compressed_pair* s)
    {
        return (std._String_val*)s;
    }

    internal unsafe static std._String_val* GetPairValueConst(std._Compressed_pair* s)
    {
        return (std._String_val*)s;
    }

    /// <summary>
    /// Returns a fixed limit and never reads s.
    /// </summary>
    internal unsafe static uint GetMaxStringSize(std.basic_string* s)
    {
        return 4294967294u;
    }

    [SpecialName]
    internal unsafe static std.dp* AssignPair([In][Out] std.dp* s, std.dp* A_0)
    {
        return s;
    }

    /// <summary>
    /// Same rule as DeallocateChars: pass the exact count that was allocated, so the aligned and
    /// unaligned cases are told apart correctly.
    /// </summary>
    internal unsafe static void DeallocateCharsFromAllocator([In][Out] std.allocator* s, sbyte* _Ptr, uint _Count)
    {
        DeallocateBytes(_Ptr, _Count);
    }

    [SpecialName]
    internal unsafe static std.allocator* CopyAllocator([In][Out] std.allocator* s, std.allocator* A_0)
    {
        return s;
    }

    /// <summary>
    /// The reported limit is the full uint range, whatever s is.
    /// </summary>
    internal unsafe static uint GetMaxAllocSize(std._Wrap_alloc* s, std._Nil A_0)
    {
        return uint.MaxValue;
    }

    /// <summary>
    /// Always requests the aligned path, but AllocateBytes takes it only for counts of 4096 or
    /// more.
    /// </summary>
    internal unsafe static sbyte* AllocateChars(std._Wrap_alloc* s, uint _Count)
    {
        return AllocateBytes(_Count, null, _Try_aligned_allocation: true);
    }

    internal unsafe static uint GetAllocatorMaxSize(std.allocator* _Al)
    {
        return uint.MaxValue;
    }

    /// <summary>
    /// Same allocation as AllocateChars, reached through the plain allocator instead of the
    /// wrapper.
    /// </summary>
    internal unsafe static sbyte* AllocateCharsFromAllocator(std.allocator* s, uint _Count)
    {
        return AllocateBytes(_Count, null, _Try_aligned_allocation: true);
    }

    internal unsafe static uint GetAllocatorMaxSizeConst(std.allocator* s)
    {
        return uint.MaxValue;
    }

    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    internal unsafe static std.allocator* ForwardAllocator([In][Out] std.allocator* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Zeroes the size and capacity words, like InitStringValue. The tag argument and _Val1 are
    /// ignored.
    /// </summary>
    internal unsafe static std._Compressed_pair* InitPair([In][Out] std._Compressed_pair* s, std._One_then_variadic_args_t __unnamed000, std.allocator* _Val1)
    {
        *(int*)((byte*)s + 16) = 0;
        *(int*)((byte*)s + 20) = 0;
        return s;
    }

    /// <summary>
    /// Empty body: destroying a char pointer needs no work.
    /// </summary>
    internal unsafe static void DestroyPointer([In][Out] std._Wrap_alloc* s, sbyte** _Ptr)
    {
    }

    internal unsafe static sbyte* Unfancy(sbyte* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Copies one 32-bit pointer word from _Ptr2 into _Ptr. A null _Ptr is skipped.
    /// </summary>
    internal unsafe static void ConstructPointer([In][Out] std._Wrap_alloc* s, sbyte** _Ptr, sbyte** _Ptr2)
    {
        if (_Ptr != null)
        {
            *(int*)_Ptr = *(int*)_Ptr2;
        }
    }

    /// <summary>
    /// Undoes AllocateBytes. Blocks of 4096 bytes or more were handed out 32-byte aligned, with the
    /// raw address stored in the 4 bytes just before them, so that address is recovered and checked
    /// before freeing.
    /// </summary>
    internal unsafe static void DeallocateBytes(sbyte* _Ptr, uint _Count)
    {
        if (4096u <= _Count)
        {
            // An aligned block always has its low 5 bits clear. Any other pointer is rejected
            // here.
            if (((nint)_Ptr & 0x1F) != 0)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // Reads back the raw block address that AllocateBytes stored just below the aligned
            // pointer.
            uint rawAddress = (uint)(*(int*)((byte*)_Ptr - 4));
            // The raw block has to start strictly below the aligned pointer, or the stored word is
            // not a valid back-pointer.
            if (rawAddress >= (ulong)(nint)_Ptr)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // AllocateBytes leaves a gap of 4 to 35 bytes. A raw address of 0x101C aligns to
            // 0x1020 (gap 4), and 0x101D aligns to 0x1040 (gap 35). Any gap outside that range did
            // not come from the aligned path.
            uint gap = (uint)((byte*)_Ptr - (nint)rawAddress);
            if (4u > gap)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            if (gap > 35u)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            _Ptr = (sbyte*)rawAddress;
        }
        // Small blocks are freed as given; large ones are freed by their recovered raw address.
        delete(_Ptr);
    }

    internal unsafe static sbyte* AllocateBytes(uint _Count, sbyte* __unnamed001, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation)
    {
        if (_Count == 0)
        {
            return null;
        }
        void* ptr;
        if (_Try_aligned_allocation && 4096u <= _Count)
        {
            // 35 extra bytes cover up to 31 bytes of padding to reach the next 32-byte boundary,
            // plus 4 bytes for the stored raw address.
            uint blockSize = _Count + 35u;
            // If adding 35 wraps past uint.MaxValue, the sum comes out no larger than _Count, and
            // _Xbad_alloc is called instead of allocating a block that is too small.
            if (blockSize <= _Count)
            {
                _Xbad_alloc();
            }
            uint rawAddress = (uint)@new(blockSize);
            if (rawAddress == 0)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // Rounds rawAddress + 35 down to a multiple of 32. A raw address of 0x1000 gives
            // 0x1020, and the raw address is then written at 0x101C, inside the block.
            ptr = (void*)((rawAddress + 35u) & 0xFFFFFFE0u);
            *(int*)((byte*)ptr - 4) = (int)rawAddress;
        }
        else
        {
            // Requests below 4096 bytes, or calls that do not ask for alignment, use the plain
            // allocation with no header.
            ptr = @new(_Count);
            if (ptr == null)
            {
                _invalid_parameter_noinfo_noreturn();
            }
        }
        return (sbyte*)ptr;
    }

    /// <summary>
    /// Zeroes the size and capacity words of a bare string value, leaving the buffer bytes
    /// untouched.
    /// </summary>
    internal unsafe static std._String_val* InitValue([In][Out] std._String_val* s)
    {
        *(int*)((byte*)s + 16) = 0;
        *(int*)((byte*)s + 20) = 0;
        return s;
    }

    [SpecialName]
    internal unsafe static std.dk* AssignEmptyPair([In][Out] std.dk* s, std.dk* A_0)
    {
        return s;
    }

    [SpecialName]
    internal unsafe static std.dm* AssignAllocatorPair([In][Out] std.dm* s, std.dm* A_0)
    {
        return s;
    }

    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    internal unsafe static std.allocator* ForwardAllocatorConst([In][Out] std.allocator* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Empty body: there is nothing to destroy for a char pointer slot.
    /// </summary>
    internal unsafe static void DestroyAllocatedPointer([In][Out] std.allocator* _Al, sbyte** _Ptr)
    {
    }

    internal unsafe static sbyte* UnfancyPointer(sbyte* _Val, std.bb __unnamed001)
    {
        // Returns _Val unchanged; the tag argument plays no part in the result.
        return _Val;
    }

    internal unsafe static sbyte** ForwardPointer(sbyte** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies the pointer word only when _Ptr is not null, like ConstructPointer.
    /// </summary>
    internal unsafe static void ConstructAllocatedPointer([In][Out] std.allocator* _Al, sbyte** _Ptr, sbyte** _Ptr2)
    {
        if (_Ptr != null)
        {
            *(int*)_Ptr = *(int*)_Ptr2;
        }
    }

    internal unsafe static void DestroyPointerWithAllocator([In][Out] std.allocator* s, sbyte** _Ptr)
    {
    }

    /// <summary>
    /// Same copy rule as ConstructPointer: null targets are skipped.
    /// </summary>
    internal unsafe static void ConstructPointerWithAllocator([In][Out] std.allocator* s, sbyte** _Ptr, sbyte** _Ptr2)
    {
        if (_Ptr != null)
        {
            *(int*)_Ptr = *(int*)_Ptr2;
        }
    }

    /// <summary>
    /// Placement form: returns _Where without allocating, so the caller constructs the object in
    /// memory it already owns.
    /// </summary>
    internal unsafe static void* @new(uint _Size, void* _Where)
    {
        return _Where;
    }

    internal unsafe static ATL.IAtlStringMgr* GetStringManager()
    {
        return AfxGetStringManager();
    }

    /// <summary>
    /// -2147024882 goes to AfxThrowMemoryException. Every other code goes directly to
    /// AfxThrowOleException.
    /// </summary>
    internal static void ThrowHResult(int hr)
    {
        if (hr == -2147024882)
        {
            AfxThrowMemoryException();
        }
        AfxThrowOleException(hr);
    }

    /// <summary>
    /// The copy is stored in self before it is checked, so self holds null if the throw happens. A
    /// null source gives a null copy without error. Only a non-null source paired with a null copy
    /// is raised, through ThrowHResult with -2147024882.
    /// </summary>
    [SpecialName]
    internal unsafe static ATL.CComBSTR* CopyBstr([In][Out] ATL.CComBSTR* self, ATL.CComBSTR* src)
    {
        char* copy = CopyBstrValue(src);
        *(int*)self = (int)copy;
        if (*(int*)src != 0 && copy == null)
        {
            ThrowHResult(-2147024882);
        }
        return self;
    }

    /// <summary>
    /// Copies by byte length rather than character count, so every byte of the source, including
    /// embedded zero characters, is kept. A null BSTR gives null.
    /// </summary>
    internal unsafe static char* CopyBstrValue([In][Out] ATL.CComBSTR* s)
    {
        uint bstr = (uint)(*(int*)s);
        if (bstr == 0)
        {
            return null;
        }
        return SysAllocStringByteLen(*(sbyte**)s, SysStringByteLen((char*)bstr));
    }

    /// <summary>
    /// True only for a null BSTR. A non-null BSTR of length 0 counts as not empty.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsBstrEmpty(ATL.CComBSTR* s)
    {
        return *(int*)s == 0;
    }

    /// <summary>
    /// The type word is zeroed first because VariantCopy clears the destination before copying.
    /// Zeroing it keeps that clear from acting on whatever bytes the memory held before.
    /// </summary>
    [SpecialName]
    internal unsafe static ATL.CComVariant* CopyVariant([In][Out] ATL.CComVariant* self, ATL.CComVariant* varSrc)
    {
        *(short*)self = 0;
        int hr = VariantCopy((tagVARIANT*)self, (tagVARIANT*)varSrc);
        // On failure, type 10 is written with hr at offset 8 before the throw, so self ends up
        // holding the failing code.
        if (hr < 0)
        {
            *(short*)self = 10;
            *(int*)((byte*)self + 8) = hr;
            ThrowHResult(hr);
        }
        return self;
    }

    /// <summary>
    /// Returns the HRESULT as is and leaves self unchanged by this method on failure.
    /// </summary>
    internal unsafe static int InternalCopyVariant([In][Out] ATL.CComVariant* self, tagVARIANT* pSrc)
    {
        return VariantCopy((tagVARIANT*)self, pSrc);
    }

    /// <summary>
    /// Like CopyVariant but without zeroing the type word first, so self must already hold a valid
    /// variant.
    /// </summary>
    internal unsafe static void InternalCopyVariantOrThrow([In][Out] ATL.CComVariant* self, tagVARIANT* pSrc)
    {
        int hr = VariantCopy((tagVARIANT*)self, pSrc);
        if (hr < 0)
        {
            *(short*)self = 10;
            *(int*)((byte*)self + 8) = hr;
            ThrowHResult(hr);
        }
    }

    /// <summary>
    /// Copies the single 64-bit value that makes up the span.
    /// </summary>
    [SpecialName]
    internal unsafe static ATL.CFileTimeSpan* CopyFileTimeSpan([In][Out] ATL.CFileTimeSpan* self, ATL.CFileTimeSpan* span)
    {
        *(long*)self = *(long*)span;
        return self;
    }

    internal static int _AfxInitManaged()
    {
        return 0;
    }

    /// <summary>
    /// Constructs a fresh CString at offset 20 of self and reads nothing from arSrc.
    /// </summary>
    [SpecialName]
    internal unsafe static CArchive* CopyArchive([In][Out] CArchive* self, CArchive* arSrc)
    {
        ConstructCString((ATL.CStringT*)((byte*)self + 20));
        return self;
    }

    /// <summary>
    /// Returns self unchanged; dcSrc is never read.
    /// </summary>
    [SpecialName]
    internal unsafe static CDumpContext* CopyDumpContext([In][Out] CDumpContext* self, CDumpContext* dcSrc)
    {
        return self;
    }

    /// <summary>
    /// Every ConstructTraceCategory method returns s as given and ignores pszCategoryName.
    /// </summary>
    internal unsafe static ATL.ie* ConstructTraceCategory1([In][Out] ATL.ie* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.ih* ConstructTraceCategory2([In][Out] ATL.ih* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.ij* ConstructTraceCategory3([In][Out] ATL.ij* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.il* ConstructTraceCategory4([In][Out] ATL.il* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.io* ConstructTraceCategory5([In][Out] ATL.io* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.iq* ConstructTraceCategory6([In][Out] ATL.iq* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.it* ConstructTraceCategory7([In][Out] ATL.it* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.iv* ConstructTraceCategory8([In][Out] ATL.iv* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.ix* ConstructTraceCategory9([In][Out] ATL.ix* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.iz* ConstructTraceCategory10([In][Out] ATL.iz* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jb* ConstructTraceCategory11([In][Out] ATL.jb* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jd* ConstructTraceCategory12([In][Out] ATL.jd* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jf* ConstructTraceCategory13([In][Out] ATL.jf* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jh* ConstructTraceCategory14([In][Out] ATL.jh* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jj* ConstructTraceCategory15([In][Out] ATL.jj* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jl* ConstructTraceCategory16([In][Out] ATL.jl* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jn* ConstructTraceCategory17([In][Out] ATL.jn* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jp* ConstructTraceCategory18([In][Out] ATL.jp* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jr* ConstructTraceCategory19([In][Out] ATL.jr* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jt* ConstructTraceCategory20([In][Out] ATL.jt* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jv* ConstructTraceCategory21([In][Out] ATL.jv* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jx* ConstructTraceCategory22([In][Out] ATL.jx* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    internal unsafe static ATL.jz* ConstructTraceCategory23([In][Out] ATL.jz* s, [In][Out] char* pszCategoryName)
    {
        return s;
    }

    /// <summary>
    /// Used when the cleanup after a load failure itself throws. Both the original and the nested
    /// exception travel inside the new one.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    /// <summary>
    /// Wraps only a message. The overload below also keeps the causing exception.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// InitializeUninitializer registers DomainUnload through this.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Reads the native GUID field by field: a 32-bit value, two 16-bit values, then 8 single
    /// bytes. The multi-byte fields are read in the machine's byte order.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Guid ToGuid(_GUID* guid)
    {
        byte* bytes = (byte*)guid;
        return new Guid(*(uint*)bytes, *(ushort*)(bytes + 4), *(ushort*)(bytes + 6), *(bytes + 8), *(bytes + 9), *(bytes + 10), *(bytes + 11), *(bytes + 12), *(bytes + 13), *(bytes + 14), *(bytes + 15));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        return __scrt_native_dllmain_reason > 1;
    }

    /// <summary>
    /// Returns 0 in every case.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ShouldInitialize()
    {
        // && binds tighter than ||. The result is true when per-process setup exists and has not
        // run. It is also true when native setup exists, has not run, and native startup is still
        // uninitialized.
        return HasPerProcess() && !initializedPerProcess || HasNative() && !initializedNative && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsStartupFlagSet()
    {
        return ty;
    }

    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUnloadStarted()
    {
        unloadStarted = 0;
    }

    internal static void ResetInitFlag()
    {
        initFlag = false;
    }

    /// <summary>
    /// The four stage reset methods each set one stage back to Progress.Queued; none of them
    /// touches the other stages.
    /// </summary>
    internal static void ResetStage4Progress()
    {
        initStage4Progress = Progress.Queued;
    }

    internal static void ResetStage3Progress()
    {
        initStage3Progress = Progress.Queued;
    }

    internal static void ResetStage1Progress()
    {
        initStage1Progress = Progress.Queued;
    }

    internal static void ResetStage2Progress()
    {
        initStage2Progress = Progress.Queued;
    }

    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultDomain(LanguageSupport* self)
    {
        // Set before EnterDefaultDomain runs, so a failure there reports this message.
        SetErrorMessage((StringHandle*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        EnterDefaultDomain();
    }

    /// <summary>
    /// The message is set before registering, as in InitializeDefaultDomain, so a failed
    /// registration reports it.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void InitializeUninitializer(LanguageSupport* self)
    {
        SetErrorMessage((StringHandle*)self, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(DomainUnload);
    }

    /// <summary>
    /// Runs the app-domain exit callbacks. DomainUnload and Cleanup both call this before they may
    /// uninitialize the default domain.
    /// </summary>
    [SecurityCritical]
    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Process exit hook. It runs the native exit callbacks, and calls _cexit only if
    /// initializedNativeFromCctor was set. It then resets the native startup state to
    /// uninitialized so a later reload can initialize again.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int ExitCallback(void* cookie)
    {
        _exit_callback();
        // initializedPerProcess is cleared every time, unlike the native state handled below.
        initializedPerProcess = false;
        if (initializedNativeFromCctor)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            initializedNativeFromCctor = false;
        }
        initializedNative = false;
        return 0;
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void DomainUnload(object sender, EventArgs e)
    {
        // Nothing happens before initialization. The exchange lets only the first unload event
        // through, even when several arrive.
        if (!(initialized == 0) && Interlocked.Exchange(ref unloadStarted, 1) == 0)
        {
            // allocatedModules counts live initializations. The last one to go, reaching 0, also runs
            // UninitializeDefaultDomain after the app-domain exit callbacks.
            bool lastModule = Interlocked.Decrement(ref allocatedModules) == 0;
            RunAppExitCallbacks();
            if (lastModule)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Undoes the allocatedModules increment made by InitializeLanguageSupport. Any exception
    /// raised here is wrapped together with innerException, so the original load failure is not
    /// lost.
    /// </summary>
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal unsafe static void Cleanup(LanguageSupport* self, Exception innerException)
    {
        try
        {
            bool lastModule = Interlocked.Decrement(ref allocatedModules) == 0;
            RunAppExitCallbacks();
            if (lastModule)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the error-message handle. This must run before any SetErrorMessage call on the
    /// same object.
    /// </summary>
    [SecurityCritical]
    internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* self)
    {
        AllocErrorMessage((StringHandle*)self);
        return self;
    }

    /// <summary>
    /// Frees the error-message handle made by ConstructLanguageSupport.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void DestroyLanguageSupport(LanguageSupport* self)
    {
        FreeErrorMessage((StringHandle*)self);
    }

    /// <summary>
    /// Counts this module as loaded, then runs InitializeModule. On failure it rolls the count back
    /// through Cleanup and raises ModuleLoadException with the error message current at that
    /// moment.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void InitializeLanguageSupport(LanguageSupport* self)
    {
        bool counted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // This generic text stands unless a later step sets a more specific message before
            // failing.
            SetErrorMessage((StringHandle*)self, "The C++ module failed to load.\n");
            // The Increment of allocatedModules sits in a finally under a constrained region, so it
            // cannot be cut off by a thread abort. counted then reliably records whether Cleanup has
            // to decrement it again.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref allocatedModules);
                counted = true;
            }
            InitializeModule(self);
        }
        catch (Exception innerException)
        {
            if (counted)
            {
                Cleanup(self, innerException);
            }
            // GetErrorMessage is read after Cleanup, so the reported text is the last one set
            // before the failure.
            ThrowModuleLoadException(GetErrorMessage((StringHandle*)self), innerException);
        }
        catch
        {
            if (counted)
            {
                Cleanup(self, null);
            }
            ThrowModuleLoadException(GetErrorMessage((StringHandle*)self), null);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static string GetErrorMessage(StringHandle* s)
    {
        // The error message is kept behind a GCHandle in the first 4 bytes of StringHandle, the same
        // layout as the collector handle.
        return (string)((GCHandle)new IntPtr((void*)(*(uint*)s))).Target;
    }

    /// <summary>
    /// Changes the target of the existing handle, so AllocErrorMessage must have run first. Returns
    /// s.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static StringHandle* SetErrorMessage(StringHandle* s, string value)
    {
        GCHandle handle = (GCHandle)new IntPtr((void*)(*(uint*)s));
        handle.Target = value;
        return s;
    }

    /// <summary>
    /// Frees the handle and zeroes the word, so the freed handle value is not kept.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeErrorMessage(StringHandle* s)
    {
        ((GCHandle)new IntPtr((void*)(*(uint*)s))).Free();
        *(int*)s = 0;
    }

    /// <summary>
    /// Allocates a GCHandle with no target and stores it in the first 4 bytes of s.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static StringHandle* AllocErrorMessage(StringHandle* s)
    {
        *(int*)s = (int)(IntPtr)GCHandle.Alloc(null);
        return s;
    }

    /// <summary>
    /// Converts count to unsigned and passes everything to the overload that takes a uint count.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal unsafe static void __ehvec_dtor(void* ptr, uint size, int count, delegate*<void*, void> destructor)
    {
        __ehvec_dtor(ptr, size, (uint)count, destructor);
    }

    /// <summary>
    /// Returns the GCHandle rebuilt from lockHandle as a boxed value, or null when lockHandle is
    /// null.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        }
        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void SetLockObject(object value)
    {
        // The raw handle is cleared before StoreLockObject stores the new object, so GetLockHandle
        // never returns a handle to a stale object.
        lockHandle = null;
        StoreLockObject(value);
    }

    /// <summary>
    /// True whenever GetLockObject returns an object.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasLockObject()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// Creates the lock object on first use and restarts the count at 0 before counting this
    /// reference, so the first call leaves lockRefCount at 1.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockRef()
    {
        if (!HasLockObject())
        {
            SetLockObject(new object());
            lockRefCount = 0;
        }
        lockRefCount++;
    }

    /// <summary>
    /// Destroys the lock object once the last reference is released, that is, when the count
    /// reaches 0.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLockRef()
    {
        lockRefCount--;
        if (lockRefCount == 0)
        {
            DestroyLockObject();
        }
    }

    /// <summary>
    /// Takes the monitor on the current lock object. TryEnterLock is the variant that checks the
    /// object exists first.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Returns false without locking when no lock object exists. Otherwise it blocks until the
    /// monitor is acquired and returns true.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool result = false;
        if (HasLockObject())
        {
            EnterLock();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Releases the monitor only when a lock object exists, and reports whether it did.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool result = false;
        if (HasLockObject())
        {
            ExitLock();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Adds a reference, creating the lock object if needed, and reports whether an object now
    /// exists. The two table initializers build their tables only when this is true.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        AddLockRef();
        return HasLockObject();
    }

    /// <summary>
    /// Drops one reference. The last one destroys the lock object.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void CleanupLock()
    {
        ReleaseLockRef();
    }

    /// <summary>
    /// Appends func to an exit table whose begin and end pointers are stored encoded and whose
    /// capacity in entries is *__pexit_list_size. Returns 0 once func is stored. Returns -1 for a
    /// null func, a missing lock object, or an out-of-memory failure that even the small growth
    /// step could not avoid.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
    {
        delegate*<void> registered = null;
        if (func == null)
        {
            return -1;
        }
        // Every table read and write happens while the module lock is held, so concurrent
        // registrations cannot interleave their pointer updates.
        if (TryEnterLock())
        {
            try
            {
                try
                {
                    delegate*<void>* begin = (delegate*<void>*)DecodePointer(*(void**)__ponexitbegin_e);
                    delegate*<void>* end = (delegate*<void>*)DecodePointer(*(void**)__ponexitend_e);
                    // usedBytes is the used part of the table in bytes. Each entry is a 4-byte pointer,
                    // so usedBytes >> 2 is the entry count.
                    int usedBytes = (int)((byte*)end - (byte*)begin);
                    // Growth happens when the entry count reaches capacity. With capacity 32 and
                    // usedBytes 128 the count is 32, and 31 < 32 triggers growth. With 31 entries,
                    // 31 < 31 is false and the entry fits.
                    if ((uint)(*(int*)__pexit_list_size - 1) < (uint)(usedBytes >> 2))
                    {
                        try
                        {
                            // Growth first tries to add min(capacity*4 bytes, 2048 bytes). With 32
                            // entries, listBytes is 128 and the new block is 256 bytes. The entry count
                            // then grows by min(capacity, 512), so 32 becomes 64.
                            uint listBytes = (uint)(*(int*)__pexit_list_size * 4);
                            uint growBytes;
                            if (listBytes < 2048)
                            {
                                growBytes = listBytes;
                            }
                            else
                            {
                                growBytes = 2048u;
                            }
                            // With 1024 entries, listBytes is 4096 and growBytes caps at 2048, so
                            // the block becomes 6144 bytes. The entry count then grows by 512 to
                            // 1536, which equals 6144 / 4.
                            void* newBlock = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(listBytes + growBytes))).ToPointer();
                            // The end pointer is rebuilt from the byte offset usedBytes. ReAllocHGlobal
                            // may move the block, and after that the old pointers are invalid.
                            end = (delegate*<void>*)((byte*)newBlock + usedBytes);
                            begin = (delegate*<void>*)newBlock;
                            uint listSize = (uint)(*(int*)__pexit_list_size);
                            uint growEntries;
                            if (512 < listSize)
                            {
                                growEntries = 512u;
                            }
                            else
                            {
                                growEntries = listSize;
                            }
                            *(int*)__pexit_list_size = (int)(listSize + growEntries);
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the large growth fails, this falls back to growing by exactly 4
                            // entries, which is 16 bytes. The size in bytes is (capacity+4)*4,
                            // written here as capacity*4 + 16. This matches the entry count only if
                            // pointers take 4 bytes and the capacity fields agree.
                            void* newBlock = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr(*(int*)__pexit_list_size * 4 + 16)).ToPointer();
                            // Same rebasing as above, but it uses the pre-move offset (end -
                            // begin), because usedBytes is still that value.
                            end = (delegate*<void>*)((byte*)newBlock + ((byte*)end - (byte*)begin));
                            begin = (delegate*<void>*)newBlock;
                            *(int*)__pexit_list_size += 4;
                        }
                    }
                    *end = func;
                    end = (delegate*<void>*)((byte*)end + 4);
                    // registered is set only after the store, so the return value shows whether
                    // func reached the table. Both pointers are written back encoded, begin
                    // included, because growth may have moved the block.
                    registered = func;
                    *__ponexitbegin_e = (delegate*<void>*)EncodePointer(begin);
                    *__ponexitend_e = (delegate*<void>*)EncodePointer(end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                TryExitLock();
            }
            if (registered != null)
            {
                return 0;
            }
        }
        return -1;
    }

    /// <summary>
    /// Allocates a 128-byte table, room for 32 four-byte entries, and stores begin and end encoded
    /// and equal, meaning empty. Returns 1 only when InitializeLock succeeds, and 0 otherwise.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        int num = 0;
        if (InitializeLock())
        {
            __onexitbegin_m = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            num = 1;
        }
        return num;
    }

    /// <summary>
    /// Same setup for the app-domain table. It returns 1 even when InitializeLock fails and no
    /// table is built.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        if (InitializeLock())
        {
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Uses the module that defines ThisModule to find this module's handle.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer value as a metadata method token, resolves it within this module, and
    /// returns that method's native entry point.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }
}
