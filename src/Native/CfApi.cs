/*
 * Mirrors the Windows Cloud Files API in cldapi.dll for a sync provider: the enums and structs
 * copy the native layouts, and CfApi holds the imports and HRESULT helpers. CfConnectSyncRoot
 * takes a table of callback registrations and returns a connection key. The system then raises
 * callbacks, each with a CF_CALLBACK_INFO and a pointer to parameters for that callback type. Each
 * request is answered through CfExecute, using the keys from that callback info and a
 * CF_OPERATION_PARAMETERS reply. The placeholder calls work on a SafeFileHandle, and every import
 * returns an int HRESULT for Succeeded, Failed or ThrowIfFailed.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CysaNex.Provider.Native;

/// <summary>
/// Signature the native side invokes for each registered callback; the delegate behind the function
/// pointer must stay referenced while the connection lives, or the garbage collector can free it
/// under native code.
/// </summary>
public delegate void CF_CALLBACK(ref CF_CALLBACK_INFO callbackInfo, nint callbackParameters);

public enum CF_IN_SYNC_STATE : int
{
    NotInSync = 0,
    InSync    = 1,
}

public enum CF_CALLBACK_TYPE : int
{
    FetchData               = 0,
    ValidateData            = 1,
    CancelFetchData         = 2,
    FetchPlaceholders       = 3,
    CancelFetchPlaceholders = 4,
    NotifyFileOpenCompletion  = 5,
    NotifyFileCloseCompletion = 6,
    NotifyDehydrate           = 7,
    NotifyDehydrateCompletion = 8,
    DeletePlaceholder         = 9,
    NotifyDeleteCompletion    = 10,
    NotifyRename              = 11,
    NotifyRenameCompletion    = 12,
    /// <summary>
    /// Ends the registration table handed to CfConnectSyncRoot; the native side stops reading
    /// entries at this type.
    /// </summary>
    None                    = -1,
}

/// <summary>
/// Offsets are set by hand for 64-bit pointers, with each nint and key taking 8 bytes. The gaps at
/// 4..8 after StructSize and 121..128 after PriorityHint are alignment padding, so this layout only
/// matches a 64-bit process.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct CF_CALLBACK_INFO
{
    [FieldOffset(0)] public uint StructSize;
    /// <summary>
    /// ConnectionKey, TransferKey and RequestKey are copied unchanged into CF_OPERATION_INFO when
    /// this callback is answered through CfExecute.
    /// </summary>
    [FieldOffset(8)] public CF_CONNECTION_KEY ConnectionKey;
    [FieldOffset(16)] public nint CallbackContext;
    [FieldOffset(24)] public nint VolumeGuidName;
    [FieldOffset(32)] public nint VolumeDosName;
    [FieldOffset(40)] public uint VolumeSectorSize;
    [FieldOffset(48)] public long SyncRootFileId;
    [FieldOffset(56)] public nint SyncRootIdentity;
    [FieldOffset(64)] public uint SyncRootIdentityLength;
    [FieldOffset(72)] public long FileId;
    [FieldOffset(80)] public long FileSize;
    [FieldOffset(88)] public nint FileIdentity;
    [FieldOffset(96)] public uint FileIdentityLength;
    [FieldOffset(104)] public nint NormalizedPath;
    [FieldOffset(112)] public CF_TRANSFER_KEY TransferKey;
    [FieldOffset(120)] public byte PriorityHint;
    [FieldOffset(128)] public nint CorrelationVector;
    [FieldOffset(136)] public nint ProcessInfo;
    [FieldOffset(144)] public CF_REQUEST_KEY RequestKey;
}

/// <summary>
/// Layout of the block that callbackParameters points to for FetchData; sequential order puts the
/// first long at offset 8, after the two 4-byte fields.
/// </summary>
public struct CF_CALLBACK_PARAMETERS_FETCH_DATA
{
    public uint ParamSize;
    public CF_CALLBACK_FETCH_DATA_FLAGS Flags;
    public long RequiredFileOffset;
    public long RequiredLength;
    public long OptionalFileOffset;
    public long OptionalLength;
    public long LastDehydrationTime;
    public uint LastDehydrationReason;
}

[Flags]
public enum CF_CALLBACK_FETCH_DATA_FLAGS : uint
{
    None               = 0x00000000,
    Recovery           = 0x00000001,
    ExplicitHydration  = 0x00000002,
}

/// <summary>
/// CharSet.Unicode marshals Pattern as a pointer to a UTF-16 string, so this struct is not
/// blittable and must be read through the marshaler.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct CF_CALLBACK_PARAMETERS_FETCH_PLACEHOLDERS
{
    public uint ParamSize;
    public CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS Flags;
    public string Pattern;
}

[Flags]
public enum CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS : uint
{
    None = 0x00000000,
}

/// <summary>
/// RelativeFileName is a raw pointer, so the UTF-16 name it points to must stay allocated until
/// CfCreatePlaceholders returns; the call fills Result and CreateUsn for each entry.
/// </summary>
public struct CF_PLACEHOLDER_CREATE_INFO
{
    public nint RelativeFileName;
    public CF_FS_METADATA FsMetadata;
    public nint FileIdentity;
    public uint FileIdentityLength;
    public CF_PLACEHOLDER_CREATE_FLAGS Flags;
    public int Result;
    public long CreateUsn;
}

public struct CF_FS_METADATA
{
    public FILE_BASIC_INFO BasicInfo;
    public long FileSize;
}

/// <summary>
/// The times are Windows FILETIME values in 100-nanosecond ticks; sequential layout pads after
/// FileAttributes to 40 bytes, so FileSize in CF_FS_METADATA lands at offset 40.
/// </summary>
public struct FILE_BASIC_INFO
{
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    public long ChangeTime;
    public uint FileAttributes;
}

public enum CF_PLACEHOLDER_INFO_CLASS : int
{
    Basic    = 0,
    Standard = 1,
}

/// <summary>
/// Each value is a distinct bit and values combine with bitwise OR; for example, MarkInSync |
/// Dehydrate gives 0x6.
/// </summary>
[Flags]
public enum CF_UPDATE_FLAGS : uint
{
    None                       = 0x00000000,
    VerifyInSync               = 0x00000001,
    MarkInSync                 = 0x00000002,
    Dehydrate                  = 0x00000004,
    EnableOnDemandPopulation   = 0x00000008,
    DisableOnDemandPopulation  = 0x00000010,
    RemoveFileIdentity         = 0x00000020,
    ClearInSync                = 0x00000040,
    RemoveProperty             = 0x00000080,
    PassthroughFsMetadata      = 0x00000100,
    AlwaysFull                 = 0x00000200,
    AllowPartial               = 0x00000400,
}

[Flags]
public enum CF_PLACEHOLDER_CREATE_FLAGS : uint
{
    None                       = 0x00000000,
    DisableOnDemandPopulation  = 0x00000001,
    MarkInSync                 = 0x00000002,
    Supersede                  = 0x00000004,
    AlwaysFull                 = 0x00000008,
}

[Flags]
public enum CF_CONVERT_FLAGS : uint
{
    None                       = 0x00000000,
    MarkInSync                 = 0x00000001,
    Dehydrate                  = 0x00000002,
    EnableOnDemandPopulation   = 0x00000004,
    AlwaysFull                 = 0x00000008,
}

public enum CF_PIN_STATE : int
{
    Unspecified = 0,
    Pinned      = 1,
    Unpinned    = 2,
    Excluded    = 3,
    Inherit     = 4,
}

[Flags]
public enum CF_CONNECT_FLAGS : uint
{
    None                       = 0x00000000,
    RequireProcessInfo         = 0x00000002,
    RequireFullFilePath        = 0x00000004,
    BlockSelfImplicitHydration = 0x00000008,
}

[Flags]
public enum CF_CREATE_FLAGS : uint
{
    None = 0x00000000,
    StopOnError = 0x00000001,
}

/// <summary>
/// Opaque 64-bit values issued by cldapi; the single field only reserves the native size and is
/// meant to be copied, not read.
/// </summary>
public struct CF_CONNECTION_KEY { public long Internal; }
public struct CF_TRANSFER_KEY  { public long Internal; }
public struct CF_REQUEST_KEY   { public long Internal; }

/// <summary>
/// Callback holds a native function pointer to a CF_CALLBACK delegate, and Type selects the
/// notification it serves.
/// </summary>
public struct CF_CALLBACK_REGISTRATION
{
    public CF_CALLBACK_TYPE Type;
    public nint Callback;
}

[Flags]
public enum CF_OPERATION_TRANSFER_DATA_FLAGS : uint
{
    None = 0x00000000,
}

public enum CF_OPERATION_TYPE : uint
{
    TransferData                   = 0,
    RetrieveData                   = 1,
    AckData                        = 2,
    RestartHydration               = 3,
    TransferPlaceholders           = 4,
    AckDehydrate                   = 5,
    AckDelete                      = 6,
    AckRename                      = 7,
}

[Flags]
public enum CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS : uint
{
    None             = 0x00000000,
    StopOnError      = 0x00000001,
    DisableOnDemand  = 0x00000002,
}

[Flags]
public enum CF_OPERATION_ACK_DELETE_FLAGS : uint
{
    None = 0x00000000,
}

/// <summary>
/// StructSize must equal this struct's own size, and Type must name the same group that is filled
/// in CF_OPERATION_PARAMETERS.
/// </summary>
public struct CF_OPERATION_INFO
{
    public uint StructSize;
    public CF_OPERATION_TYPE Type;
    public CF_CONNECTION_KEY ConnectionKey;
    public CF_TRANSFER_KEY TransferKey;
    public nint CorrelationVector;
    public nint SyncStatus;
    public CF_REQUEST_KEY RequestKey;
}

/// <summary>
/// A hand-built union: after ParamSize at 0, the three groups overlap from offset 8, so only the
/// group named by CF_OPERATION_INFO.Type may be set. Writing TransferPlaceholders_Array also
/// overwrites TransferData_Offset at 24.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
public struct CF_OPERATION_PARAMETERS
{
    [FieldOffset( 0)] public uint ParamSize;

    // TransferData
    [FieldOffset( 8)] public CF_OPERATION_TRANSFER_DATA_FLAGS  TransferData_Flags;
    [FieldOffset(12)] public int                               TransferData_CompletionStatus;
    /// <summary>
    /// Buffer points to Length bytes that are written starting at file Offset; it must stay valid
    /// until CfExecute returns.
    /// </summary>
    [FieldOffset(16)] public nint                              TransferData_Buffer;
    [FieldOffset(24)] public long                              TransferData_Offset;
    [FieldOffset(32)] public long                              TransferData_Length;

    // TransferPlaceholders
    [FieldOffset( 8)] public CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS TransferPlaceholders_Flags;
    [FieldOffset(12)] public int                                      TransferPlaceholders_CompletionStatus;
    [FieldOffset(16)] public uint                                     TransferPlaceholders_TotalCount;
    [FieldOffset(24)] public nint                                     TransferPlaceholders_Array;
    [FieldOffset(32)] public uint                                     TransferPlaceholders_Count;
    [FieldOffset(36)] public uint                                     TransferPlaceholders_EntriesProcessed;

    // NotifyDelete / AckDelete
    [FieldOffset( 8)] public CF_OPERATION_ACK_DELETE_FLAGS AckDelete_Flags;
    [FieldOffset(12)] public int                           AckDelete_CompletionStatus;
}

public static class CfApi
{
    private const string Dll = "cldapi.dll";

    // HRESULTs que aparecem sem serem erro de verdade e por isso ficam como
    // constantes nomeadas, evitando sprinkle de magic numbers:
    //
    //   HR_NOT_A_CLOUD_FILE (0x80070178, ERROR_NOT_A_CLOUD_FILE)
    //       CfGetPlaceholderInfo num item que não é placeholder.
    //
    //   HR_MORE_DATA (0x800700EA, ERROR_MORE_DATA)
    //       CfGetPlaceholderInfo com InfoBufferLength subdimensionado. Devolve
    //       o tamanho necessário em ReturnedLength.
    public const int HR_NOT_A_CLOUD_FILE = unchecked((int)0x80070178);
    public const int HR_MORE_DATA        = unchecked((int)0x800700EA);

    /// <summary>
    /// The key returned here goes to CfDisconnectSyncRoot and into each CF_OPERATION_INFO, and
    /// callbackTable must end with a None entry.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern int CfConnectSyncRoot(
        string syncRootPath,
        CF_CALLBACK_REGISTRATION[] callbackTable,
        nint callbackContext,
        CF_CONNECT_FLAGS connectFlags,
        out CF_CONNECTION_KEY connectionKey);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfDisconnectSyncRoot(CF_CONNECTION_KEY connectionKey);

    /// <summary>
    /// entriesProcessed reports how many entries were handled, and each entry's Result carries its
    /// own HRESULT.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern int CfCreatePlaceholders(
        string baseDirectoryPath,
        CF_PLACEHOLDER_CREATE_INFO[] placeholderArray,
        uint placeholderCount,
        CF_CREATE_FLAGS createFlags,
        out uint entriesProcessed);

    // Responde a callbacks (TRANSFER_DATA, TRANSFER_PLACEHOLDERS, etc.).
    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfExecute(
        ref CF_OPERATION_INFO opInfo,
        ref CF_OPERATION_PARAMETERS opParams);

    /// <summary>
    /// Pointer arguments take 0 to leave that part unchanged, and overlapped 0 makes the call
    /// synchronous.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfUpdatePlaceholder(
        SafeFileHandle fileHandle,
        nint fsMetadata,
        nint fileIdentity,
        uint fileIdentityLength,
        nint dehydrateRangeArray,
        uint dehydrateRangeCount,
        CF_UPDATE_FLAGS updateFlags,
        out long updateUsn,
        nint overlapped);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfGetPlaceholderInfo(
        SafeFileHandle fileHandle,
        CF_PLACEHOLDER_INFO_CLASS infoClass,
        nint infoBuffer,
        uint infoBufferLength,
        out uint returnedLength);

    /// <summary>
    /// fileIdentity, if non-zero, points to fileIdentityLength bytes that are stored with the new
    /// placeholder.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfConvertToPlaceholder(
        SafeFileHandle fileHandle,
        nint fileIdentity,
        uint fileIdentityLength,
        CF_CONVERT_FLAGS convertFlags,
        out long convertUsn,
        nint overlapped);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfSetPinState(
        SafeFileHandle fileHandle,
        CF_PIN_STATE pinState,
        uint pinFlags,
        nint overlapped);

    [DllImport(Dll, ExactSpelling = true)]
    public static extern int CfDehydratePlaceholder(
        SafeFileHandle fileHandle,
        long startingOffset,
        long length,
        uint dehydrateFlags,
        nint overlapped);

    /// <summary>
    /// Success depends only on the sign bit: 0 and positive codes such as 1 succeed, while
    /// HR_MORE_DATA is negative as an int and counts as failure.
    /// </summary>
    public static bool Succeeded(int hr) => hr >= 0;
    public static bool Failed(int hr) => hr < 0;

    /// <summary>
    /// Example: hr = HR_NOT_A_CLOUD_FILE with context "x" gives a message ending
    /// HRESULT=0x80070178. The uint cast prints the bits instead of a negative decimal, and the
    /// COMException keeps hr as its HResult.
    /// </summary>
    public static void ThrowIfFailed(int hr, string context)
    {
        if (Failed(hr))
            throw new COMException($"CFAPI falhou em '{context}': HRESULT=0x{(uint)hr:X8}", hr);
    }
}
