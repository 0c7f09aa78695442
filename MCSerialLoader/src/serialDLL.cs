/*
 * Wraps a Win32 serial port behind the managed MCSerial class, whose ser methods each forward to a
 * static Module function that reads and writes a raw CSerial block at fixed byte offsets. Module
 * also declares kernel32, user32, oleaut32 and msvcrt imports, along with small helpers that
 * build, copy and tear down ATL-style objects by writing their fields through pointers.
 * ConstructSerial must prepare the CSerial block before any other call. The close and send paths
 * check its handle at offset 0 and its flag at offset 44 to decide whether the port is open.
 * Allocation failures and Win32 errors are passed to ThrowHResult instead of being returned.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

unsafe partial class Module
{
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetVersionExA(_OSVERSIONINFOA* versionInfo);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int InterlockedExchange(int* target, int value);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetACP();
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetLocaleInfoA(uint locale, uint lcType, sbyte* data, int dataLength);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetThreadLocale();
    
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);
    
    /// <summary>
    /// No DllImport is given here, so the call resolves to an unmanaged method of this module
    /// rather than to an export of a named DLL.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AtlTraceVA(uint module, sbyte* fileName, int line, uint category, uint level, sbyte* format, sbyte* args);
    
    [DllImport("oleaut32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint SysStringByteLen(ushort* bstr);
    
    [DllImport("oleaut32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern ushort* SysAllocStringByteLen(sbyte* source, uint length);
    
    [DllImport("oleaut32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int VariantCopy(tagVARIANT* destination, tagVARIANT* source);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int WinModuleInit(ATL._ATL_WIN_MODULE70* winModule);
    
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* memset(void* destination, int value, uint count);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void NativeCleanup();
    
    [DllImport("user32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int UnregisterClassA(sbyte* className, HINSTANCE__* instance);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern void DeleteCriticalSection(_RTL_CRITICAL_SECTION* criticalSection);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetVersion();
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int MultiByteToWideChar(uint codePage, uint flags, sbyte* multiByteString, int multiByteLength, ushort* wideString, int wideLength);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetEnvironmentVariableA(sbyte* name, sbyte* buffer, uint size);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int CompareStringA(uint locale, uint flags, sbyte* string1, int length1, sbyte* string2, int length2);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int lstrlenW(ushort* text);
    
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int _resetstkoflw();
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int WideCharToMultiByte(uint codePage, uint flags, ushort* wideString, int wideLength, sbyte* multiByteString, int multiByteLength, sbyte* defaultChar, int* usedDefaultChar);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetStringTypeExA(uint locale, uint infoType, sbyte* source, int length, ushort* charType);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int lstrcmpiA(sbyte* string1, sbyte* string2);
    
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern ushort* wcscpy(ushort* destination, ushort* source);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int lstrlenA(sbyte* text);
    
    [DllImport("user32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern sbyte* CharLowerA(sbyte* text);
    
    [DllImport("user32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern sbyte* CharUpperA(sbyte* text);
    
    /// <summary>
    /// The @ prefix is needed because new is a C# keyword; the method is a native allocation entry,
    /// paired with delete below.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* @new(uint size);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void delete(void* pointer);
    
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* malloc(uint size);
    
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void free(void* pointer);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RaiseException(uint exceptionCode, uint exceptionFlags, uint argumentCount, uint* arguments);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetLastError();
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void NativeTerminate();
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int CloseHandle(void* handle);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int SetupComm(void* file, uint inQueue, uint outQueue);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int SetCommState(void* file, _DCB* dcb);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetCommState(void* file, _DCB* dcb);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* CreateEventA(_SECURITY_ATTRIBUTES* attributes, int manualReset, int initialState, sbyte* name);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int SetCommTimeouts(void* file, _COMMTIMEOUTS* timeouts);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* CreateFileA(sbyte* fileName, uint desiredAccess, uint shareMode, _SECURITY_ATTRIBUTES* attributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetOverlappedResult(void* file, _OVERLAPPED* overlapped, uint* bytesTransferred, int wait);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint WaitForSingleObject(void* handle, uint milliseconds);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int WriteFile(void* file, void* buffer, uint bytesToWrite, uint* bytesWritten, _OVERLAPPED* overlapped);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int ClearCommBreak(void* file);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int SetCommBreak(void* file);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int ClearCommError(void* file, uint* errors, _COMSTAT* status);
    
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int ReadFile(void* file, void* buffer, uint bytesToRead, uint* bytesRead, _OVERLAPPED* overlapped);
    
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int NativeDllMain(void* module, uint reason, void* reserved);
    
    /// <summary>
    /// A thin wrapper over msvcrt malloc that returns null on failure, so callers such as
    /// AllocateHeapBuffer must check the result themselves.
    /// </summary>
    public static void* Allocate(uint size)
    {
        return malloc(size);
    }
    
    public static void Deallocate(void* memory)
    {
        free(memory);
        return;
    }
    
    /// <summary>
    /// The pointer slot is treated as a 32-bit int for the exchange, and the previous int value is
    /// returned cast back to a pointer.
    /// </summary>
    public static void* InterlockedExchangePointer(void** target, void* value)
    {
        return (void*)InterlockedExchange((int*)target, (int)value);
    }
    
    /// <summary>
    /// Always returns 3, which ConstructW2A passes on to WideCharToMultiByte as the code page.
    /// </summary>
    public static uint GetConversionCodePage()
    {
        uint codePage = 3;
        return codePage;
    }
    
    /// <summary>
    /// Reads the module value stored at offset 4 of the CTrace object and forwards it, with the
    /// rest of the arguments unchanged, to AtlTraceVA.
    /// </summary>
    public static void TraceV(ATL.CTrace* trace, sbyte* fileName, int line, uint category, uint level, sbyte* format, sbyte* args)
    {
        AtlTraceVA(*(uint*)((byte*)trace + 4), fileName, line, category, level, format, args);
        return;
    }
    
    /// <summary>
    /// Stores the file-name pointer at offset 0 and the line number at offset 4, then returns the
    /// same pointer so the call can serve as a constructor expression.
    /// </summary>
    public static ATL.CTraceFileAndLineInfo* ConstructFileAndLineInfo(ATL.CTraceFileAndLineInfo* info, sbyte* fileName, int lineNumber)
    {
        *(int*)info = (int)fileName;
        *(int*)((byte*)info + 4) = lineNumber;
        return info;
    }
    
    /// <summary>
    /// The category value occupies the first 4 bytes of the object.
    /// </summary>
    public static uint GetCategory(ATL.CTraceCategory* category)
    {
        return *(uint*)category;
    }
    
    /// <summary>
    /// Raises the exception with an argument count of zero and no argument array.
    /// </summary>
    public static void RaiseSimpleException(uint exceptionCode, uint exceptionFlags)
    {
        RaiseException(exceptionCode, exceptionFlags, 0u, null);
        return;
    }
    
    /// <summary>
    /// Stores the error code in the first int of the exception object.
    /// </summary>
    public static ATL.CAtlException* ConstructAtlException(ATL.CAtlException* exception, int errorCode)
    {
        *(int*)exception = errorCode;
        return exception;
    }
    
    /// <summary>
    /// Converts the thread's last Win32 error into an HRESULT and throws it. A value that is zero
    /// or negative as an int passes through unchanged, so a last error of 0 calls ThrowHResult(0).
    /// </summary>
    public static void ThrowLastWin32Error()
    {
        uint lastError = GetLastError();
        uint result;
        if ((int)lastError <= 0)
        {
            result = lastError;
        }
        else
        {
            // Keeps the low 16 bits, then adds facility 7 and the high failure bit; for example,
            // error 5 becomes 0x80070005.
            result = lastError & 0xFFFFu | 0x70000u | 0x80000000u;
        }
        ThrowHResult((int)result);
        return;
    }
    
    /// <summary>
    /// Zeroes all 24 bytes of the section in place. InitializeCriticalSection is not called here;
    /// ConstructWinModule applies this to the section at offset 4.
    /// </summary>
    public static ATL.CComCriticalSection* ConstructCriticalSection(ATL.CComCriticalSection* section)
    {
        memset(section, 0, 24);
        return section;
    }
    
    /// <summary>
    /// Deletes the Windows critical section stored in place and always reports 0.
    /// </summary>
    public static int TermCriticalSection(ATL.CComCriticalSection* section)
    {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)section);
        return 0;
    }
    
    /// <summary>
    /// The instance handle is stored at offset 4 of the module object.
    /// </summary>
    public static HINSTANCE__* GetModuleInstance(ATL.CAtlBaseModule* module)
    {
        return *(HINSTANCE__**)((byte*)module + 4);
    }
    
    /// <summary>
    /// Builds the target from the raw int at the start of source; any reference handling is left to
    /// ConstructComPtrBaseUntyped.
    /// </summary>
    public static ATL.CComPtrUntyped* CopyConstruct(ATL.CComPtrUntyped* target, ATL.CComPtrUntyped* source)
    {
        ConstructComPtrBaseUntyped((ATL.CComPtrBaseUntyped*)target, *(int*)source);
        return target;
    }
    
    /// <summary>
    /// Builds the target from the interface pointer at the start of source through ConstructComPtr.
    /// </summary>
    public static ATL.CComQIPtr* CopyConstruct(ATL.CComQIPtr* target, ATL.CComQIPtr* source)
    {
        ConstructComPtr((ATL.CComPtr*)target, *(IUnknown**)source);
        return target;
    }
    
    public static void DestroyComPtr(ATL.CComPtr* pointer)
    {
        DestroyComPtrBase((ATL.CComPtrBase*)pointer);
        return;
    }
    
    /// <summary>
    /// Copies the string through CopyBSTR. A null result from a non-null source counts as an
    /// allocation failure and throws, while a null source leaves target null without throwing.
    /// </summary>
    public static ATL.CComBSTR* CopyConstruct(ATL.CComBSTR* target, ATL.CComBSTR* source)
    {
        *(void**)target = CopyBSTR(source);
        if (!IsNull(source) && *(void**)target == null)
        {
            ThrowHResult(-2147024882);
        }
        return target;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsNull(ATL.CComBSTR* bstr)
    {
        return *(void**)bstr == null;
    }
    
    /// <summary>
    /// Clears the first 16-bit field of target before copying, because VariantCopy clears its
    /// destination first and must not treat leftover memory as a value to release.
    /// </summary>
    public static ATL.CComVariant* CopyConstruct(ATL.CComVariant* target, ATL.CComVariant* source)
    {
        *(short*)target = 0;
        InternalCopy(target, (tagVARIANT*)source);
        return target;
    }
    
    public static int CopyVariant(ATL.CComVariant* target, tagVARIANT* source)
    {
        return VariantCopy((tagVARIANT*)target, source);
    }
    
    /// <summary>
    /// When the copy returns a negative result, target is set to type 10 with the failing code
    /// stored at offset 8. A failed copy therefore leaves a defined variant instead of throwing.
    /// </summary>
    public static void InternalCopy(ATL.CComVariant* target, tagVARIANT* source)
    {
        int result = CopyVariant(target, source);
        if (result < 0)
        {
            *(short*)target = 10;
            *(int*)((byte*)target + 8) = result;
        }
        return;
    }
    
    /// <summary>
    /// Ownership moves: the source handle is zeroed by DetachHandle. The target starts at zero so
    /// AttachHandle receives a clean object.
    /// </summary>
    public static ATL.CHandle* CopyConstruct(ATL.CHandle* target, ATL.CHandle* source)
    {
        *(int*)target = 0;
        AttachHandle(target, DetachHandle(source));
        return target;
    }
    
    /// <summary>
    /// Returns the handle at offset 0 and zeroes that field, so the source no longer owns the
    /// handle.
    /// </summary>
    public static void* DetachHandle(ATL.CHandle* handle)
    {
        void* detached = (void*)(*(int*)handle);
        *(int*)handle = 0;
        return detached;
    }
    
    /// <summary>
    /// Sets up the critical section at offset 4 and the array at offset 32, whose entries
    /// WinModuleTerm later passes to UnregisterClassA. The size field at offset 0 is not written
    /// here.
    /// </summary>
    public static ATL._ATL_WIN_MODULE70* ConstructWinModule(ATL._ATL_WIN_MODULE70* winModule)
    {
        ConstructCriticalSection((ATL.CComCriticalSection*)((byte*)winModule + 4));
        ConstructSimpleArray((ATL.CSimpleArray*)((byte*)winModule + 32));
        return winModule;
    }
    
    /// <summary>
    /// Only the array is released here; the critical section is deleted by WinModuleTerm.
    /// </summary>
    public static void DestroyWinModule(ATL._ATL_WIN_MODULE70* winModule)
    {
        DestroySimpleArray((ATL.CSimpleArray*)((byte*)winModule + 32));
        return;
    }
    
    /// <summary>
    /// Registry key ownership moves the same way as with CHandle: the target starts at zero and the
    /// source key field is zeroed by DetachKey.
    /// </summary>
    public static ATL.CRegKey* CopyConstruct(ATL.CRegKey* target, ATL.CRegKey* source)
    {
        *(int*)target = 0;
        AttachKey(target, DetachKey(source));
        return target;
    }
    
    public static HKEY__* DetachKey(ATL.CRegKey* key)
    {
        HKEY__* detached = *(HKEY__**)key;
        *(int*)key = 0;
        return detached;
    }
    
    /// <summary>
    /// A null module, or a size field other than 0 or 44, returns an error code. A field of 0 means
    /// the module is already terminated and returns 0, so a second call does nothing. Otherwise
    /// every array entry is unregistered for the given instance, the array is emptied, the section
    /// is deleted and the field is zeroed.
    /// </summary>
    public static int WinModuleTerm(ATL._ATL_WIN_MODULE70* winModule, HINSTANCE__* instance)
    {
        int result;
        if (winModule == null)
        {
            result = -2147024809;
        }
        else if (*(int*)winModule == 0)
        {
            result = 0;
        }
        else if (*(int*)winModule != 44)
        {
            result = -2147024809;
        }
        else
        {
            for (int index = 0; index < GetArraySize((ATL.CSimpleArray*)((byte*)winModule + 32)); index = index + 1)
            {
                UnregisterClassA(*GetArrayElement((ATL.CSimpleArray*)((byte*)winModule + 32), index), instance);
            }
            RemoveAll((ATL.CSimpleArray*)((byte*)winModule + 32));
            TermCriticalSection((ATL.CComCriticalSection*)((byte*)winModule + 4));
            *(int*)winModule = 0;
            result = 0;
        }
        return result;
    }
    
    /// <summary>
    /// The platform check runs once: bit 0 of platformCheckFlags records that isWin9x already holds
    /// the result. The high bit of GetVersion is set on the Windows 9x family.
    /// </summary>
    public static void SetThunkForPlatform(void** thunk, void* win9xFunction, void* ntFunction)
    {
        if ((platformCheckFlags & 1u) == 0u)
        {
            platformCheckFlags = platformCheckFlags | 1u;
            isWin9x = (GetVersion() & 0x80000000u) != 0u;
        }
        void* function;
        if (isWin9x)
        {
            function = win9xFunction;
        }
        else
        {
            function = ntFunction;
        }
        // The interlocked store means a concurrent reader of the thunk slot sees either the old
        // function pointer or the new one, never a partial write.
        InterlockedExchangePointer(thunk, function);
        return;
    }
    
    /// <summary>
    /// Closes the port through DestroySerial, then frees the block only when bit 0 of flags is set.
    /// The pointer is returned in either case, so the caller must not use it once bit 0 was set.
    /// </summary>
    public static void* DeleteSerial(CSerial* serial, uint flags)
    {
        DestroySerial(serial);
        if ((flags & 1u) != 0u)
        {
            delete(serial);
        }
        return serial;
    }
    
    /// <summary>
    /// Zeroes the first int, leaving the allocator with no buffers.
    /// </summary>
    public static ATL._ATL_SAFE_ALLOCA_IMPL.CAtlSafeAllocBufferManager* ConstructSafeAllocator(ATL._ATL_SAFE_ALLOCA_IMPL.CAtlSafeAllocBufferManager* allocator)
    {
        *(int*)allocator = 0;
        return allocator;
    }
    
    public static ATL.CComPtr* ConstructComPtr(ATL.CComPtr* pointer, IUnknown* unknown)
    {
        ConstructComPtrBase((ATL.CComPtrBase*)pointer, unknown);
        return pointer;
    }
    
    /// <summary>
    /// A zero pointer field means no buffer has been assigned yet.
    /// </summary>
    public static ATL.CTempBuffer* ConstructTempBuffer(ATL.CTempBuffer* buffer)
    {
        *(int*)buffer = 0;
        return buffer;
    }
    
    /// <summary>
    /// Inline storage begins at offset 4, and only a pointer that differs from it is freed. A
    /// buffer still null from ConstructTempBuffer also differs, so FreeTempBuffer is then called
    /// with null.
    /// </summary>
    public static void DestroyTempBuffer(ATL.CTempBuffer* buffer)
    {
        if (*(byte**)buffer != (byte*)buffer + 4)
        {
            FreeTempBuffer(buffer);
        }
        return;
    }
    
    public static sbyte* GetTempBuffer(ATL.CTempBuffer* buffer)
    {
        return *(sbyte**)buffer;
    }
    
    /// <summary>
    /// Delegates to AllocateTempBufferBytes, which returns the buffer to use.
    /// </summary>
    public static sbyte* AllocateTempBuffer(ATL.CTempBuffer* buffer, uint count)
    {
        return AllocateTempBufferBytes(buffer, count);
    }
    
    /// <summary>
    /// Three zeroed ints: the data pointer at 0, the element count at 4 read by GetArraySize, and a
    /// third field at 8.
    /// </summary>
    public static ATL.CSimpleArray* ConstructSimpleArray(ATL.CSimpleArray* array)
    {
        *(int*)array = 0;
        *(int*)((byte*)array + 4) = 0;
        *(int*)((byte*)array + 8) = 0;
        return array;
    }
    
    public static void DestroySimpleArray(ATL.CSimpleArray* array)
    {
        RemoveAll(array);
        return;
    }
    
    public static int GetArraySize(ATL.CSimpleArray* array)
    {
        return *(int*)((byte*)array + 4);
    }
    
    /// <summary>
    /// Frees the data pointer only when it is set, then resets the count and the field at 8. It can
    /// therefore be called on an empty or already cleared array, as DestroySimpleArray and
    /// WinModuleTerm both do.
    /// </summary>
    public static void RemoveAll(ATL.CSimpleArray* array)
    {
        if (*(int*)array != 0)
        {
            free(*(void**)array);
            *(int*)array = 0;
        }
        *(int*)((byte*)array + 4) = 0;
        *(int*)((byte*)array + 8) = 0;
        return;
    }
    
    /// <summary>
    /// Points the buffer field at the inline storage at offset 4 before converting, so InitW2A
    /// writes short strings there and calls malloc only when more space is needed.
    /// </summary>
    public static ATL.CW2A* ConstructW2A(ATL.CW2A* conversion, ushort* text)
    {
        *(byte**)conversion = (byte*)conversion + 4;
        InitW2A(conversion, text, GetConversionCodePage());
        return conversion;
    }
    
    /// <summary>
    /// Frees only a heap buffer; the inline storage at offset 4 belongs to the object itself.
    /// </summary>
    public static void DestroyW2A(ATL.CW2A* conversion)
    {
        if (*(byte**)conversion != (byte*)conversion + 4)
        {
            free(*(void**)conversion);
        }
        return;
    }
    
    /// <summary>
    /// Returns whichever buffer holds the converted text, either the inline one or the heap one, or
    /// null for null input.
    /// </summary>
    public static sbyte* GetW2AString(ATL.CW2A* conversion)
    {
        return *(sbyte**)conversion;
    }
    
    public static void FreeTempBuffer(ATL.CTempBuffer* buffer)
    {
        Deallocate(*(void**)buffer);
        return;
    }
    
    public static void InitW2A(ATL.CW2A* conversion, ushort* text, uint codePage)
    {
        // Null input yields a null result and raises no error.
        if (text == null)
        {
            *(void**)conversion = null;
        }
        else
        {
            // length counts the terminator, and size doubles it to give the byte budget for the
            // narrow string. For example, 63 characters give length 64 and size 128, which fits
            // inline, while 64 characters give size 130 and trigger malloc.
            int length = lstrlenW(text) + 1;
            int size = length * 2;
            if (size > 128)
            {
                *(void**)conversion = malloc((uint)size);
                if (*(void**)conversion == null)
                {
                    ThrowHResult(-2147024882);
                }
            }
            // Passing a length that includes the terminator makes the output null-terminated; a
            // zero return throws the converted last error.
            if (WideCharToMultiByte(codePage, 0, text, length, *(sbyte**)conversion, size, null, null) == 0)
            {
                ThrowLastWin32Error();
            }
        }
        return;
    }
    
    /// <summary>
    /// The node's data starts after an 8-byte header.
    /// </summary>
    public static void* GetNodeData(ATL._ATL_SAFE_ALLOCA_IMPL.CAtlSafeAllocBufferManager.CAtlSafeAllocBufferNode* node)
    {
        return (byte*)node + 8;
    }
    
    /// <summary>
    /// Throws on allocation failure, so the buffer field is only ever set to a non-null pointer.
    /// </summary>
    public static void AllocateHeapBuffer(ATL.CTempBuffer* buffer, uint size)
    {
        sbyte* data = (sbyte*)Allocate(size);
        if (data == null)
        {
            ThrowHResult(-2147024882);
        }
        *(void**)buffer = data;
        return;
    }
    
    /// <summary>
    /// Always reports success for every reason code without doing any work.
    /// </summary>
    public static int DllMain(void* hModule, uint ul_reason_for_call, void* lpReserved)
    {
        return 1;
    }
    
    /// <summary>
    /// Zeroes two 20-byte regions at offsets 4 and 24, the main handle at 0 and the open flag at
    /// 44. The two regions end at offsets 20 and 40, which SerialClose treats as handles.
    /// </summary>
    public static CSerial* ConstructSerial(CSerial* serial)
    {
        memset((byte*)serial + 4, 0, 20);
        memset((byte*)serial + 24, 0, 20);
        *(int*)serial = 0;
        *(int*)((byte*)serial + 44) = 0;
        return serial;
    }
    
    /// <summary>
    /// Destroying the block means closing any open port.
    /// </summary>
    public static void DestroySerial(CSerial* serial)
    {
        SerialClose(serial);
        return;
    }
    
    /// <summary>
    /// The port counts as open only when both the flag at 44 and the handle at 0 are non-zero. The
    /// result is 1 in both branches, so it does not show whether anything was closed. The handles
    /// at 20 and 40 are closed only if set, then the main handle is closed; both flag and handle
    /// are cleared so a repeat call does nothing.
    /// </summary>
    public static int SerialClose(CSerial* serial)
    {
        int result;
        if (*(int*)((byte*)serial + 44) == 0 || *(int*)serial == 0)
        {
            result = 1;
        }
        else
        {
            if (*(int*)((byte*)serial + 20) != 0)
            {
                CloseHandle(*(void**)((byte*)serial + 20));
            }
            if (*(int*)((byte*)serial + 40) != 0)
            {
                CloseHandle(*(void**)((byte*)serial + 40));
            }
            CloseHandle(*(void**)serial);
            *(int*)((byte*)serial + 44) = 0;
            *(int*)serial = 0;
            result = 1;
        }
        return result;
    }
    
    /// <summary>
    /// Returns 0 when the port is not open. Otherwise it returns the count of bytes handed to
    /// SerialSendByte, which equals size. A size of zero or less returns 0, and a size beyond the
    /// array length throws on indexing.
    /// </summary>
    public static int SerialSendData(CSerial* serial, byte[] buffer, int size)
    {
        int result;
        if (*(int*)((byte*)serial + 44) == 0 || *(int*)serial == 0)
        {
            result = 0;
        }
        else
        {
            uint sent = 0;
            for (int index = 0; index < size; index = index + 1)
            {
                // Bytes go out one at a time through SerialSendByte. Its result is not checked, so
                // sent counts attempts rather than confirmed writes.
                SerialSendByte(serial, (sbyte)buffer[index]);
                sent = sent + 1;
            }
            result = (int)sent;
        }
        return result;
    }
    
    /// <summary>
    /// Holds the line in the break state for duration milliseconds and blocks the caller for that
    /// long. The open flag is not checked and the Win32 results are ignored. After the cast, a
    /// negative duration becomes a large unsigned wait, for example -1 becomes 0xFFFFFFFF.
    /// </summary>
    public static void SerialSendBreak(CSerial* serial, int duration)
    {
        SetCommBreak(*(void**)serial);
        Sleep((uint)duration);
        ClearCommBreak(*(void**)serial);
        return;
    }
}

namespace MCSerialLoader
{
    /// <summary>
    /// Managed face of the serial port. It holds a pointer to one CSerial block in unmanaged memory
    /// and forwards each call to the matching Module function.
    /// </summary>
    public unsafe class MCSerial
    {
        public MCSerial()
        {
            // Allocates the block with malloc and initialises it through ConstructSerial, so the
            // methods below start with a closed port.
            m_pSerial = Module.ConstructSerial((CSerial*)Module.Allocate((uint)sizeof(CSerial)));
        }
        
        /// <summary>
        /// Port number and baud rate are passed unchanged to SerialOpen, which sets up the handles
        /// in the block.
        /// </summary>
        public int serOpen(int nPort, int nBaud)
        {
            return Module.SerialOpen(m_pSerial, nPort, nBaud);
        }
        
        /// <summary>
        /// Returns 1 whether or not a port was open.
        /// </summary>
        public int serClose()
        {
            return Module.SerialClose(m_pSerial);
        }
        
        /// <summary>
        /// Returns the number of bytes handed out, or 0 when the port is not open.
        /// </summary>
        public int serSendData(byte[] buffer, int size)
        {
            return Module.SerialSendData(m_pSerial, buffer, size);
        }
        
        public void serSendBreak(int duration)
        {
            Module.SerialSendBreak(m_pSerial, duration);
            return;
        }
        
        public int serReadData(byte[] buffer, int size)
        {
            return Module.SerialReadData(m_pSerial, buffer, size);
        }
        
        public int serReadDataWaiting()
        {
            return Module.SerialReadDataWaiting(m_pSerial);
        }
        
        /// <summary>
        /// Pointer to the unmanaged CSerial block, shared by every method of this instance.
        /// </summary>
        private CSerial* m_pSerial;
    }
}
