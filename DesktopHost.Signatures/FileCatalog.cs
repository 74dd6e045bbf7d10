/*
 * Checks a directory of files against a signed security catalog using wintrust.dll. Verify checks
 * the catalog's Authenticode signature, then lets VerifyMembersOnWindows open the catalog, collect
 * the hash tags and file names of its members, and hash every file under the directory with the
 * same catalog admin context. A member failure is reported before the signature result, and the
 * signature only decides the verdict once every file matched. The admin context and catalog handle
 * are opened first and released last, around all hashing.
 */
namespace DesktopHost.Signatures;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Windows security catalogs: a signed list of file hashes that vouches for a
/// whole set of files at once.
/// </summary>
public static partial class FileCatalog
{
    /// <summary>
    /// Check that every file under <paramref name="directory"/> is listed in
    /// the catalog with the hash it has, and that the catalog itself is signed
    /// by one of the <paramref name="expected"/> publishers.
    /// </summary>
    /// <param name="directory">The files the catalog should vouch for.</param>
    /// <param name="catalogPath">The <c>.cat</c> file; not itself a member.</param>
    /// <param name="expected">Publishers the catalog may be signed by; at least one.</param>
    public static CatalogCheck Verify(string directory, string catalogPath, IReadOnlyCollection<Publisher> expected)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentException.ThrowIfNullOrEmpty(catalogPath);

        // The full path is what the directory walk compares against, so the catalog file is
        // skipped even when it lies inside the directory.
        string catalog = Path.GetFullPath(catalogPath);
        SignatureCheck signature = Authenticode.Verify(catalog, expected);

        // Member checking runs even when the signature check failed, so a bad member wins over an
        // untrusted catalog in the result.
        CatalogCheck members = VerifyMembersOnWindows(Path.GetFullPath(directory), catalog);
        if (members.Verdict != CatalogVerdict.Verified)
        {
            return members;
        }

        // The verdict is Verified only when both the members and the signature pass; the signature
        // check is attached either way.
        return signature.IsTrusted
            ? new CatalogCheck(CatalogVerdict.Verified, signature)
            : new CatalogCheck(CatalogVerdict.CatalogNotTrusted, signature);
    }

    [SupportedOSPlatform("windows")]
    private static CatalogCheck VerifyMembersOnWindows(string directory, string catalog)
    {
        // The context fixes SHA256 as the hash algorithm, so HashTag produces tags comparable with
        // those the catalog stores.
        if (!CryptCATAdminAcquireContext2(out nint admin, nint.Zero, "SHA256", nint.Zero, 0))
        {
            throw new InvalidOperationException($"No catalog context (0x{Marshal.GetLastPInvokeError():X8}).");
        }

        // A catalog that cannot be opened is reported as untrusted with an Invalid signature
        // rather than thrown; the context is released here because the try/finally below starts
        // only after the handle is valid.
        nint handle = CryptCATOpen(catalog, OpenExisting, nint.Zero, 0, 0);
        if (handle == InvalidHandle)
        {
            CryptCATAdminReleaseContext(admin, 0);
            return new CatalogCheck(CatalogVerdict.CatalogNotTrusted, new SignatureCheck(SignatureVerdict.Invalid));
        }

        try
        {
            // Tags are the hashes the catalog lists; names are the file names its members carry.
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both sets ignore case, so hex tags in either case and file names differing only in
            // case still match.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (nint member = CryptCATEnumerateMember(handle, nint.Zero); member != nint.Zero;
                 member = CryptCATEnumerateMember(handle, member))
            {
                // CRYPTCATMEMBER: { DWORD cbStruct; LPWSTR pwszReferenceTag; ... }
                if (Marshal.PtrToStringUni(Marshal.ReadIntPtr(member, nint.Size)) is { } tag)
                {
                    // The member's reference tag sits at offset nint.Size: cbStruct is a four-byte
                    // DWORD padded to pointer width.
                    tags.Add(tag);
                }

                // CRYPTCATATTRIBUTE: { DWORD cbStruct; LPWSTR tag; DWORD type; DWORD cbValue; BYTE* pbValue; ... }
                nint attribute = CryptCATGetAttrInfo(handle, member, "File");
                // The value pointer follows cbStruct padded to pointer width, the tag pointer and
                // two DWORDs: 8+8+8 = 24 on 64-bit, 4+4+8 = 16 on 32-bit, which is 2 * nint.Size +
                // 8.
                if (attribute != nint.Zero &&
                    Marshal.PtrToStringUni(Marshal.ReadIntPtr(attribute, 2 * nint.Size + 8)) is { } name)
                {
                    // The File attribute value may carry a trailing NUL, so it is trimmed before
                    // the name is stored.
                    names.Add(name.TrimEnd('\0'));
                }
            }

            // The walk includes every subdirectory, and it stops at the first file whose hash is
            // not among the tags, so only that file is reported.
            foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                if (string.Equals(Path.GetFullPath(file), catalog, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string relative = Path.GetRelativePath(directory, file);
                if (!tags.Contains(HashTag(admin, file)))
                {
                    // A file whose bare name or directory-relative path is a catalog member but
                    // whose hash is not listed counts as changed, for example an edited
                    // bin\app.dll listed as app.dll; otherwise it is unknown to the catalog.
                    return names.Contains(Path.GetFileName(file)) || names.Contains(relative)
                        ? new CatalogCheck(CatalogVerdict.MemberHashMismatch, File: relative)
                        : new CatalogCheck(CatalogVerdict.MemberNotInCatalog, File: relative);
                }
            }

            return new CatalogCheck(CatalogVerdict.Verified);
        }
        finally
        {
            CryptCATClose(handle);
            CryptCATAdminReleaseContext(admin, 0);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string HashTag(nint admin, string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        uint size = 0;
        // The first call passes no buffer, so it only reports the hash size in size; its result is
        // ignored and the second call fills the buffer.
        CryptCATAdminCalcHashFromFileHandle2(admin, stream.SafeFileHandle.DangerousGetHandle(), ref size, null, 0);
        var hash = new byte[size];
        if (!CryptCATAdminCalcHashFromFileHandle2(admin, stream.SafeFileHandle.DangerousGetHandle(), ref size, hash, 0))
        {
            throw new IOException($"Could not hash {file} (0x{Marshal.GetLastPInvokeError():X8}).");
        }

        // The hash is turned into an uppercase hex string, the form compared with the catalog's
        // tags.
        return Convert.ToHexString(hash, 0, (int)size);
    }

    private const uint OpenExisting = 3;
    /// <summary>
    /// CryptCATOpen reports failure with this all-ones handle rather than zero.
    /// </summary>
    private static readonly nint InvalidHandle = -1;

    [LibraryImport("wintrust.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminAcquireContext2(
        out nint catAdmin, nint subsystem, string hashAlgorithm, nint strongHashPolicy, uint flags);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminReleaseContext(nint catAdmin, uint flags);

    [LibraryImport("wintrust.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminCalcHashFromFileHandle2(
        nint catAdmin, nint file, ref uint hashSize, byte[]? hash, uint flags);

    [LibraryImport("wintrust.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint CryptCATOpen(string fileName, uint openFlags, nint provider, uint publicVersion, uint encodingType);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATClose(nint catalog);

    [LibraryImport("wintrust.dll")]
    private static partial nint CryptCATEnumerateMember(nint catalog, nint previous);

    [LibraryImport("wintrust.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint CryptCATGetAttrInfo(nint catalog, nint member, string referenceTag);
}
