/*
 * Wraps downloads through the Background Intelligent Transfer Service. COM interfaces, declared by
 * vtable order, let managed code create or open a job, set its source, target and limits, and read
 * its state, progress and error. Static helpers turn a state or an error into text, check a
 * finished file's size and SHA-256 against expected values, and delete files while ignoring common
 * failures. The helpers keep no state of their own and can be called in any order.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace App.Security;

/// <summary>
/// Helpers and COM declarations for downloads through the Background
/// Intelligent Transfer Service.
/// </summary>
public static class BackgroundTransfer
{
    /// <summary>
    /// Deletes a file and ignores I/O and permission failures; any other exception still reaches
    /// the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool MatchesHash(string path, string expectedSha256, long expectedSize)
    {
        // Length is compared first, so a file of the wrong size is rejected without reading or
        // hashing it.
        if (new FileInfo(path).Length != expectedSize)
        {
            return false;
        }

        using (var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
        {
            // Convert.ToHexString yields uppercase hex, so the comparison ignores case and a
            // lowercase expected digest still matches.
            return Convert.ToHexString(SHA256.HashData(stream))
                .Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Builds a message from the job's error object and falls back step by step. If the error
    /// object cannot be fetched, the COM exception's message is returned. If the description cannot
    /// be fetched, only the prefix and the code are returned.
    /// </summary>
    private static string DescribeError(ITransferJob job)
    {
        try
        {
            job.GetError(out var error);
            // The first count, the error context, is discarded; only the code goes into the
            // message.
            error.GetCounts(out _, out var code);
            try
            {
                error.GetErrorDescription(0, out var text);
                try
                {
                    return LiteralStrings.z()
                        + code.ToString(LiteralStrings.aA())
                        + LiteralStrings.e()
                        + Marshal.PtrToStringUni(text)?.Trim();
                }
                finally
                {
                    // The description is copied into a managed string first; its native buffer is
                    // then released here, whether or not building the message succeeded.
                    Marshal.FreeCoTaskMem(text);
                }
            }
            catch (COMException)
            {
                return LiteralStrings.z() + code.ToString(LiteralStrings.aA());
            }
        }
        catch (COMException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Four states get their own text; any other, for example Suspended, falls back to its enum
    /// name.
    /// </summary>
    private static string DescribeState(TransferState state) => state switch
    {
        TransferState.Queued => LiteralStrings.aa(),
        TransferState.Connecting => LiteralStrings.aB(),
        TransferState.Transferring => LiteralStrings.ab(),
        TransferState.TransientError => LiteralStrings.aC(),
        _ => state.ToString(),
    };

    /// <summary>
    /// GetState marshals the service's numeric state straight into this enum, so each number must
    /// stay as declared.
    /// </summary>
    private enum TransferState
    {
        Queued = 0,
        Connecting = 1,
        Transferring = 2,
        Suspended = 3,
        Error = 4,
        TransientError = 5,
        Transferred = 6,
        Acknowledged = 7,
        Cancelled = 8,
    }

    /// <summary>
    /// A 16-byte value passed by copy to SetDwordFlags. The flag sits in its first four bytes, and
    /// the remaining bytes stay zero unless written.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private struct DwordBlock
    {
        [FieldOffset(0)]
        public uint Dword;
    }

    [ComImport]
    [Guid("5ce34c0d-0dc9-4c1f-897c-daa1b78cee7c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITransferFactory
    {
        void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string displayName, int type, out Guid id, out ITransferJob job);

        void OpenJob(ref Guid id, out ITransferJob job);
    }

    [ComImport]
    [Guid("e847030c-bbba-4657-af6d-484aa42bf1fe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITransferCollection
    {
        /// <summary>
        /// These placeholder methods only hold vtable positions. For an IUnknown interface, each
        /// method's slot follows declaration order, so removing or reordering one moves
        /// SetDwordFlags onto a different native method.
        /// </summary>
        void CollectionSlot01();
        void CollectionSlot02();
        void CollectionSlot03();
        void CollectionSlot04();
        void CollectionSlot05();
        void CollectionSlot06();
        void CollectionSlot07();
        void CollectionSlot08();
        void CollectionSlot09();
        void CollectionSlot10();
        void CollectionSlot11();
        void CollectionSlot12();
        void CollectionSlot13();
        void CollectionSlot14();
        void CollectionSlot15();
        void CollectionSlot16();
        void CollectionSlot17();
        void CollectionSlot18();
        void CollectionSlot19();
        void CollectionSlot20();
        void CollectionSlot21();
        void CollectionSlot22();
        void CollectionSlot23();
        void CollectionSlot24();
        void CollectionSlot25();
        void CollectionSlot26();
        void CollectionSlot27();
        void CollectionSlot28();
        void CollectionSlot29();
        void CollectionSlot30();
        void CollectionSlot31();
        void CollectionSlot32();
        void CollectionSlot33();
        void CollectionSlot34();
        void CollectionSlot35();
        void CollectionSlot36();
        void CollectionSlot37();
        void CollectionSlot38();
        void CollectionSlot39();
        void CollectionSlot40();
        void CollectionSlot41();
        void CollectionSlot42();
        void CollectionSlot43();
        void CollectionSlot44();
        void CollectionSlot45();
        void CollectionSlot46();
        void CollectionSlot47();
        void CollectionSlot48();
        void CollectionSlot49();
        void CollectionSlot50();

        void SetDwordFlags(int property, DwordBlock value);
    }

    /// <summary>
    /// GetProgress fills these fields in sequence, so their order and widths must match the native
    /// structure.
    /// </summary>
    private struct TransferProgress
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }

    [ComImport]
    [Guid("37668d37-507e-4160-9316-26306d150b12")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITransferJob
    {
        /// <summary>
        /// Uses the same slot padding as the collection interface; each named method depends on how
        /// many placeholders come before it.
        /// </summary>
        void JobSlot01();

        void SetSourceAndTarget([MarshalAs(UnmanagedType.LPWStr)] string source, [MarshalAs(UnmanagedType.LPWStr)] string target);

        void JobSlot02();
        void JobSlot03();
        void JobSlot04();
        void JobSlot05();
        void JobSlot06();
        void JobSlot07();
        void JobSlot08();

        void GetProgress(out TransferProgress progress);

        void JobSlot09();

        void GetState(out TransferState state);

        void GetError(out ITransferError error);

        void JobSlot10();

        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name);

        void JobSlot11();
        void JobSlot12();
        void JobSlot13();

        void SetPriority(int priority);

        void JobSlot14();
        void JobSlot15();
        void JobSlot16();
        void JobSlot17();
        void JobSlot18();

        void SetRetryLimit(uint seconds);

        void JobSlot19();

        void SetTimeout(uint seconds);
    }

    [ComImport]
    [Guid("19c613a0-fcb8-4f28-81ae-897c3d078f81")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITransferError
    {
        void GetCounts(out int context, out int code);

        void ErrorSlot01();

        void GetErrorDescription(uint languageId, out nint description);
    }
}
