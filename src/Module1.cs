/*
 * Writes and reads a binary stream of records, each an int index and two floats, in blocks checked
 * by a 16-bit CRC. It also keeps the startup and shutdown bookkeeping for the application domains
 * that load the module. A stream coder holds a file, a block handler pointing at a control record
 * with the file name and counters, and an r_block whose buffer fills to the control's capacity
 * before it is flushed. Native objects are raw @new memory addressed by byte offsets. Initialize
 * counts each loading domain, and DomainUnload or Cleanup later run the encoded exit lists, the
 * process list only for the last domain.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using CrtImplementationDetails;

/// <summary>
/// Sequential 16-byte layout that ToGuid reads by offset: Data1 at 0, Data2 at 4, Data3 at 6 and
/// the eight Data4 bytes at 8 to 15.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public fixed byte Data4[8];
}

/// <summary>
/// Mirrors the C runtime's stream structure; the code here only passes pointers to it between
/// fopen, fread, fwrite and fclose and never reads its fields.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _iobuf
{
    public sbyte* _ptr;
    public int _cnt;
    public sbyte* _base;
    public int _flag;
    public int _file;
    public int _charbuf;
    public int _bufsiz;
    public sbyte* _tmpfname;
}

/// <summary>
/// Chained exception record: ExceptionRecord points at a nested record, and up to 15 parameter
/// slots follow NumberParameters.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _EXCEPTION_RECORD
{
    public int ExceptionCode;
    public int ExceptionFlags;
    public _EXCEPTION_RECORD* ExceptionRecord;
    public void* ExceptionAddress;
    public int NumberParameters;
    public fixed int ExceptionInformation[15];
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _EXCEPTION_POINTERS
{
    public _EXCEPTION_RECORD* ExceptionRecord;
    public _CONTEXT* ContextRecord;
}

/// <summary>
/// Declared without fields, so it is usable only through the pointer held in _EXCEPTION_POINTERS.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct _CONTEXT
{
}

/// <summary>
/// Only one state exists; NeedsInitialization compares against it and DefaultDomainExitCallback
/// sets it back to it.
/// </summary>
internal enum __enative_startup_state
{
    __uninitialized
}



internal unsafe partial class Module1
{
    /// <summary>
    /// Reverses EncodePointer; RunExitList uses it to recover the real bounds of an exit table
    /// stored encoded by _initatexit_m or _initatexit_app_domain.
    /// </summary>
    [DllImport("KERNEL32.dll")]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* DecodePointer(void* Ptr);

    [DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* _encoded_null();

    /// <summary>
    /// Encodes the exit table addresses before they go into the static begin and end fields.
    /// </summary>
    [DllImport("KERNEL32.dll")]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* EncodePointer(void* Ptr);

    /// <summary>
    /// Set to 1 by the first DomainUnload through Interlocked.Exchange, so later unload events in
    /// the same domain do nothing until ResetUninitializeStarted clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitializeStarted;

    [FixedAddressValueType]
    internal static Progress.State vtablesProgress;

    [FixedAddressValueType]
    internal static bool defaultDomainFlag;

    [FixedAddressValueType]
    internal static Progress.State nativeProgress;

    /// <summary>
    /// Set to 1 only at the end of RunInitializers; DomainUnload does nothing while it is 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int isInitialized;

    [FixedAddressValueType]
    internal static Progress.State perProcessProgress;

    [FixedAddressValueType]
    internal static Progress.State perAppDomainProgress;

    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Begin and end of the per-domain exit table, both stored encoded; equal ends mean an empty
    /// table, and a null begin means no table.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// GCHandle, in IntPtr form, for the object that marks the domain as acquired; null when no
    /// domain reference is held.
    /// </summary>
    [FixedAddressValueType]
    internal static void* domainHandleCookie;

    /// <summary>
    /// Number of AcquireDomain calls not yet matched by ReleaseDomain; reaching 0 frees
    /// domainHandleCookie.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainRefCount;

    internal static bool perProcessInitialized;

    internal static bool initializedFlag;

    internal static bool nativeInitialized;

    /// <summary>
    /// Raised once per Initialize that gets past its increment, and lowered by DomainUnload or
    /// Cleanup; the call that brings it to 0 runs the process-wide exit callback.
    /// </summary>
    internal static int loadedDomainCount;

    /// <summary>
    /// Guards the _cexit call in DefaultDomainExitCallback, which clears it after tearing the
    /// runtime down.
    /// </summary>
    internal static bool runtimeStarted;

    /// <summary>
    /// UInt32.MaxValue means no reason has been recorded; IsSafeForManagedCode returns true for
    /// that value.
    /// </summary>
    internal static uint __native_dllmain_reason = UInt32.MaxValue;

    /// <summary>
    /// While this stays at UInt32.MaxValue, IsSafeForManagedCode decides by __native_dllmain_reason
    /// alone.
    /// </summary>
    internal static uint __native_vcclrit_reason = UInt32.MaxValue;

    internal static __enative_startup_state __native_startup_state;

    /// <summary>
    /// Encoded begin of the process-wide exit table that _exit_callback runs; null when no table
    /// exists.
    /// </summary>
    internal static delegate*<void>* __onexitbegin_m;

    internal static delegate*<void>* __onexitend_m;

    /// <summary>
    /// Entry capacity recorded with the process table; set to 32 on creation and to 0 after the
    /// table is run.
    /// </summary>
    internal static uint __exit_list_size;

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fclose(_iobuf* stream);

    /// <summary>
    /// Returns null when the file can't be opened; StreamCoderOpenFile turns that into -1.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern _iobuf* fopen(sbyte* fileName, sbyte* mode);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern _iobuf* __iob_func();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint wcstombs(sbyte* target, char* source, uint count);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxDetectRethrow(void* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* pointer);

    /// <summary>
    /// Raw allocation with no zeroing, which is why each Init method writes every field it relies
    /// on.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* @new(uint size);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int atoi(sbyte* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* fgets(sbyte* p0, int p1, _iobuf* p2);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int feof(_iobuf* p0);

    /// <summary>
    /// Returns the number of whole items written; the stream writers here don't check it.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint fwrite(void* buffer, uint size, uint count, _iobuf* stream);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fputc(int p0, _iobuf* p1);

    /// <summary>
    /// Returns the number of whole items read; StreamCoderOpenRead compares it with the count it
    /// asked for to detect a short file.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint fread(void* buffer, uint size, uint count, _iobuf* stream);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int fgetc(_iobuf* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* _getFiberPtrId();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

}


internal unsafe partial class Module1
{
    /// <summary>
    /// Bitwise MSB-first CRC over count bytes, continuing from crc: each byte is XORed into the
    /// high 8 bits and shifted out over eight steps, XORing in 4129 whenever the top bit leaves.
    /// With count 0 it returns crc unchanged. Example: the single byte 1 from crc 0 gives 0x0100,
    /// seven plain shifts reach 0x8000, and the eighth drops that bit and leaves 4129.
    /// StreamCoderWriteBlock and StreamCoderOpenRead both call it with seed 0 over a block's record
    /// bytes.
    /// </summary>
    internal static ushort Crc16(void* data, int count, ushort crc)
    {
        sbyte* current = (sbyte*)data;
        if (count != 0)
        {
            do
            {
                ushort value;
                int bit;
                count--;
                bit = 8;
                // The sbyte widens with sign extension, but truncating to ushort after the shift
                // keeps only the byte's own eight bits in the high half, so bytes above 127 give
                // the same value as unsigned ones.
                value = (ushort)(((ushort)(*current) << 8) ^ crc);
                do
                {
                    bit--;
                    if ((value & 32768) != 0)
                    {
                        // Truncation to ushort discards the bit shifted out of the top.
                        value = (ushort)((value << 1) ^ 4129);
                    }
                    else
                    {
                        value = (ushort)(value << 1);
                    }
                }
                while (bit != 0);
                crc = value;
                current++;
            }
            while (count != 0);
        }
        return crc;
    }

    /// <summary>
    /// Same MSB-first scheme as Crc16 but 32 bits wide, always seeded with 0 and XORing 79764919
    /// when the top bit leaves; count 0 returns 0. Example: byte 1 gives 0x01000000, seven shifts
    /// reach 0x80000000, and the eighth overflows to 0 and leaves 79764919.
    /// </summary>
    internal static uint Crc32(void* data, int count)
    {
        sbyte* current = (sbyte*)data;
        uint value;
        int bit;
        uint crc;
        crc = 0u;
        if (count != 0)
        {
            do
            {
                count--;
                bit = 8;
                // Shifting the sign-extended byte left by 24 pushes every extension bit out, so
                // only its eight bits land in the top byte.
                value = (uint)(*current << 24) ^ crc;
                do
                {
                    bit--;
                    if ((value & 2147483648u) != 0u)
                    {
                        value = (value << 1) ^ 79764919u;
                    }
                    else
                    {
                        // Same as a left shift by one; the top bit is clear here, so nothing is
                        // lost.
                        value *= 2u;
                    }
                }
                while (bit != 0);
                crc = value;
                current++;
            }
            while (count != 0);
        }
        return crc;
    }

    /// <summary>
    /// Zeroes the record count at offset 0, the field at 4 and the record buffer pointer at 12;
    /// StreamCoderOpenFile then fills offset 12 with the buffer.
    /// </summary>
    internal static StreamCoder.r_block* RBlockInit(StreamCoder.r_block* block)
    {
        *(int*)((nint)block + 12) = 0;
        *(int*)block = 0;
        *(int*)((nint)block + 4) = 0;
        return block;
    }

    /// <summary>
    /// Frees only the record buffer at offset 12 and leaves the pointer set, so the block itself is
    /// deleted right after, as StreamCoderClear does.
    /// </summary>
    internal static void RBlockRelease(StreamCoder.r_block* block)
    {
        uint buffer = (uint)(*(int*)((nint)block + 12));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
    }

    /// <summary>
    /// Zeroes the fields at 0, 4 and 8 and the four buffer pointers at 20 to 32 that BBlockRelease
    /// frees.
    /// </summary>
    internal static StreamCoder.b_block* BBlockInit(StreamCoder.b_block* block)
    {
        *(int*)((nint)block + 4) = 0;
        *(int*)((nint)block + 8) = 0;
        *(int*)block = 0;
        *(int*)((nint)block + 20) = 0;
        *(int*)((nint)block + 24) = 0;
        *(int*)((nint)block + 28) = 0;
        *(int*)((nint)block + 32) = 0;
        return block;
    }

    /// <summary>
    /// Frees each non-zero buffer at 20, 24, 28 and 32 without clearing the fields; in
    /// StreamCoderClear the block is deleted right after, so they are not read again.
    /// </summary>
    internal static void BBlockRelease(StreamCoder.b_block* block)
    {
        uint buffer = (uint)(*(int*)((nint)block + 20));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)block + 24));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)block + 28));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)block + 32));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
    }

    /// <summary>
    /// Frees the node's data at offset 40, then deletes the whole chain through the next pointer at
    /// 20 by recursing with flags 1, so every following node is freed as well; bit 0 of flags
    /// decides whether this node itself is freed. A chain of three called with flags 0 frees all
    /// three data buffers and the second and third nodes, leaving the first node's memory to its
    /// owner. The returned pointer is the argument, freed or not.
    /// </summary>
    internal static void* KnotenDelete(StreamCoder.wh_knoten* node, uint flags)
    {
        uint data = (uint)(*(int*)((nint)node + 40));
        if (data != 0u)
        {
            Module1.delete((void*)data);
        }
        uint next = (uint)(*(int*)((nint)node + 20));
        if (next != 0u)
        {
            Module1.KnotenDelete((StreamCoder.wh_knoten*)next, 1u);
        }
        if ((flags & 1u) != 0u)
        {
            Module1.delete(node);
        }
        return node;
    }

    /// <summary>
    /// Zeroes the eight buffer pointers Coder2DClear frees, the node root at 56, the flag at 80 and
    /// the size fields, so Clear can run on a fresh coder without freeing anything.
    /// </summary>
    internal static StreamCoder.wh_2D_coder* Coder2DInit(StreamCoder.wh_2D_coder* coder)
    {
        *(int*)((nint)coder + 56) = 0;
        *(int*)((nint)coder + 40) = 0;
        *(int*)((nint)coder + 36) = 0;
        *(int*)((nint)coder + 24) = 0;
        *(int*)((nint)coder + 12) = 0;
        *(int*)((nint)coder + 8) = 0;
        *(int*)((nint)coder + 4) = 0;
        *(int*)coder = 0;
        *(int*)((nint)coder + 28) = 0;
        *(int*)((nint)coder + 32) = 0;
        *(int*)((nint)coder + 60) = 0;
        *(int*)((nint)coder + 64) = 0;
        *(int*)((nint)coder + 68) = 0;
        *(int*)((nint)coder + 76) = 0;
        *(int*)((nint)coder + 72) = 0;
        *(int*)((nint)coder + 84) = 0;
        *(int*)((nint)coder + 88) = 0;
        *(int*)((nint)coder + 92) = 0;
        *(int*)((nint)coder + 80) = 0;
        return coder;
    }

    /// <summary>
    /// Does no more than Clear; the caller deletes the coder memory afterwards, as
    /// StreamCoderDestroy does.
    /// </summary>
    internal static void Coder2DDestroy(StreamCoder.wh_2D_coder* coder)
    {
        Module1.Coder2DClear(coder);
    }

    /// <summary>
    /// Resets the field at offset 80 to 0; Coder2DClear calls it only when that field is set.
    /// </summary>
    internal static void jj(StreamCoder.wh_2D_coder* coder)
    {
        *(int*)((nint)coder + 80) = 0;
    }

    /// <summary>
    /// Frees the eight buffers and the node chain rooted at 56, then resets the size fields. Each
    /// freed pointer is set to 0 afterwards, so a second Clear frees nothing.
    /// </summary>
    internal static void Coder2DClear(StreamCoder.wh_2D_coder* coder)
    {
        uint buffer = (uint)(*(int*)((nint)coder + 60));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)coder + 64));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)coder + 68));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)coder + 76));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)coder + 72));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)coder + 88));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)coder + 92));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)coder + 84));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        *(int*)((nint)coder + 60) = 0;
        *(int*)((nint)coder + 64) = 0;
        *(int*)((nint)coder + 68) = 0;
        *(int*)((nint)coder + 76) = 0;
        *(int*)((nint)coder + 72) = 0;
        // The root goes the same way as KnotenDelete(root, 1): its data, then the rest of the
        // chain, then the node itself.
        uint rootAddress = (uint)(*(int*)((nint)coder + 56));
        if (rootAddress != 0u)
        {
            StreamCoder.wh_knoten* root = (StreamCoder.wh_knoten*)rootAddress;
            uint rootData = (uint)(*(int*)((nint)root + 40));
            if (rootData != 0u)
            {
                Module1.delete((void*)rootData);
            }
            uint rootNext = (uint)(*(int*)((nint)root + 20));
            if (rootNext != 0u)
            {
                Module1.KnotenDelete((StreamCoder.wh_knoten*)rootNext, 1u);
            }
            Module1.delete(root);
            *(int*)((nint)coder + 56) = 0;
        }
        if (*(int*)((nint)coder + 80) != 0)
        {
            Module1.jj(coder);
        }
        *(int*)((nint)coder + 48) = 0;
        *(int*)((nint)coder + 28) = 0;
        *(int*)((nint)coder + 36) = 0;
        *(int*)((nint)coder + 24) = 0;
        *(int*)((nint)coder + 12) = 0;
        *(int*)((nint)coder + 8) = 0;
        *(int*)((nint)coder + 4) = 0;
        *(int*)coder = 0;
        *(int*)((nint)coder + 92) = 0;
        *(int*)((nint)coder + 88) = 0;
        *(int*)((nint)coder + 84) = 0;
    }

    /// <summary>
    /// Maps an index in coarse-to-fine order to a position. scale is 1 shifted by the level count
    /// at offset 20, and the coarsest level holds (offset 12) / scale entries spaced scale apart;
    /// each later level doubles the count and halves the step. Example with length 16 and level
    /// count 2: scale 4, levelSize 4; index 2 gives 8; index 5 becomes 1 at step 2 and gives 6;
    /// index 9 becomes 5, then 1 at step 1, and gives 3. Indices 0 to 15 reach positions 0 to 15
    /// once each.
    /// </summary>
    internal static int Coder2DPosition(StreamCoder.wh_2D_coder* coder, int index)
    {
        int levelSize, step;
        int scale = 1 << *(int*)((nint)coder + 20);
        step = scale;
        levelSize = *(int*)((nint)coder + 12) / scale;
        if (index < levelSize)
        {
            return step * index;
        }
        index -= levelSize;
        // Past the first level, positions already reached at a coarser step are skipped, which is
        // why the result below is an odd multiple of step.
        step >>= 1;
        if (index >= levelSize)
        {
            do
            {
                index -= levelSize;
                step >>= 1;
                levelSize *= 2;
            }
            while (index >= levelSize);
        }
        return ((index * 2) + 1) * step;
    }

    /// <summary>
    /// The handler holds only a ctrl pointer at offset 0; Init clears it until BlockHandlerSetCtrl
    /// stores one.
    /// </summary>
    internal static StreamCoder.wh_blockhandler* BlockHandlerInit(StreamCoder.wh_blockhandler* handler)
    {
        *(int*)handler = 0;
        return handler;
    }

    /// <summary>
    /// Frees nothing, so the ctrl the handler points to is not released with it.
    /// </summary>
    internal static void BlockHandlerDestroy(StreamCoder.wh_blockhandler* handler)
    {
    }

    /// <summary>
    /// Stores the pointer as a 32-bit int at offset 0 and always returns 0.
    /// </summary>
    internal static int BlockHandlerSetCtrl(StreamCoder.wh_blockhandler* handler, StreamCoder.wh_ctrl* ctrl)
    {
        *(int*)handler = (int)ctrl;
        return 0;
    }

    /// <summary>
    /// Sets ND, NV, the heap pointers at 1548 and 1604 and the other counters to 0, the block
    /// capacity at 1580 to 250, DT at 1584 to 1.0, 1588 and 1592 to 0, 1596 to positive infinity
    /// and 1600 to 1.
    /// </summary>
    internal static StreamCoder.wh_ctrl* CtrlInit(StreamCoder.wh_ctrl* ctrl)
    {
        *(int*)((nint)ctrl + 1552) = 0;
        *(int*)((nint)ctrl + 1556) = 0;
        *(int*)((nint)ctrl + 1560) = 0;
        *(int*)((nint)ctrl + 1564) = 0;
        *(int*)((nint)ctrl + 1604) = 0;
        *(int*)((nint)ctrl + 1568) = 0;
        *(int*)((nint)ctrl + 1572) = 0;
        *(int*)((nint)ctrl + 1580) = 250;
        // The loop walks cursor from offset 511 down to 257 and clears six bytes per step at
        // stride 257, so it zeroes bytes 0 to 254 of six 257-byte slots starting at 0, 257, 514,
        // 771, 1028 and 1285. Slot 0 is the file name StreamCoderOpenFile passes to fopen.
        StreamCoder.wh_ctrl* cursor = (StreamCoder.wh_ctrl*)((nint)ctrl + 512);
        uint remaining = 255u;
        do
        {
            cursor = (StreamCoder.wh_ctrl*)((nint)cursor - 1);
            *(sbyte*)((nint)cursor - 257) = 0;
            *(sbyte*)cursor = 0;
            *(sbyte*)((nint)cursor + 257) = 0;
            *(sbyte*)((nint)cursor + 514) = 0;
            *(sbyte*)((nint)cursor + 771) = 0;
            *(sbyte*)((nint)cursor + 1028) = 0;
            remaining--;
        }
        while (remaining > 0u);
        *(int*)((nint)ctrl + 1548) = 0;
        *(int*)((nint)ctrl + 1544) = 0;
        *(float*)((nint)ctrl + 1584) = 1.0f;
        *(float*)((nint)ctrl + 1588) = 0.0f;
        *(float*)((nint)ctrl + 1592) = 0.0f;
        *(float*)((nint)ctrl + 1596) = float.PositiveInfinity;
        *(int*)((nint)ctrl + 1600) = 1;
        return ctrl;
    }

    /// <summary>
    /// Frees the heap buffers at 1604 and 1548 if set, leaving both fields as they are.
    /// </summary>
    internal static void CtrlRelease(StreamCoder.wh_ctrl* ctrl)
    {
        uint buffer = (uint)(*(int*)((nint)ctrl + 1604));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        buffer = (uint)(*(int*)((nint)ctrl + 1548));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
    }

    /// <summary>
    /// Clears the 2D coder pointer at 4, block handler at 8, both r_blocks at 16 and 20, the
    /// b_block at 24, the buffer at 28, the mode byte at 36 and the file at 40.
    /// </summary>
    internal static StreamCoder.wh_streamcoder* StreamCoderInit(StreamCoder.wh_streamcoder* coder)
    {
        *(int*)((nint)coder + 28) = 0;
        *(int*)((nint)coder + 20) = 0;
        *(int*)((nint)coder + 16) = 0;
        *(int*)((nint)coder + 24) = 0;
        *(sbyte*)((nint)coder + 36) = 0;
        *(int*)((nint)coder + 4) = 0;
        *(int*)((nint)coder + 8) = 0;
        *(int*)((nint)coder + 40) = 0;
        return coder;
    }

    /// <summary>
    /// Releases what the coder owns: blocks and buffers through StreamCoderClear, then the open
    /// file, the block handler and the 2D coder; the ctrl behind the handler is not freed here.
    /// </summary>
    internal static void StreamCoderDestroy(StreamCoder.wh_streamcoder* coder)
    {
        Module1.StreamCoderClear(coder);
        uint file = (uint)(*(int*)((nint)coder + 40));
        if (file != 0u)
        {
            Module1.fclose((_iobuf*)file);
        }
        uint handlerAddress = (uint)(*(int*)((nint)coder + 8));
        if (handlerAddress != 0u)
        {
            StreamCoder.wh_blockhandler* handler = (StreamCoder.wh_blockhandler*)handlerAddress;
            Module1.BlockHandlerDestroy(handler);
            Module1.delete(handler);
        }
        uint coder2DAddress = (uint)(*(int*)((nint)coder + 4));
        if (coder2DAddress != 0u)
        {
            StreamCoder.wh_2D_coder* coder2D = (StreamCoder.wh_2D_coder*)coder2DAddress;
            Module1.Coder2DDestroy(coder2D);
            Module1.delete(coder2D);
        }
    }

    /// <summary>
    /// Frees the buffer at 28, both r_blocks with their record buffers and the b_block, then zeroes
    /// those pointers and the mode byte at 36; with the mode cleared, StreamCoderAddData returns -1
    /// until a stream is opened for writing again.
    /// </summary>
    internal static void StreamCoderClear(StreamCoder.wh_streamcoder* coder)
    {
        uint buffer = (uint)(*(int*)((nint)coder + 28));
        if (buffer != 0u)
        {
            Module1.delete((void*)buffer);
        }
        uint secondBlockAddress = (uint)(*(int*)((nint)coder + 20));
        if (secondBlockAddress != 0u)
        {
            StreamCoder.r_block* secondBlock = (StreamCoder.r_block*)secondBlockAddress;
            Module1.RBlockRelease(secondBlock);
            Module1.delete(secondBlock);
        }
        uint firstBlockAddress = (uint)(*(int*)((nint)coder + 16));
        if (firstBlockAddress != 0u)
        {
            StreamCoder.r_block* firstBlock = (StreamCoder.r_block*)firstBlockAddress;
            Module1.RBlockRelease(firstBlock);
            Module1.delete(firstBlock);
        }
        uint bBlockAddress = (uint)(*(int*)((nint)coder + 24));
        if (bBlockAddress != 0u)
        {
            StreamCoder.b_block* bBlock = (StreamCoder.b_block*)bBlockAddress;
            Module1.BBlockRelease(bBlock);
            Module1.delete(bBlock);
        }
        *(int*)((nint)coder + 24) = 0;
        *(int*)((nint)coder + 16) = 0;
        *(int*)((nint)coder + 20) = 0;
        *(int*)((nint)coder + 28) = 0;
        *(sbyte*)((nint)coder + 36) = 0;
    }

    /// <summary>
    /// Zeroing offset 40 after fclose makes a second call, and the fclose in StreamCoderDestroy,
    /// skip the closed file; it always returns 0.
    /// </summary>
    internal static int StreamCoderCloseFile(StreamCoder.wh_streamcoder* coder)
    {
        uint file = (uint)(*(int*)((nint)coder + 40));
        if (file != 0u)
        {
            Module1.fclose((_iobuf*)file);
            *(int*)((nint)coder + 40) = 0;
        }
        return 0;
    }

    /// <summary>
    /// The first r_block at offset 16 is the one every stream method uses; it is null until
    /// StreamCoderOpenFile creates it.
    /// </summary>
    internal static StreamCoder.r_block* StreamCoderGetRBlock(StreamCoder.wh_streamcoder* coder)
    {
        return (StreamCoder.r_block*)(*(int*)((nint)coder + 16));
    }

    /// <summary>
    /// The ctrl that the coder's block handler (offset 8) points to.
    /// </summary>
    internal static StreamCoder.wh_ctrl* StreamCoderGetCtrl(StreamCoder.wh_streamcoder* coder)
    {
        uint handler = (uint)(*(int*)((nint)coder + 8));
        return (StreamCoder.wh_ctrl*)(uint)(*(int*)handler);
    }

    /// <summary>
    /// Counts one record in ND (1560) and raises NV (1564) past its index.
    /// </summary>
    internal static void CtrlCountRecord(StreamCoder.wh_ctrl* ctrl, int index)
    {
        *(int*)((nint)ctrl + 1560) += 1;
        // NV ends one above the largest index seen: indices 5 then 2 give ND 2 and NV 6.
        if (index >= *(int*)((nint)ctrl + 1564))
        {
            *(int*)((nint)ctrl + 1564) = index + 1;
        }
    }

    /// <summary>
    /// Opens the ctrl's file name in the given mode at offset 40, zeroes ND, NV and NBHD and sets
    /// up the first r_block with a buffer of one block's records. Returns -1, with nothing set up,
    /// when the file can't be opened.
    /// </summary>
    internal static int StreamCoderOpenFile(StreamCoder.wh_streamcoder* coder, sbyte* mode)
    {
        StreamCoder.wh_ctrl* ctrl = Module1.StreamCoderGetCtrl(coder);
        // The ctrl's address is its first name slot, cleared by CtrlInit, so the file name has to
        // be stored there before opening.
        _iobuf* file = Module1.fopen((sbyte*)ctrl, mode);
        if (file == null)
        {
            return -1;
        }
        *(int*)((nint)coder + 40) = (int)file;
        *(int*)((nint)ctrl + 1560) = 0;
        *(int*)((nint)ctrl + 1564) = 0;
        *(int*)((nint)ctrl + 1544) = 0;
        // The record buffer holds capacity × 12 bytes, one 12-byte record of an int index and two
        // floats each: 250 records take 3000 bytes.
        StreamCoder.r_block* block = Module1.RBlockInit((StreamCoder.r_block*)Module1.@new((uint)sizeof(StreamCoder.r_block)));
        *(int*)((nint)block + 12) = (int)Module1.@new((uint)(*(int*)((nint)ctrl + 1580) * 12));
        *(int*)((nint)coder + 16) = (int)block;
        return 0;
    }

    /// <summary>
    /// Writes the first r_block's records as one block (count, CRC-16, records), counts it in NBHD
    /// and empties the r_block.
    /// </summary>
    internal static void StreamCoderWriteBlock(StreamCoder.wh_streamcoder* coder)
    {
        StreamCoder.r_block* block = Module1.StreamCoderGetRBlock(coder);
        _iobuf* file = (_iobuf*)(uint)(*(int*)((nint)coder + 40));
        void* records = (void*)(uint)(*(int*)((nint)block + 12));
        // The CRC covers count × 12 record bytes with seed 0 and is written as a 4-byte int whose
        // upper half is zero.
        int crc = Module1.Crc16(records, *(int*)block * 12, 0);
        // The block's first int is its record count, so four bytes from the block pointer put the
        // count first; each file block is count, CRC, then records, matching what
        // StreamCoderOpenRead checks.
        Module1.fwrite(block, 4u, 1u, file);
        Module1.fwrite(&crc, 4u, 1u, file);
        Module1.fwrite(records, 12u, (uint)(*(int*)block), file);
        *(int*)((nint)Module1.StreamCoderGetCtrl(coder) + 1544) += 1;
        *(int*)block = 0;
    }

    /// <summary>
    /// Starts a stream file with the time step DT. Returns -1 when the file can't be opened.
    /// </summary>
    internal static int StreamCoderOpenWrite(StreamCoder.wh_streamcoder* coder)
    {
        // Binary mode keeps the C runtime from translating bytes inside the float and CRC data.
        sbyte* mode = stackalloc sbyte[] { (sbyte)'w', (sbyte)'b', 0 };
        if (Module1.StreamCoderOpenFile(coder, mode) != 0)
        {
            return -1;
        }
        // DT from offset 1584 becomes the file's first four bytes, before any block.
        Module1.fwrite((void*)((nint)Module1.StreamCoderGetCtrl(coder) + 1584), 4u, 1u, (_iobuf*)(uint)(*(int*)((nint)coder + 40)));
        *(sbyte*)((nint)coder + 36) = (sbyte)'w';
        return 0;
    }

    /// <summary>
    /// Returns -1 unless a stream is open for writing. A block is written each time the r_block
    /// fills.
    /// </summary>
    internal static int StreamCoderAddData(StreamCoder.wh_streamcoder* coder, int index, float data1, float data2)
    {
        // Mode byte 'w' is set only by StreamCoderOpenWrite and cleared by StreamCoderClear.
        if (*(sbyte*)((nint)coder + 36) != 'w')
        {
            return -1;
        }
        StreamCoder.wh_ctrl* ctrl = Module1.StreamCoderGetCtrl(coder);
        StreamCoder.r_block* block = Module1.StreamCoderGetRBlock(coder);
        // The next free slot is the buffer plus count × 12: with 3 records stored, the new one
        // goes at byte 36.
        nint record = (nint)(uint)(*(int*)((nint)block + 12)) + *(int*)block * 12;
        *(int*)record = index;
        *(float*)(record + 4) = data1;
        *(float*)(record + 8) = data2;
        *(int*)block += 1;
        Module1.CtrlCountRecord(ctrl, index);
        // At capacity the block is written and its count returns to 0, so the next record starts
        // again at the buffer's start; with capacity 250, the 250th record triggers the write.
        if (*(int*)block == *(int*)((nint)ctrl + 1580))
        {
            Module1.StreamCoderWriteBlock(coder);
        }
        return 0;
    }

    internal static int StreamCoderCloseWrite(StreamCoder.wh_streamcoder* coder)
    {
        // A partial block is flushed only when it holds records, since a block with count 0 would
        // fail the reader's range check; in read mode nothing is written and the file is only
        // closed.
        if (*(sbyte*)((nint)coder + 36) == 'w' && *(int*)Module1.StreamCoderGetRBlock(coder) != 0)
        {
            Module1.StreamCoderWriteBlock(coder);
        }
        Module1.StreamCoderCloseFile(coder);
        Module1.StreamCoderClear(coder);
        return 0;
    }

    /// <summary>
    /// Reads DT and every block of a stream file, counting ND, NV and NBHD. Returns -1 when the
    /// file can't be opened, and -2, with the file closed, when it has no DT or a block whose count
    /// is outside 1 to 250, that ends short or whose CRC doesn't match.
    /// </summary>
    internal static int StreamCoderOpenRead(StreamCoder.wh_streamcoder* coder)
    {
        sbyte* mode = stackalloc sbyte[] { (sbyte)'r', (sbyte)'b', 0 };
        if (Module1.StreamCoderOpenFile(coder, mode) != 0)
        {
            return -1;
        }
        StreamCoder.wh_ctrl* ctrl = Module1.StreamCoderGetCtrl(coder);
        StreamCoder.r_block* block = Module1.StreamCoderGetRBlock(coder);
        _iobuf* file = (_iobuf*)(uint)(*(int*)((nint)coder + 40));
        sbyte* records = (sbyte*)(uint)(*(int*)((nint)block + 12));
        int* header = stackalloc int[2];
        // A file too short to hold DT fails here.
        if (Module1.fread((void*)((nint)ctrl + 1584), 4u, 1u, file) != 1u)
        {
            Module1.StreamCoderCloseRead(coder);
            return -2;
        }
        uint read;
        // fread returning 0 ends the loop as a clean end of file; a header cut after four bytes
        // returns 1 and is rejected below.
        while ((read = Module1.fread(header, 4u, 2u, file)) != 0u)
        {
            int count = header[0];
            // The checks short-circuit in order, so the count is known to be within capacity
            // before fread fills the records buffer, which is sized for exactly capacity records.
            if (read != 2u || count < 1 || count > *(int*)((nint)ctrl + 1580) || Module1.fread(records, 12u, (uint)count, file) != (uint)count || Module1.Crc16(records, count * 12, 0) != header[1])
            {
                Module1.StreamCoderCloseRead(coder);
                return -2;
            }
            *(int*)block = count;
            // After the loop the buffer and the count at offset 0 hold only the last block;
            // earlier blocks are counted into ND, NV and NBHD and then overwritten.
            for (int i = 0; i < count; i++)
            {
                Module1.CtrlCountRecord(ctrl, *(int*)(records + i * 12));
            }
            *(int*)((nint)ctrl + 1544) += 1;
        }
        *(sbyte*)((nint)coder + 36) = (sbyte)'r';
        return 0;
    }

    /// <summary>
    /// Unlike StreamCoderCloseWrite it writes nothing; StreamCoderOpenRead also calls it on a bad
    /// file, which clears the mode and frees the r_block.
    /// </summary>
    internal static int StreamCoderCloseRead(StreamCoder.wh_streamcoder* coder)
    {
        Module1.StreamCoderCloseFile(coder);
        Module1.StreamCoderClear(coder);
        return 0;
    }

    /// <summary>
    /// Returns false only when __native_dllmain_reason has been set to 0 or 1 while
    /// __native_vcclrit_reason is still UInt32.MaxValue; every other combination returns true.
    /// </summary>
    internal static bool IsSafeForManagedCode()
    {
        if (__native_dllmain_reason == UInt32.MaxValue)
        {
            return true;
        }
        if (__native_vcclrit_reason != UInt32.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
    }

    /// <summary>
    /// Always throws, keeping both the exception that stopped the load and the one raised while
    /// cleaning up after it.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Hooks handler into the module uninitializer; InitializeUninitializer passes DomainUnload
    /// here.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Reads the 16 bytes field by field at the offsets of _GUID's sequential layout and builds a
    /// System.Guid from them.
    /// </summary>
    [SecuritySafeCritical]
    internal static Guid ToGuid(_GUID* guid)
    {
        return new Guid(*(uint*)guid, *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
    }

    /// <summary>
    /// Only keeps a boxed constant alive and returns 0; the cookie is not read.
    /// </summary>
    [SecuritySafeCritical]
    internal static int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(Int32.MaxValue);
        return 0;
    }

    /// <summary>
    /// Both Has...Initializers methods return false, so this always returns false.
    /// </summary>
    [SecuritySafeCritical]
    internal static bool NeedsInitialization()
    {
        return ((HasPerProcessInitializers() && !perProcessInitialized) || (HasNativeInitializers() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized));
    }

    internal static bool GetInitializedFlag()
    {
        return initializedFlag;
    }

    /// <summary>
    /// Each Reset method restores a single static to its starting value and touches nothing else.
    /// </summary>
    internal static void ResetInitialized()
    {
        isInitialized = 0;
    }

    internal static void ResetUninitializeStarted()
    {
        uninitializeStarted = 0;
    }

    internal static void ResetDefaultDomainFlag()
    {
        defaultDomainFlag = false;
    }

    internal static void ResetPerProcessProgress()
    {
        perProcessProgress = Progress.State.DoNotUse;
    }

    internal static void ResetNativeProgress()
    {
        nativeProgress = Progress.State.DoNotUse;
    }

    internal static void ResetPerAppDomainProgress()
    {
        perAppDomainProgress = Progress.State.DoNotUse;
    }

    internal static void ResetVtablesProgress()
    {
        vtablesProgress = Progress.State.DoNotUse;
    }

    /// <summary>
    /// Stores its own failure text before setting the flag, so if this step throws, Initialize
    /// reports that text through GcRootGet.
    /// </summary>
    [SecurityCritical]
    internal static void InitializeDefaultAppDomain(LanguageSupport* support)
    {
        GcRootSet((gcroot*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        SetDefaultDomainFlag();
    }

    /// <summary>
    /// Sets its failure text the same way; once registered, each unload of the domain runs
    /// DomainUnload.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void InitializeUninitializer(LanguageSupport* support)
    {
        GcRootSet((gcroot*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(DomainUnload);
    }

    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// The C runtime is torn down only if runtimeStarted says it was started. The native startup
    /// state then returns to uninitialized and the flags are cleared.
    /// </summary>
    [SecurityCritical]
    internal static int DefaultDomainExitCallback(void* cookie)
    {
        // The process exit table runs before _cexit, while the C runtime is still up.
        _exit_callback();
        perProcessInitialized = false;
        if (runtimeStarted)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            runtimeStarted = false;
        }
        nativeInitialized = false;
        return 0;
    }

    [PrePrepareMethod]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Before RunInitializers finishes, an unload does nothing here; a failed load undoes its
        // increment through Cleanup instead.
        if (isInitialized != 0)
        {
            // Only the first unload event to swap the flag from 0 to 1 goes on, so the count drops
            // at most once per domain.
            if (Interlocked.Exchange(ref uninitializeStarted, 1) == 0)
            {
                // loadedDomainCount counts the domains that have loaded the module. Only the one that
                // brings it to zero runs RunDefaultDomainExitCallback.
                bool lastDomain = Interlocked.Decrement(ref loadedDomainCount) == 0;
                // The domain's own exit table always runs before the process one.
                RunAppExitCallback();
                if (lastDomain)
                {
                    RunDefaultDomainExitCallback();
                }
            }
        }
    }

    /// <summary>
    /// Undoes Initialize's increment after a failed load and runs the same exit callbacks as
    /// DomainUnload. Anything they throw is rethrown through ThrowNestedModuleLoadException with
    /// innerException kept, so Cleanup returns normally only when the callbacks succeed.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void Cleanup(LanguageSupport* support, Exception innerException)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref loadedDomainCount) == 0;
            RunAppExitCallback();
            if (lastDomain)
            {
                RunDefaultDomainExitCallback();
            }
        }
        catch (Exception nestedException)
        {
            // The nested failure is thrown in place of the original error, which travels along as
            // the inner exception.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the empty GCHandle that GcRootSet and GcRootGet use; it has to run before
    /// Initialize, and LanguageSupportDestroy frees it.
    /// </summary>
    [SecurityCritical]
    internal static LanguageSupport* LanguageSupportInit(LanguageSupport* support)
    {
        GcRootCreate((gcroot*)support);
        return support;
    }

    [SecurityCritical]
    internal static void LanguageSupportDestroy(LanguageSupport* support)
    {
        GcRootFree((gcroot*)support);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void Initialize(LanguageSupport* support)
    {
        // The counter is raised inside an empty try's finally block, which a thread abort cannot
        // split. So counted is true exactly when loadedDomainCount was incremented, and Cleanup
        // undoes only an increment that happened.
        bool counted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Later steps replace this text with their own, so the message thrown from the catch
            // blocks names the last step begun.
            GcRootSet((gcroot*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref loadedDomainCount);
                counted = true;
            }
            RunInitializers(support);
        }
        catch (Exception error)
        {
            if (counted)
            {
                Cleanup(support, error);
            }
            // ThrowModuleLoadException always throws, so this catch never falls through; the catch
            // below handles thrown objects that are not Exception.
            ThrowModuleLoadException(GcRootGet((gcroot*)support), error);
        }
        catch
        {
            if (counted)
            {
                Cleanup(support, null);
            }
            ThrowModuleLoadException(GcRootGet((gcroot*)support), null);
        }
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static gcroot* GcRootCreate(gcroot* root)
    {
        // A normal handle with no target yet; its IntPtr form is kept as a 32-bit int at root.
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)root = (int)handle.ToPointer();
        return root;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void GcRootFree(gcroot* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        // Zeroing root after Free marks the handle as gone.
        handle.Free();
        *(int*)root = 0;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static gcroot* GcRootSet(gcroot* root, string value)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = value;
        return root;
    }

    [SecuritySafeCritical]
    internal static string GcRootGet(gcroot* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        return (string)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static ValueType GetDomainHandle()
    {
        // Returns the GCHandle boxed, or null when no handle is held, which is what HasDomain
        // tests.
        if (domainHandleCookie != null)
        {
            IntPtr pointer = new IntPtr(domainHandleCookie);
            return GCHandle.FromIntPtr(pointer);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ResetDomainHandle(object value)
    {
        // Drops the stored cookie before allocating a new handle; AddDomainReference calls this
        // only when none is held.
        domainHandleCookie = null;
        SetDomainHandle(value);
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static bool HasDomain()
    {
        return GetDomainHandle() != null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddDomainReference()
    {
        // The first reference creates a handle to a fresh object and restarts the count, so after
        // it domainRefCount is 1.
        if (!HasDomain())
        {
            ResetDomainHandle(new object());
            domainRefCount = 0;
        }
        domainRefCount++;
    }

    /// <summary>
    /// Dropping to zero references hands off to FreeDomainHandle. Calls must pair with
    /// AddDomainReference.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseDomainReference()
    {
        domainRefCount--;
        if (domainRefCount == 0)
        {
            FreeDomainHandle();
        }
    }

    /// <summary>
    /// After AddDomainReference a handle is held, so this returns true; each call is to be matched
    /// by ReleaseDomain.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static bool AcquireDomain()
    {
        AddDomainReference();
        return HasDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseDomain()
    {
        ReleaseDomainReference();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static int _initatexit_m()
    {
        // Allocates 128 bytes with a recorded size of 32, stores the address encoded in both ends
        // so the table starts empty, and returns 1; without a domain it returns 0. The domain
        // reference taken here is released by _exit_callback.
        var result = 0;
        if (AcquireDomain())
        {
            IntPtr table = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(table.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static int _initatexit_app_domain()
    {
        // Same as _initatexit_m for the per-domain table, but it returns 1 whether or not the
        // domain was acquired.
        if (AcquireDomain())
        {
            IntPtr table = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(table.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static void _exit_callback()
    {
        // RunExitList nulls begin, so a second call finds null and neither runs entries again nor
        // releases the domain twice.
        if (__onexitbegin_m != null)
        {
            Module1.RunExitList(ref __onexitbegin_m, ref __onexitend_m);
            __exit_list_size = 0u;
            Module1.ReleaseDomain();
        }
    }

    internal static void _app_exit_callback()
    {
        // Per-domain counterpart of _exit_callback, reached through RunAppExitCallback on each
        // unload or failed load.
        if (__onexitbegin_app_domain != null)
        {
            Module1.RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
            __exit_list_size_app_domain = 0u;
            Module1.ReleaseDomain();
        }
    }

    /// <summary>
    /// Calls the entries from the last back to the first, frees the table and nulls both ends,
    /// which are stored encoded.
    /// </summary>
    internal static void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end)
    {
        delegate*<void>* first = (delegate*<void>*)Module1.DecodePointer(begin);
        delegate*<void>* last = (delegate*<void>*)Module1.DecodePointer(end);
        // Entries run last first: with A, B and C stored in that order, C runs first and A last;
        // null entries are skipped.
        while (last > first)
        {
            last--;
            if (*last != null)
            {
                (*last)();
            }
        }
        // first is the decoded address from Marshal.AllocHGlobal, so this frees the table the init
        // method allocated.
        Marshal.FreeHGlobal((IntPtr)first);
        begin = null;
        end = null;
    }

    /// <summary>
    /// This C# module has no per-process or native initialisers to run.
    /// </summary>
    internal static bool HasPerProcessInitializers()
    {
        return false;
    }

    internal static bool HasNativeInitializers()
    {
        return false;
    }

    [SecurityCritical]
    internal static void RunInitializers(LanguageSupport* support)
    {
        // Only the default domain records the default flag; every domain registers DomainUnload.
        if (AppDomain.CurrentDomain.IsDefaultAppDomain())
        {
            Module1.InitializeDefaultAppDomain(support);
        }
        Module1.InitializeUninitializer(support);
        // Set last so DomainUnload acts only on a domain whose initialization finished.
        isInitialized = 1;
    }

    [SecurityCritical]
    internal static void SetDefaultDomainFlag()
    {
        defaultDomainFlag = true;
    }

    [SecurityCritical]
    internal static void RunDefaultDomainExitCallback()
    {
        Module1.DefaultDomainExitCallback(null);
    }

    [SecurityCritical]
    internal static void SetDomainHandle(object value)
    {
        // Allocates a normal handle that keeps value alive until FreeDomainHandle frees it.
        domainHandleCookie = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [SecurityCritical]
    internal static void FreeDomainHandle()
    {
        // The null check makes a repeated call do nothing.
        if (domainHandleCookie != null)
        {
            GCHandle.FromIntPtr(new IntPtr(domainHandleCookie)).Free();
            domainHandleCookie = null;
        }
    }

    /// <summary>
    /// Module containing the ThisModule type, used by ResolveMethodPointer to resolve tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer's value as a metadata token, resolves it in this module's ModuleHandle
    /// and returns the method's native entry point from RuntimeMethodHandle.GetFunctionPointer.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        IntPtr pointer;
        RuntimeMethodHandle method;
        ModuleHandle module = GetThisModuleHandle();
        method = module.ResolveMethodHandle((int)methodToken);
        pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
