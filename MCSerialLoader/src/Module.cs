using System;
using System.Runtime.InteropServices;
using System.Text;

// The native types that serialDLL.cs names. Most are opaque, sized from the offsets the code uses
// in the 32-bit layout; only the Win32 structs handed to the OS carry their fields.
[StructLayout(LayoutKind.Sequential, Size = 48)]
struct CSerial { }
struct _OSVERSIONINFOA { }
struct _s__ThrowInfo { }
[StructLayout(LayoutKind.Sequential, Size = 16)]
struct tagVARIANT { }
struct HINSTANCE__ { }
[StructLayout(LayoutKind.Sequential, Size = 24)]
struct _RTL_CRITICAL_SECTION { }
struct _SECURITY_ATTRIBUTES { }
[StructLayout(LayoutKind.Sequential, Size = 20)]
struct _OVERLAPPED { }
struct HKEY__ { }
struct IUnknown { }

struct _DCB
{
    public uint DCBlength;
    public uint BaudRate;
    public uint Flags;
    public ushort wReserved;
    public ushort XonLim;
    public ushort XoffLim;
    public byte ByteSize;
    public byte Parity;
    public byte StopBits;
    public sbyte XonChar;
    public sbyte XoffChar;
    public sbyte ErrorChar;
    public sbyte EofChar;
    public sbyte EvtChar;
    public ushort wReserved1;
}

struct _COMMTIMEOUTS
{
    public uint ReadIntervalTimeout;
    public uint ReadTotalTimeoutMultiplier;
    public uint ReadTotalTimeoutConstant;
    public uint WriteTotalTimeoutMultiplier;
    public uint WriteTotalTimeoutConstant;
}

