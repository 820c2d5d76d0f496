/*
 * Declares Win32 kernel32 serial-port and file entry points with the structs they marshal, and
 * turns Win32 error codes into IOException. A handle from CreateFile is what the comm functions
 * (state, timeouts, masks, breaks, purges, errors) and ReadFile/WriteFile take. For handles opened
 * with FILE_FLAG_OVERLAPPED, the NativeOverlapped overloads apply, and their outcome is collected
 * through GetOverlappedResult. Every import sets SetLastError, so after a false or zero return the
 * error code can be read with Marshal.GetLastWin32Error and passed to InternalResources, which
 * looks up the system text with FormatMessage and throws. The classes hold no shared state, only
 * declarations and static helpers.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;


namespace BranoRa {
  /// <summary>
  /// Marked not CLS compliant because its members expose unsigned and pointer types such as uint
  /// fields and byte* parameters.
  /// </summary>
  [CLSCompliant(false)]
  internal class UnsafeNativeMethods {
    /// <summary>
    /// Filled by GetCommProperties; fields are marshaled in declared order, so reordering or
    /// retyping them breaks the native layout, with short standing for the Win32 WORD members and
    /// int for DWORD.
    /// </summary>
    public struct COMMPROP {
      public short wPacketLength;
      public short wPacketVersion;
      public int dwServiceMask;
      public int dwReserved1;
      public int dwMaxTxQueue;
      public int dwMaxRxQueue;
      public int dwMaxBaud;
      public int dwProvSubType;
      public int dwProvCapabilities;
      public int dwSettableParams;
      public int dwSettableBaud;
      public short wSettableData;
      public short wSettableStopParity;
      public int dwCurrentTxQueue;
      public int dwCurrentRxQueue;
      public int dwProvSpec1;
      public int dwProvSpec2;
      public string wcProvChar;
    }

    /// <summary>
    /// Passed to SetCommTimeouts; values are milliseconds, and a read's total timeout is the
    /// multiplier times the bytes requested plus the constant, e.g. multiplier 10 and constant 100
    /// give 100 + 10 * 50 = 600 ms for a 50-byte read.
    /// </summary>
    public struct COMMTIMEOUTS {
      public int ReadIntervalTimeout;
      public int ReadTotalTimeoutMultiplier;
      public int ReadTotalTimeoutConstant;
      public int WriteTotalTimeoutMultiplier;
      public int WriteTotalTimeoutConstant;
    }

    /// <summary>
    /// Serial line configuration read by GetCommState and written by SetCommState; Flags packs the
    /// native DCB bit fields into one uint, and field order must match the native struct because
    /// marshaling is sequential.
    /// </summary>
    internal struct DCB {
      public uint DCBlength;
      public uint BaudRate;
      public uint Flags;
      public ushort wReserved;
      public ushort XonLim;
      public ushort XoffLim;
      public byte ByteSize;
      public byte Parity;
      public byte StopBits;
      public byte XonChar;
      public byte XoffChar;
      public byte ErrorChar;
      public byte EofChar;
      public byte EvtChar;
      public ushort wReserved1;
    }

    /// <summary>
    /// Possible GetFileType results; a serial port handle reports FILE_TYPE_CHAR.
    /// </summary>
    internal const int FILE_TYPE_CHAR = 0x0002;
    internal const int FILE_TYPE_DISK = 0x0001;

    internal const int FILE_TYPE_PIPE = 0x0003;

    internal const int FILE_TYPE_UNKNOWN = 0x0000;
    /// <summary>
    /// CreateFile creation dispositions; OPEN_EXISTING fails when the target does not exist and is
    /// the disposition a COM port needs.
    /// </summary>
    internal const int OPEN_EXISTING = 0x03;
    internal const int OPEN_ALWAYS = 0x04;
    internal const int FILE_FLAG_NOBUFFERING = 0x20000000;
    /// <summary>
    /// Makes CreateFile return a handle for asynchronous I/O; such a handle needs a
    /// NativeOverlapped on every ReadFile, WriteFile and WaitCommEvent call.
    /// </summary>
    internal const int FILE_FLAG_OVERLAPPED = unchecked((int)0x40000000);
    internal const int FILE_ATTRIBUTE_NORMAL = unchecked(0x00000080);

    /// <summary>
    /// Returns a SafeFileHandle whose IsInvalid is true on failure, with the error code then
    /// available from Marshal.GetLastWin32Error; BestFitMapping is off so path characters with no
    /// ANSI form are not silently replaced by look-alikes.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CreateFile", BestFitMapping = false)]
    public static extern SafeFileHandle CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr securityAttrs, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);


    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpDCB: LPDCB->_DCB*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "GetCommState")]
    public static extern bool GetCommState(SafeFileHandle hFile, ref DCB lpDCB);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpDCB: LPDCB->_DCB*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "SetCommState")]
    public static extern bool SetCommState(SafeFileHandle hFile, [InAttribute()] ref DCB lpDCB);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpModemStat: LPDWORD->DWORD*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "GetCommModemStatus")]
    public static extern bool GetCommModemStatus(SafeFileHandle hFile, ref int lpModemStat);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///dwInQueue: DWORD->unsigned int
    ///dwOutQueue: DWORD->unsigned int
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "SetupComm")]
    public static extern bool SetupComm(SafeFileHandle hFile, int dwInQueue, int dwOutQueue);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpCommTimeouts: LPCOMMTIMEOUTS->_COMMTIMEOUTS*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "SetCommTimeouts")]
    public static extern bool SetCommTimeouts(SafeFileHandle hFile, ref COMMTIMEOUTS lpCommTimeouts);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "SetCommBreak")]
    public static extern bool SetCommBreak(SafeFileHandle hFile);

    /// <summary>
    /// Ends the break state that SetCommBreak starts; the line stays in break until this is called.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "ClearCommBreak")]
    public static extern bool ClearCommBreak(SafeFileHandle hFile);

    /// <summary>
    /// Receives queue and hold status from ClearCommError; the constants are bit masks tested
    /// against Flags, e.g. Flags &amp; fCtsHold is nonzero while sending waits for CTS, and cbInQue
    /// counts received bytes not yet read while cbOutQue counts bytes not yet sent.
    /// </summary>
    public struct COMSTAT {
      public const uint fCtsHold = 0x1;
      public const uint fDsrHold = 0x2;
      public const uint fRlsdHold = 0x4;
      public const uint fXoffHold = 0x8;
      public const uint fXoffSent = 0x10;
      public const uint fEof = 0x20;
      public const uint fTxim = 0x40;
      public uint Flags;
      public uint cbInQue;
      public uint cbOutQue;
    }

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpErrors: LPDWORD->DWORD*
    ///lpStat: LPCOMSTAT->_COMSTAT*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "ClearCommError")]
    public static extern bool ClearCommError(SafeFileHandle hFile, ref int lpErrors, ref COMSTAT lpStat);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpErrors: LPDWORD->DWORD*
    ///lpStat: LPCOMSTAT->_COMSTAT*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "ClearCommError")]
    public static extern bool ClearCommError(SafeFileHandle hFile, ref int lpErrors, IntPtr lpStat);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///dwFlags: DWORD->unsigned int
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "PurgeComm")]
    public static extern bool PurgeComm(SafeFileHandle hFile, uint dwFlags);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "FlushFileBuffers")]
    public static extern bool FlushFileBuffers(SafeFileHandle hFile);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpCommProp: LPCOMMPROP->_COMMPROP*
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "GetCommProperties")]
    public static extern bool GetCommProperties(SafeFileHandle hFile, ref COMMPROP lpCommProp);

    /// <summary>
    /// Overlapped read: the count pointer may be IntPtr.Zero because the count is taken later from
    /// GetOverlappedResult, and a zero return with last error ERROR_IO_PENDING means the read is
    /// still in progress.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "ReadFile")]
    public unsafe static extern int ReadFile(SafeFileHandle handle, byte* bytes, int numBytesToRead, IntPtr numBytesRead, NativeOverlapped* overlapped);

    /// <summary>
    /// Synchronous read for a handle opened without FILE_FLAG_OVERLAPPED: pass IntPtr.Zero as
    /// overlapped and the count arrives in numBytesRead; a nonzero return means success.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "ReadFile")]
    public unsafe static extern int ReadFile(SafeFileHandle handle, byte* bytes, int numBytesToRead, out int numBytesRead, IntPtr overlapped);

    /// <summary>
    /// Overlapped write, completed through GetOverlappedResult the same way as the overlapped
    /// ReadFile.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "WriteFile")]
    public unsafe static extern int WriteFile(SafeFileHandle handle, byte* bytes, int numBytesToWrite, IntPtr numBytesWritten, NativeOverlapped* lpOverlapped);

    /// <summary>
    /// Synchronous write; numBytesWritten can come back smaller than numBytesToWrite when a write
    /// timeout expires.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "WriteFile")]
    public unsafe static extern int WriteFile(SafeFileHandle handle, byte* bytes, int numBytesToWrite, out int numBytesWritten, IntPtr lpOverlapped);

    //*********************************
    //*  File API wrappers            *
    //*********************************

    /// Return Type: int
    ///hFile: HANDLE->void*
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileType")]
    public static extern int GetFileType(Microsoft.Win32.SafeHandles.SafeFileHandle hFile);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    [DllImport("kernel32.dll", EntryPoint = "EscapeCommFunction", SetLastError = true)]
    public static extern bool EscapeCommFunction(SafeFileHandle hFile, [In] int dwFunc);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpEvtMask: LPDWORD->int*
    ///lpOverlapped: LPOVERLAPPED->_OVERLAPPED*
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "WaitCommEvent")]
    internal static extern unsafe bool WaitCommEvent(SafeFileHandle hFile, ref int lpEvtMask, NativeOverlapped* lpOverlapped);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpEvtMask: LPDWORD->int*
    ///lpOverlapped: LPOVERLAPPED->_OVERLAPPED*
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "WaitCommEvent")]
    public static extern unsafe bool WaitCommEvent(SafeFileHandle hFile, int* lpEvtMask, NativeOverlapped* lpOverlapped);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///dwEvtMask: DWORD->unsigned int
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "SetCommMask")]
    public static extern bool SetCommMask(SafeFileHandle hFile, int dwEvtMask);

    /// Return Type: BOOL->int
    ///hFile: HANDLE->void*
    ///lpOverlapped: LPOVERLAPPED->_OVERLAPPED*
    ///lpNumberOfBytesTransferred: LPDWORD->DWORD*
    ///bWait: BOOL->int
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "GetOverlappedResult")]
    public static extern unsafe bool GetOverlappedResult(SafeFileHandle hFile, NativeOverlapped* lpOverlapped, ref int lpNumberOfBytesTransferred, [In, MarshalAs(UnmanagedType.Bool)] bool bWait);

    /// <summary>
    /// Returns the number of characters written into lpBuffer, or zero on failure; nSize must not
    /// exceed the buffer's capacity.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "FormatMessage")]
    public static extern int FormatMessage(int dwFlags, HandleRef lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr arguments);
  }


  /// <summary>
  /// Converts Win32 error codes into message text and HRESULTs and raises them as IOException.
  /// </summary>
  public class InternalResources {
    // This method returns the system message text for a Win32 error code.
    public static string GetMessage(int errorCode) {
      // The capacity of 512 is also passed as nSize below, which caps how much text FormatMessage
      // may write.
      StringBuilder sb = new StringBuilder(512);
      // Language 0 lets the system pick the language and the null HandleRef supplies no message
      // source, so the text comes from the system table for errorCode.
      int result = UnsafeNativeMethods.FormatMessage(12800, new HandleRef(null, IntPtr.Zero), errorCode, 0, sb, sb.Capacity, IntPtr.Zero);
      // A zero count means no message was found for the code, which falls through to the fixed
      // text.
      if (result != 0) {
        return sb.ToString();
      }

      return "Unknown Error";
    }


    /// <summary>
    /// Builds a failure HRESULT in the Win32 facility from a Win32 code, e.g. error 5 gives
    /// 0x80070005, which IOException keeps as its HResult.
    /// </summary>
    public static int MakeHrFromErrorCode(int errorCode) {
      return unchecked((int)0x80070000 | (int)errorCode);
    }

    // Win32IOError (without a path)
    public static void WinIOError() {
      // Must run right after the failing P/Invoke, since any later call that sets the last error
      // replaces the code.
      int errorCode = Marshal.GetLastWin32Error();

      throw new IOException(GetMessage(errorCode), MakeHrFromErrorCode(errorCode));
    }
    /// <summary>
    /// Same as the overload above, but for an error code the caller has already captured.
    /// </summary>
    public static void WinIOError(int error_code, string message) {
      throw new IOException(GetMessage(error_code), MakeHrFromErrorCode(error_code));
    }
  }
}
