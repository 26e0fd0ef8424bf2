/*
 * Declares the managed entry points through which this class calls native code: Windows kernel,
 * registry, shell, COM and version-info functions, C runtime and C++ library helpers, and a set of
 * feature factories that hand out business objects and accept UI callback interfaces as raw
 * pointers. Every method is static extern with no body, so each call crosses straight into native
 * code, and every pointer type passed must match its native layout field for field. A group of
 * static fields marked FixedAddressValueType holds process-wide state whose addresses stay fixed,
 * so native code can keep pointers to them: two pointers to arrays of function pointers with a
 * size, a lock pointer with a count, two counters, a flag and four same-typed progress slots.
 * Sizes are declared as ulong, so they line up with size_t only in a 64-bit process.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Runtime.CompilerServices;

internal partial class Module1 {

/// <summary>
/// FixedAddressValueType keeps this static at one address for the life of the domain, so native
/// code may hold a pointer to the field itself. Each slot it points to is a pointer to a function
/// with no arguments and no result, the same element type as __onexitbegin_app_domain.
/// </summary>
[FixedAddressValueType()]
internal static unsafe delegate*<void>* __onexitend_app_domain;

/// <summary>
/// Declared as void*, so nothing in this class says what it points to and only native code can
/// interpret it; it is pinned so that its address can be passed to native code.
/// </summary>
[FixedAddressValueType()]
internal static unsafe void* AtExitLock;

/// <summary>
/// Pinned beside AtExitLock so native code can read or change it by address. It is a plain int, so
/// if several threads touch it, updates need Interlocked or an outside lock, and an unchecked
/// increment past 2,147,483,647 wraps to -2,147,483,648.
/// </summary>
[FixedAddressValueType()]
internal static  int AtExitLockRefCount;

/// <summary>
/// A ulong matches a 64-bit size_t, but the type carries no unit, so code that indexes the
/// function-pointer arrays must agree on whether it counts bytes or entries; with 8-byte pointers,
/// 4 entries are 32 bytes.
/// </summary>
[FixedAddressValueType()]
internal static  ulong __exit_list_size_app_domain;

/// <summary>
/// Pointer arithmetic on this field moves one function pointer at a time, which is 8 bytes in a
/// 64-bit process, so adding 3 addresses the fourth slot.
/// </summary>
[FixedAddressValueType()]
internal static unsafe delegate*<void>* __onexitbegin_app_domain;

/// <summary>
/// A pinned plain int. The class adds no synchronization to it or to UninitializedCount.
/// </summary>
[FixedAddressValueType()]
internal static  int InitializedCount;

/// <summary>
/// The first of four static slots of one type, each pinned so that its address can be handed to
/// native code. They are separate fields, so writing one never changes the others.
/// </summary>
[FixedAddressValueType()]
internal static  b.Progress PrimaryProgress;

[FixedAddressValueType()]
internal static  b.Progress SecondaryProgress;

[FixedAddressValueType()]
internal static  int UninitializedCount;

/// <summary>
/// A C# bool field is stored in one byte, so native code reading it by address must treat it as a
/// one-byte value, not a four-byte BOOL.
/// </summary>
[FixedAddressValueType()]
internal static  bool InitFlag;

[FixedAddressValueType()]
internal static  b.Progress TertiaryProgress;

[FixedAddressValueType()]
internal static  b.Progress QuaternaryProgress;

/// <summary>
/// Reverses EncodePointer. Only a value encoded in this same process decodes back to the original
/// pointer. The reliability contract lets it be called inside constrained execution regions.
/// </summary>
[DllImport("KERNEL32.dll")]
[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
[SecurityCritical()]
[SuppressUnmanagedCodeSecurity()]
public static extern unsafe void* DecodePointer( void* _Ptr);

/// <summary>
/// Scrambles a pointer with a per-process secret, so the stored value is useless until it goes
/// through DecodePointer. Encoding null yields a non-null value, so a null test belongs on the
/// decoded result, not on the stored one.
/// </summary>
[DllImport("KERNEL32.dll")]
[SecurityCritical()]
[SuppressUnmanagedCodeSecurity()]
[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
public static extern unsafe void* EncodePointer( void* _Ptr);

/// <summary>
/// Cdecl has the caller pop the arguments on x86; on x64 there is one convention and the setting
/// changes nothing. SetLastError = true makes the marshaller save the thread's last-error code
/// right after the call, so Marshal.GetLastWin32Error reports this call and not later runtime work.
/// The std._Locinfo layout declared in managed code must match the native one byte for byte,
/// because a mismatch corrupts memory without the call failing.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe std._Locinfo* CreateLocinfo(std._Locinfo* p0,sbyte* p1);

/// <summary>
/// Takes the same storage type CreateLocinfo fills, so each block created there gets one destroy
/// and is not used after it.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void DestroyLocinfo(std._Locinfo* p0);

/// <summary>
/// Takes a _Locinfo pointer as input next to the caller's _Collvec output storage, so call it
/// before DestroyLocinfo is run on that _Locinfo block.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe _Collvec* CreateCollvec(std._Locinfo* p0,_Collvec* p1);

/// <summary>
/// Same shape as CreateCollvec: it reads a _Locinfo and writes the caller's _Cvtvec, so it too must
/// run before that _Locinfo is destroyed.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe _Cvtvec* CreateCvtvec(std._Locinfo* p0,_Cvtvec* p1);

/// <summary>
/// The result is typed ushort*, not char*. Both are 16-bit, so casting to char* to read it as text
/// leaves the data unchanged.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe ushort* GetLocinfoWideDecimalPoint(std._Locinfo* p0);

/// <summary>
/// Returns ushort* like the decimal-point getter, with the same cast needed to treat it as UTF-16
/// text.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe ushort* GetLocinfoWideThousandsSep(std._Locinfo* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe ulong GetLocaleIdValue(std.locale.id* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe std.locale.facet* IncrementFacetRefs(std.locale.facet* p0,ulong p1);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void ReleaseFacet(std.locale.facet* p0);

/// <summary>
/// U1 marshals the result as one byte, matching a one-byte C++ bool. Without it the runtime reads
/// four bytes as a Win32 BOOL and could take stray upper bytes as true.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
[return: MarshalAs(UnmanagedType.U1)]
internal static extern unsafe bool IsCharInRange(std.hi* p0,short p1,sbyte p2);

/// <summary>
/// Characters travel as sbyte, so values above 127 look negative here: 0xE9 arrives as -23, and
/// code that widens it to int must mask with 0xFF to get 233.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe sbyte ToUpperChar(std.hi* p0,sbyte p1);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe sbyte* ToUpperRange(std.hi* p0,sbyte* p1,sbyte* p2);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe ulong GetFacetCount(std.locale.facet** p0,std.locale* p1);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe sbyte* GetErrorMessage(std.jv* p0);

/// <summary>
/// Calls the C runtime's invalid-parameter handler and does not come back, so no code after a call
/// to it runs.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void _invalid_parameter_noinfo_noreturn();

/// <summary>
/// p0 must already have been set up by InitializeSecurityDescriptor. With p1 nonzero and p2 null
/// the descriptor carries a null DACL, which Windows treats as allowing every access; with p1 zero
/// the descriptor has no DACL. Returns nonzero on success.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int SetSecurityDescriptorDacl(void* p0,int p1,_ACL* p2,int p3);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern long _Xtime_get_ticks();

/// <summary>
/// Returns nonzero on success. The process and thread handles written to p9 then belong to the
/// caller, and each needs its own CloseHandle. With p4 nonzero the child inherits every inheritable
/// handle, such as a pipe end from CreatePipe whose security attributes allow inheritance.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int CreateProcessA(sbyte* p0,sbyte* p1,_SECURITY_ATTRIBUTES* p2,_SECURITY_ATTRIBUTES* p3,int p4,uint p5,void* p6,sbyte* p7,_STARTUPINFOA* p8,_PROCESS_INFORMATION* p9);

/// <summary>
/// Registry functions return their error code directly, ERROR_SUCCESS (0) on success, instead of
/// going through last-error, so the SetLastError capture adds nothing for them.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int RegCloseKey(HKEY__* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe sbyte* FindChar(sbyte* p0,int p1);

/// <summary>
/// With p5 zero it writes nothing and returns the number of bytes needed. With p3 set to -1 the
/// input is read up to its terminator and the count includes it, so L"ab" gives 3 in a single-byte
/// code page. p6 and p7 must both be null when p0 is the UTF-8 code page.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int WideCharToMultiByte(uint p0,uint p1,char* p2,int p3,sbyte* p4,int p5,sbyte* p6,int* p7);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int ParseInt(sbyte* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void FreeMemory(void* p0);

/// <summary>
/// Fills the caller's _STARTUPINFOA with the settings this process was started with. It returns
/// nothing to check.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void GetStartupInfoA(_STARTUPINFOA* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern int __CxxQueryExceptionSize();

/// <summary>
/// Returns seconds since the Unix epoch as a 64-bit value, and also stores that value through p0
/// when p0 is not null.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe long _time64(long* p0);

/// <summary>
/// Raises a native C++ exception for the object p0, described by the throw info in p1. Control does
/// not return normally to the caller.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void _CxxThrowException(void* p0,_s__ThrowInfo* p1);

/// <summary>
/// Has no DllImport. MethodImplOptions.Unmanaged marks the body as native code inside this same
/// image, reached without loading a library by name, and PreserveSig keeps the signature exactly as
/// declared. The ulong size matches a 64-bit size_t.
/// </summary>
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void* AllocateArray(ulong p0);

/// <summary>
/// p5 is in-out: set it to the buffer size in bytes before the call, then read back the number of
/// bytes written. With p4 null only the type and size come back. A buffer that is too small gives
/// ERROR_MORE_DATA. String data need not end with a terminator, so a 10-byte buffer filled with 10
/// bytes has no room for one.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int RegQueryValueExA(HKEY__* p0,sbyte* p1,uint* p2,uint* p3,byte* p4,uint* p5);

/// <summary>
/// Parses an optional sign and digits in base p2, where 0 lets a 0x or 0 prefix pick base 16 or 8,
/// and stores through p1 the point where parsing stopped. If nothing parses, that end pointer
/// equals p0 and the result is 0. Input out of range yields LONG_MAX or LONG_MIN and sets errno to
/// ERANGE. long is 32 bits on Windows, so the int result loses nothing.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int strtol(sbyte* p0,sbyte** p1,int p2);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe char* FindWideSubstring(char* p0,char* p1);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int __CxxDetectRethrow(void* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0,int p1);

/// <summary>
/// Returns nonzero on success. Each handle is closed once; search handles from FindFirstFileW go to
/// FindClose instead.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int CloseHandle(void* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int CompareWideIgnoreCase(char* p0,char* p1);

/// <summary>
/// Returns the address of the calling thread's own errno, so the value seen reflects only C runtime
/// calls made on this thread.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int* _errno();

/// <summary>
/// Returns nonzero on success. A missing or read-only file makes it fail, and the cause is in the
/// last-error value captured by SetLastError.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int DeleteFileW(char* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int __CxxExceptionFilter(void* p0,void* p1,int p2,void* p3);

/// <summary>
/// p3 must be a buffer at least as large as GetFileVersionInfoSizeW reported, with that size in p2;
/// p1 is ignored. Pointers later obtained from VerQueryValueW point into this buffer, so it must
/// outlive their use.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int GetFileVersionInfoW(char* p0,uint p1,uint p2,void* p3);

/// <summary>
/// Compares two ranges, each given by a begin and an end pointer, under the collation data in p4. A
/// negative result means the first range sorts earlier.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int _Strcoll(sbyte* p0,sbyte* p1,sbyte* p2,sbyte* p3,_Collvec* p4);

/// <summary>
/// Creates every missing folder along the path. It returns ERROR_SUCCESS (0) on success and
/// ERROR_ALREADY_EXISTS when the folder is already there, so a caller that only needs the folder to
/// exist should accept both.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int SHCreateDirectory(HWND__* p0,char* p1);

/// <summary>
/// Returns nonzero for an existing file and for an existing directory alike, so it cannot tell them
/// apart; GetFileAttributesW can.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int PathFileExistsW(char* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void __ExceptionPtrDestroy(void* p0);

/// <summary>
/// Arguments are section, key, default, buffer, buffer size and file. The default in p2 is copied
/// when the key is missing. The result counts the characters copied without the terminator. A value
/// that does not fit is cut short and the result is p4 minus 1, so with p4 = 5 a seven-character
/// value comes back as four characters and a result of 4.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe uint GetPrivateProfileStringW(char* p0,char* p1,char* p2,char* p3,uint p4,char* p5);

/// <summary>
/// Follows the sizing rule of WideCharToMultiByte: with p5 zero it returns the number of UTF-16
/// units needed, and with p3 of -1 that count includes the terminator.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int MultiByteToWideChar(uint p0,uint p1,sbyte* p2,int p3,char* p4,int p5);

/// <summary>
/// Like AllocateArray, it is bound to native code in this image by MethodImplOptions.Unmanaged and
/// not by DllImport.
/// </summary>
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void delete(void* p0,ulong p1);

/// <summary>
/// Unlike the noreturn variant, this returns if the installed handler returns, so code after the
/// call still runs.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void _invalid_parameter_noinfo();

/// <summary>
/// Copies the exception message data from p0 into p1. When the source owns its string, the copy
/// gets its own allocation, which __std_exception_destroy later frees.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void __std_exception_copy(__std_exception_data* p0,__std_exception_data* p1);

/// <summary>
/// p4 must hold at least MAX_PATH (260) characters, and p1 selects the folder. The result is an
/// HRESULT, S_OK (0) on success.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int SHGetFolderPathW(HWND__* p0,int p1,void* p2,uint p3,char* p4);

/// <summary>
/// Returns the number of characters written, without the terminator, or 0 when the output and its
/// terminator do not fit in p1 bytes. A format that legitimately yields an empty string also
/// returns 0.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe ulong strftime(sbyte* p0,ulong p1,sbyte* p2,tm* p3);

/// <summary>
/// The caller must set the struct's size field before the call, or the call fails. Without a
/// compatibility manifest the reported version stops at 6.2, whatever the real system is.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int GetVersionExW(_OSVERSIONINFOW* p0);

/// <summary>
/// Returns INVALID_FILE_ATTRIBUTES (0xFFFFFFFF) on failure, including for a missing path. Otherwise
/// the result is a bit mask in which FILE_ATTRIBUTE_DIRECTORY (0x10) marks a folder.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe uint GetFileAttributesW(char* p0);

/// <summary>
/// On failure it returns null and the old block stays valid, so writing the result straight over
/// the only pointer to that block loses the block. A null p0 makes it allocate; a zero p1 with a
/// non-null p0 frees the block and returns null.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void* realloc(void* p0,ulong p1);

/// <summary>
/// Closes a search handle from FindFirstFileW and returns nonzero on success.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int FindClose(void* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void ThrowLengthError(sbyte* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void ThrowRegexError(std.regex_constants.error_type p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void ThrowOutOfRange(sbyte* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void ThrowInvalidArgument(sbyte* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void ThrowBadAlloc();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe std.locale._Locimp* InitLocale([MarshalAs(UnmanagedType.U1)]bool p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe std.locale._Locimp* GetGlobalLocale();

/// <summary>
/// As with CreateLocinfo and DestroyLocinfo, the create and destroy calls take the same storage
/// type, so each block created gets exactly one destroy.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe std._Lockit* CreateLockit(std._Lockit* p0,int p1);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void DestroyLockit(std._Lockit* p0);

/// <summary>
/// Returns the number of characters stored, without the terminator, or 0 when the variable is not
/// set. If the buffer is too small it returns the size needed, with the terminator. For a value
/// "abc", p2 = 10 returns 3, while p2 = 2 returns 4 and stores nothing usable.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe uint GetEnvironmentVariableW(char* p0,char* p1,uint p2);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void __ExceptionPtrCopy(void* p0,void* p1);

/// <summary>
/// Writes the read handle to p0 and the write handle to p1. Both belong to the caller and each
/// needs CloseHandle. p2 with inheritance enabled lets CreateProcessA pass an end to a child, and
/// p3 of 0 picks the default buffer size. A reader sees the end of data only after every copy of
/// the write handle is closed, including any copy left open in this process.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int CreatePipe(void** p0,void** p1,_SECURITY_ATTRIBUTES* p2,uint p3);

/// <summary>
/// p1 must be SECURITY_DESCRIPTOR_REVISION (1), and p0 must point to at least
/// SECURITY_DESCRIPTOR_MIN_LENGTH bytes. The result has no DACL until SetSecurityDescriptorDacl
/// sets one.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int InitializeSecurityDescriptor(void* p0,uint p1);

/// <summary>
/// Writes the opened key to p4 only on success (ERROR_SUCCESS, 0), and that key must later go to
/// RegCloseKey. p3 is the access mask. In a 32-bit process on 64-bit Windows, access is redirected
/// to the 32-bit registry view unless KEY_WOW64_64KEY is included.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int RegOpenKeyExA(HKEY__* p0,sbyte* p1,uint p2,uint p3,HKEY__** p4);

/// <summary>
/// Wide-string twin of RegOpenKeyExA, with the same success code and the same rule that the key
/// goes back to RegCloseKey.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int RegOpenKeyExW(HKEY__* p0,char* p1,uint p2,uint p3,HKEY__** p4);

/// <summary>
/// The flags in p3 limit which value types are accepted, and a mismatch returns
/// ERROR_UNSUPPORTED_TYPE. Unlike RegQueryValueEx, string results come back terminated. p6 is an
/// in-out size in bytes, and ERROR_MORE_DATA reports the size needed.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int RegGetValueW(HKEY__* p0,char* p1,char* p2,uint p3,uint* p4,void* p5,uint* p6);

/// <summary>
/// Sets p2 to a pointer inside the version buffer and p3 to the value's length. Nothing is copied,
/// so that pointer is valid only while the buffer lives. Returns zero when the requested block is
/// absent.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int VerQueryValueW(void* p0,char* p1,void** p2,uint* p3);

/// <summary>
/// Bound to native code in this image through MethodImplOptions.Unmanaged, with a ulong size that
/// matches a 64-bit size_t.
/// </summary>
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void* AllocateMemory(ulong p0);

/// <summary>
/// Changes only this process's environment, which child processes created afterwards inherit. A
/// null p1 deletes the variable.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int SetEnvironmentVariableW(char* p0,char* p1);

/// <summary>
/// Fills p0 with the local time for the seconds in p1 and returns 0, or an errno value such as
/// EINVAL for a null pointer or a negative time. Note the order: the struct comes first, the time
/// second.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int _localtime64_s(tm* p0,long* p1);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int CompareWideIgnoreCaseAlt(char* p0,char* p1);

/// <summary>
/// Writes a transformed sort key into the range from p0 to p1 and returns the length the whole key
/// needs. A result larger than the space given means the output is incomplete and must be redone
/// with a bigger buffer.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe ulong _Strxfrm(sbyte* p0,sbyte* p1,sbyte* p2,sbyte* p3,_Collvec* p4);

/// <summary>
/// Needs a full path and creates every missing folder in it. Returns ERROR_SUCCESS (0), or
/// ERROR_ALREADY_EXISTS or ERROR_FILE_EXISTS when the path is already there.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int SHCreateDirectoryExW(HWND__* p0,char* p1,_SECURITY_ATTRIBUTES* p2);

/// <summary>
/// Returns an HRESULT. On success, p4 receives an interface pointer holding one reference that the
/// caller must Release. CoInitialize must already have succeeded on the calling thread.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int CoCreateInstance(_GUID* p0,IUnknown* p1,uint p2,_GUID* p3,void** p4);

/// <summary>
/// Scans the bytes from p0 up to p1 for the value p2 and returns the first match. It returns p1
/// when there is no match, so a result equal to p1 means not found.
/// </summary>
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void* __std_find_trivial_1(void* p0,void* p1,byte p2);

/// <summary>
/// Returns the characters copied, without the terminator. When the path does not fit, it returns p2
/// with the text cut short, so a result equal to p2 means retry with a larger buffer. A null p0
/// means this process's executable.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe uint GetModuleFileNameW(HINSTANCE__* p0,char* p1,uint p2);

/// <summary>
/// Each successful CoInitialize on a thread, including one that returned S_FALSE, needs exactly one
/// matching call here on that same thread.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void CoUninitialize();

/// <summary>
/// Removes only an empty directory; a folder with any entries in it makes the call fail.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int RemoveDirectoryW(char* p0);

/// <summary>
/// Unless p0 includes GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT, the module's reference count
/// goes up and the handle must later be released with FreeLibrary. With
/// GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS, p1 is read as an address inside the module, not as a
/// name.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int GetModuleHandleExW(uint p0,char* p1,HINSTANCE__** p2);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int __CxxRegisterExceptionObject(void* p0,void* p1);

/// <summary>
/// Returns zero at the end of the listing, with ERROR_NO_MORE_FILES as the last error; any other
/// zero result is a real failure. Listings include the . and .. entries, which a caller walking a
/// folder has to skip.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int FindNextFileW(void* p0,_WIN32_FIND_DATAW* p1);

/// <summary>
/// Copies p2 bytes correctly even when the two ranges overlap, and returns p0.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void* memmove(void* p0,void* p1,ulong p2);

/// <summary>
/// Allocates p0 elements of p1 bytes each, all zeroed. Returns null on failure, including when p0
/// times p1 would overflow.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void* calloc(ulong p0,ulong p1);

/// <summary>
/// Returns the buffer size needed, or 0 when the file has no version resource or cannot be read. p1
/// is set to 0. A result of 0 means GetFileVersionInfoW must not be called.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe uint GetFileVersionInfoSizeW(char* p0,uint* p1);

/// <summary>
/// Returns the number of bytes used for one character, 0 for a null character, -1 for an invalid
/// sequence, or -2 when the bytes end before the character is complete. p3 carries the partial
/// state into the next call.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int _Mbrtowc(char* p0,sbyte* p1,ulong p2,_Mbstatet* p3,_Cvtvec* p4);

/// <summary>
/// Returns S_OK (0) when COM is set up on this thread, S_FALSE (1) when it already was, and
/// RPC_E_CHANGED_MODE when the thread is already set to another apartment model. p0 must be null.
/// Every call with a success result needs one matching CoUninitialize.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int CoInitialize(void* p0);

/// <summary>
/// As in the narrow version, p5 counts bytes even for wide strings, so a buffer of 100 characters
/// is passed as 200.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int RegQueryValueExW(HKEY__* p0,char* p1,uint* p2,uint* p3,byte* p4,uint* p5);

/// <summary>
/// Returns INVALID_HANDLE_VALUE on failure, which is -1 as a pointer and not null. A successful
/// handle already has the first match in p1 and must later go to FindClose.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void* FindFirstFileW(char* p0,_WIN32_FIND_DATAW* p1);

[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void ReleaseExceptionData(void* p0,ulong p1);

[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void ReleaseException(void* p0);

/// <summary>
/// Frees the message only when the data owns it, so it pairs with each __std_exception_copy into
/// the same target.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

/// <summary>
/// Returns nonzero on success, with the byte count in p3. On a file, success with 0 bytes read
/// means end of file. On an anonymous pipe, the end appears as a failure with ERROR_BROKEN_PIPE
/// once the writer has closed. p4 must be null for handles not opened for overlapped I/O.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int ReadFile(void* p0,void* p1,uint p2,uint* p3,_OVERLAPPED* p4);

/// <summary>
/// The only function named Destroy among the feature imports. It takes the interface type that
/// CreateApplicationSideActionBusiness writes out.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void DestroyApplicationSideActionBusiness(mi_application_side_action.IApplicationSideActionBusiness* p0);

/// <summary>
/// UI interfaces cross to native code as raw pointers. If native code keeps the pointer for later
/// callbacks, the object behind it must stay alive and at the same address for that whole time.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetApplicationSideActionSyncUI(mi_application_side_action.IApplicationSideActionUI* p0);

/// <summary>
/// Writes the new business pointer through p0 instead of returning it, so the caller passes the
/// address of its own pointer variable. No result reports failure, so that variable should start as
/// null and be checked after the call.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateApplicationSideActionBusiness(mi_application_side_action.IApplicationSideActionBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetAppSettingUI(smart_share.IAppSettingUI* p0);

/// <summary>
/// Returns the business pointer directly, so a null result is the only failure signal this
/// signature allows.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IAppSettingBusiness* CreateAppSettingBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetAudioShareUI(audio_share.IAudioShareUI* p0);

/// <summary>
/// Named Get rather than Create, and this class declares no matching release for it, so nothing
/// here gives the caller ownership of the result.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe audio_share.IAudioShareBusiness* GetAudioShareBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddCameraCooperationUI(smart_share.ICameraCooperationUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.ICameraCooperationBusiness* CreateCameraCooperationBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddCommonUI(smart_share.ICommonUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.ICommonBusiness* CreateCommonBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddScreenShareDesktopUI(smart_share.IScreenShareDesktopUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateScreenShareDesktopBusiness(smart_share.IScreenShareDesktopBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void InvokeContextCallback(Concurrency.details._ContextCallback* p0,void* p1);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void ResetContextCallback(Concurrency.details._ContextCallback* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetDeviceInfoUI(smart_share.IDeviceInfoUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IDeviceInfoBusiness* GetDeviceInfoBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetDistFileUI(smart_share.IDistFileUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IDistFileBusiness* GetDistFileBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IDistributedFileBusiness* CreateDistributedFileBusiness();

/// <summary>
/// Fills caller storage with an EarphoneSupport value instead of returning one, so the caller must
/// provide the storage first.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void GetEarphoneSupport(smart_share.EarphoneSupport* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateEarphoneInfoBusiness(smart_share.IEarphoneInfoBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateEarphoneDevicesBusiness(smart_share.IEarphoneDevicesBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetEarphonePopupUI(smart_share.IEarphonePopupUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetEarphoneInfoUI(smart_share.IEarphoneInfoUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetEarphoneDevicesUI(smart_share.IEarphoneDevicesUI* p0);

/// <summary>
/// Wide-character counterpart of strtol, with the same rules for base, end pointer and overflow.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int wcstol(char* p0,char** p1,int p2);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetConnectionUI(smart_share.IConnectionUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IConnectionBusiness* CreateConnectionBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetFirewallUI(smart_share.IFirewallUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IFirewallBusiness* CreateFirewallBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetHandoffUI(handoff.IHandoffUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe handoff.ILansaRaHandoff* HandoffInstance();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddDeviceRingUI(smart_share.IDeviceRingUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateDeviceRingBusiness(smart_share.IDeviceRingBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetLowPowerNotificationUI(smart_share.ILowPowerNotificationUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.ILowPowerNotificationBusiness* CreateLowPowerNotificationBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetBrivaTroUI(IBrivaTroUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe IBrivaTroBusiness* GetBrivaTroBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetLanviRaUI(lanvira.ILanviRaUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe lanvira.ILanviRaBusiness* GetLanviRaBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddHWRadioUI(smart_share.IHWRadioUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IHWRadioBusiness* CreateHWRadioBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetClipboardSyncUI(smart_share.IClipboardSyncUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateClipboardSyncBusiness(smart_share.IClipboardSyncBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void ClearClipboardSync();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddMiracastUI(miracast.IMiracastUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateMiracastBusiness(miracast.IMiracastBusiness** p0);

/// <summary>
/// U1 sends the flag as a single byte, matching a one-byte native bool rather than a four-byte
/// BOOL.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void SetPowerSaveMode([MarshalAs(UnmanagedType.U1)]bool p0);

/// <summary>
/// The U1 return reads only one byte as the bool, matching a one-byte native bool.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
[return: MarshalAs(UnmanagedType.U1)]
internal static extern bool DisableMiContRuntime();

/// <summary>
/// Takes and returns a DeviceNameText pointer, the same type InitLansaRa accepts.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe DeviceNameText* GetPcModel(DeviceNameText* p0);

/// <summary>
/// U1 marshals the argument as one byte, as for SetPowerSaveMode.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void WindowVisibilityChange([MarshalAs(UnmanagedType.U1)]bool p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void UnInitLansaRa();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void InitLansaRa(DeviceNameText* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void InitLansaRaLog();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetNorsaFenUI(smart_share.INorsaFenUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.INorsaFenBusiness* GetNorsaFenBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetNetCollabUI(smart_share.IAPSwitchUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IAPSwitchBusiness* GetNetCollabBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetNfcShareUI(smart_share.INFCShareUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.INFCShareBusiness* CreateNfcShareBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe event_track.IOneTrackBussiness* CreateOneTrackBussiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddPadCoopUI(smart_share.IPadCooperationUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreatePadCoopBusiness(smart_share.IPadCooperationBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddTriggerPadShareUI(smart_share.IMouseTriggerPadShareUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateTriggerPadShareBusiness(smart_share.IMouseTriggerPadShareBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddDragDropUI(smart_share.IDragDropUI* p0);

/// <summary>
/// Writes the same IDragDropBusiness interface type as CreateDragDropV10Business, so code holding
/// the result sees no difference in type between the two factories.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateDragDropV20Business(smart_share.IDragDropBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateDragDropV10Business(smart_share.IDragDropBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddPadShareUI(smart_share.IPadShareUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreatePadShareBusiness(smart_share.IPadShareBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddRelayMessageUI(smart_share.IRelayBoxUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IRelayBoxBusiness* CreateRelayMessageBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void CreateShareSearchMgrBusiness(smart_share.IShareSearchMgrBusiness** p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetServiceCheckerUI(smart_share.IServiceCheckerUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IServiceCheckerBusiness* createServiceCheckerBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void AddTelephoneCooperationUI(smart_share.ITelephoneCooperationUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.ITelephoneCooperationBusiness* CreateTelephoneCooperationBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.ITrayControlBusiness* CreateTrayControlBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetTrayControlUI(smart_share.ITrayControlUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void SetUpdateUI(smart_share.IUpdateUI* p0);

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe smart_share.IUpdateBusiness* GetUpdateBusiness();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

/// <summary>
/// With _Init_thread_lock, _Init_thread_unlock and _Init_thread_notify, this is the runtime's
/// support for thread-safe one-time initialization of function-local statics. A thread that finds
/// another thread mid-initialization waits here, and the initializing thread notifies when it is
/// done so the waiters can check again.
/// </summary>
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void _Init_thread_wait_v2();

[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void _Init_thread_notify();

[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void _Init_thread_unlock();

[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void _Init_thread_lock();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void** __current_exception_context();

/// <summary>
/// Calls the current terminate handler. The default handler calls abort, so control does not
/// return.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void terminate();

[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void** __current_exception();

[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern unsafe void* _getFiberPtrId();

/// <summary>
/// Runs the registered exit handlers and flushes streams but, unlike exit, returns to the caller
/// without ending the process.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void _cexit();

/// <summary>
/// Suspends the calling thread for at least p0 milliseconds. A value of 0 gives the rest of the
/// time slice to another ready thread. Real timing follows the system timer tick, often about 15.6
/// ms, so Sleep(1) can take that long.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void Sleep(uint p0);

/// <summary>
/// Ends the process at once, without running exit handlers or flushing streams.
/// </summary>
[DllImport("", EntryPoint = "", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
[MethodImpl(MethodImplOptions.Unmanaged)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void abort();

/// <summary>
/// Sets up the value that buffer-overrun checks in native functions compare against when those
/// functions return. It must run before any such checked function starts; otherwise that function
/// would compare against a changed value on return, and the process would end.
/// </summary>
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity()]
internal static extern void __security_init_cookie();

}