struct _COMSTAT
{
    public uint Flags;
    public uint cbInQue;
    public uint cbOutQue;
}

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    struct CTrace { }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    struct CTraceFileAndLineInfo { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CTraceCategory { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CAtlException { }
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    struct CComCriticalSection { }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    struct CAtlBaseModule { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CComBSTR { }
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    struct CComVariant { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CHandle { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CRegKey { }
    [StructLayout(LayoutKind.Sequential, Size = 44)]
    struct _ATL_WIN_MODULE70 { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CComPtrUntyped { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CComQIPtr { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CComPtr { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CComPtrBaseUntyped { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    struct CComPtrBase { }
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    struct CSimpleArray { }
    [StructLayout(LayoutKind.Sequential, Size = 132)]
    struct CW2A { }
    struct CTempBuffer { }

    namespace _ATL_SAFE_ALLOCA_IMPL
    {
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        struct CAtlSafeAllocBufferManager
        {
            [StructLayout(LayoutKind.Sequential, Size = 8)]
            public struct CAtlSafeAllocBufferNode { }
        }
    }
}

unsafe partial class Module
{
    public static uint platformCheckFlags;
    public static bool isWin9x;

    public static void ThrowHResult(int hr)
    {
        Marshal.ThrowExceptionForHR(hr);
        return;
    }

    /// <summary>
    /// A copy of the string; a null string stays null.
    /// </summary>
    public static ushort* CopyBSTR(ATL.CComBSTR* bstr)
    {
        ushort* copy = null;
        if (*(ushort**)bstr != null)
        {
            copy = SysAllocStringByteLen(*(sbyte**)bstr, SysStringByteLen(*(ushort**)bstr));
        }
        return copy;
    }

    public static void ConstructComPtrBaseUntyped(ATL.CComPtrBaseUntyped* pointer, int unknown)
    {
        *(int*)pointer = unknown;
        if (unknown != 0)
        {
            Marshal.AddRef((IntPtr)unknown);
        }
        return;
    }

    public static void ConstructComPtrBase(ATL.CComPtrBase* pointer, IUnknown* unknown)
    {
        *(IUnknown**)pointer = unknown;
        if (unknown != null)
        {
            Marshal.AddRef((IntPtr)unknown);
        }
        return;
    }

    public static void DestroyComPtrBase(ATL.CComPtrBase* pointer)
    {
        if (*(IUnknown**)pointer != null)
        {
            Marshal.Release((IntPtr)(*(IUnknown**)pointer));
        }
        return;
    }

    public static void AttachHandle(ATL.CHandle* handle, void* value)
    {
        *(int*)handle = (int)value;
        return;
    }

    public static void AttachKey(ATL.CRegKey* key, HKEY__* value)
    {
        *(HKEY__**)key = value;
        return;
    }

    public static sbyte** GetArrayElement(ATL.CSimpleArray* array, int index)
    {
        return *(sbyte***)array + index;
    }

    public static sbyte* AllocateTempBufferBytes(ATL.CTempBuffer* buffer, uint count)
    {
        AllocateHeapBuffer(buffer, count);
        return *(sbyte**)buffer;
    }

    /// <summary>
    /// Opens COM nPort at nBaud, 8 data bits, no parity, one stop bit. Returns 1 when the port is
    /// open (or already was) and 0 when any step fails; what was made by then is closed again.
    /// The block at 4 is for reads and the one at 24 for writes; their events sit at 20 and 40.
    /// </summary>
    public static int SerialOpen(CSerial* serial, int nPort, int nBaud)
    {
        if (*(int*)((byte*)serial + 44) != 0)
        {
            return 1;
        }
        void* file;
        fixed (byte* name = Encoding.ASCII.GetBytes("COM" + nPort + "\0"))
        {
            // GENERIC_READ | GENERIC_WRITE, not shared, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL | FILE_FLAG_OVERLAPPED.
            file = CreateFileA((sbyte*)name, 0xC0000000u, 0u, null, 3u, 0x40000080u, null);
        }
        if (file == (void*)-1)
        {
            return 0;
        }
        // A closed port keeps its old event handles and transfer state; start from a new object.
        ConstructSerial(serial);
        *(int*)serial = (int)file;
        // Marked open now so that SerialClose releases what is made below if a step fails.
        *(int*)((byte*)serial + 44) = 1;

        // A read returns at once with whatever is waiting.
        _COMMTIMEOUTS timeouts = new _COMMTIMEOUTS();
        timeouts.ReadIntervalTimeout = 0xFFFFFFFFu;
        _DCB dcb = new _DCB();
        dcb.DCBlength = (uint)sizeof(_DCB);
        int ok = SetCommTimeouts(file, &timeouts);
        *(int*)((byte*)serial + 20) = (int)CreateEventA(null, 1, 0, null);
        *(int*)((byte*)serial + 40) = (int)CreateEventA(null, 1, 0, null);
        if (ok == 0 || *(int*)((byte*)serial + 20) == 0 || *(int*)((byte*)serial + 40) == 0 || GetCommState(file, &dcb) == 0)
        {
            SerialClose(serial);
            return 0;
        }
        dcb.BaudRate = (uint)nBaud;
        dcb.ByteSize = 8;
        dcb.Parity = 0;     // NOPARITY
        dcb.StopBits = 0;   // ONESTOPBIT
        if (SetCommState(file, &dcb) == 0 || SetupComm(file, 10000u, 10000u) == 0)
        {
            SerialClose(serial);
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// Writes one byte through the write block; nonzero when it was written.
    /// </summary>
    public static int SerialSendByte(CSerial* serial, sbyte value)
    {
        uint written = 0;
        _OVERLAPPED* overlapped = (_OVERLAPPED*)((byte*)serial + 24);
        if (WriteFile(*(void**)serial, &value, 1u, &written, overlapped) == 0)
        {
            FinishPending(serial, overlapped, *(void**)((byte*)serial + 40), &written);
        }
        return (int)written;
    }

    /// <summary>
    /// After a failed ReadFile or WriteFile: when the error is ERROR_IO_PENDING, the transfer ends
    /// once its event is signalled, and transferred takes its count; it waits a second at most.
    /// </summary>
    public static void FinishPending(CSerial* serial, _OVERLAPPED* overlapped, void* transferEvent, uint* transferred)
    {
        if (GetLastError() == 997u && WaitForSingleObject(transferEvent, 1000u) == 0u)
        {
            GetOverlappedResult(*(void**)serial, overlapped, transferred, 0);
        }
    }

    /// <summary>
    /// The number of bytes waiting to be read; 0 when the port is not open.
    /// </summary>
    public static int SerialReadDataWaiting(CSerial* serial)
    {
        int result = 0;
        if (*(int*)((byte*)serial + 44) != 0 && *(int*)serial != 0)
        {
            uint errors = 0;
            _COMSTAT status = new _COMSTAT();
            ClearCommError(*(void**)serial, &errors, &status);
            result = (int)status.cbInQue;
        }
        return result;
    }

    /// <summary>
    /// Reads at most size bytes, and no more than are waiting, into buffer; returns the count read.
    /// </summary>
    public static int SerialReadData(CSerial* serial, byte[] buffer, int size)
    {
        uint read = 0;
        int count = SerialReadDataWaiting(serial);
        if (count > size)
        {
            count = size;
        }
        if (count > 0)
        {
            _OVERLAPPED* overlapped = (_OVERLAPPED*)((byte*)serial + 4);
            fixed (byte* data = buffer)
            {
                if (ReadFile(*(void**)serial, data, (uint)count, &read, overlapped) == 0)
                {
                    FinishPending(serial, overlapped, *(void**)((byte*)serial + 20), &read);
                }
            }
        }
        return (int)read;
    }
}
