/*
 * Checks a file's Authenticode signature through wintrust.dll and turns the outcome into a
 * SignatureCheck. Verify checks the arguments and resolves the full path. VerifyOnWindows then
 * marshals the path and a WintrustFileInfo into unmanaged memory and runs a verify action. On
 * success, SignerOf walks the provider state to the first signer's certificate, whose subject is
 * compared against the expected publishers. The finally block always issues the close action with
 * the same action and data, then frees both unmanaged blocks.
 */
namespace DesktopHost.Signatures;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Authenticode signatures, checked with WinVerifyTrust.
/// </summary>
public static partial class Authenticode
{
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeWholeChain = 1;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdRevocationCheckChainExcludeRoot = 0x80;
    private const uint WtdDisableMd2Md4 = 0x2000;

    private const int TrustESucceeded = 0;
    private const int TrustEProviderUnknown = unchecked((int)0x800B0001);
    private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
    private const int TrustENoSignature = unchecked((int)0x800B0100);

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Check a file's Authenticode signature and the publisher behind it.
    /// </summary>
    /// <param name="path">The .msix, .exe or .msi.</param>
    /// <param name="expected">Publishers the installer may be signed by; at least one.</param>
    public static SignatureCheck Verify(string path, IReadOnlyCollection<Publisher> expected)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(expected);

        // An empty list would make every validly signed file come out as UnexpectedPublisher, so
        // it is rejected before any native call.
        if (expected.Count == 0)
        {
            throw new ArgumentException("Name at least one expected publisher.", nameof(expected));
        }

        // The existence check, WinVerifyTrust and the exception's file name all use this resolved
        // path.
        string full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            throw new FileNotFoundException("No file to check.", full);
        }

        return VerifyOnWindows(full, expected);
    }

    [SupportedOSPlatform("windows")]
    private static SignatureCheck VerifyOnWindows(
        string path,
        IReadOnlyCollection<Publisher> expected)
    {
        Guid action = GenericVerifyV2;

        // WinVerifyTrust reads this UTF-16 copy of the path through FilePath; the copy is freed
        // only in the finally block.
        nint filePath = Marshal.StringToHGlobalUni(path);
        var fileInfo = new WintrustFileInfo
        {
            CbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            FilePath = filePath,
        };

        // The struct is copied into this buffer inside the try, and data.File points at it.
        nint fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        var data = new WintrustData
        {
            CbStruct = (uint)Marshal.SizeOf<WintrustData>(),
            UiChoice = WtdUiNone,
            RevocationChecks = WtdRevokeWholeChain,
            UnionChoice = WtdChoiceFile,
            File = fileInfoPtr,
            StateAction = WtdStateActionVerify,
            ProvFlags = WtdRevocationCheckChainExcludeRoot | WtdDisableMd2Md4,
        };

        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // With no UI, revocation checks on the whole chain except the root, and the verify
            // state action, the call returns an HRESULT and leaves provider state in
            // data.StateData for SignerOf.
            int result = WinVerifyTrust(nint.Zero, ref action, ref data);

            // These three codes are reported as NotSigned rather than Invalid, keeping the raw
            // code for display.
            if (result is TrustEProviderUnknown or TrustESubjectFormUnknown or TrustENoSignature)
            {
                return new SignatureCheck(SignatureVerdict.NotSigned, StatusCode: result);
            }

            // Any other nonzero code, such as a failed chain or revocation check, becomes Invalid.
            if (result != TrustESucceeded)
            {
                return new SignatureCheck(SignatureVerdict.Invalid, StatusCode: result);
            }

            using X509Certificate2? signer = SignerOf(data.StateData);
            // Trust succeeded but no certificate could be read, so this is Invalid carrying status
            // 0, which ToString prints as "Not valid (0x00000000)".
            if (signer is null)
            {
                return new SignatureCheck(SignatureVerdict.Invalid, StatusCode: result);
            }

            // One matching publisher is enough. With two expected publishers and only the second
            // matching, the verdict is Trusted.
            return expected.Any(p => p.Matches(signer.SubjectName))
                ? new SignatureCheck(SignatureVerdict.Trusted, signer.Subject, result)
                : new SignatureCheck(SignatureVerdict.UnexpectedPublisher, signer.Subject, result);
        }
        finally
        {
            // The close action reuses the same action and data so the provider can release
            // StateData; it runs on every path, including the early returns.
            data.StateAction = WtdStateActionClose;
            WinVerifyTrust(nint.Zero, ref action, ref data);
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(filePath);
        }
    }

    [SupportedOSPlatform("windows")]
    private static X509Certificate2? SignerOf(nint stateData)
    {
        // Each helper below returns zero when it has nothing, and any zero ends the walk with
        // null.
        nint providerData = WTHelperProvDataFromStateData(stateData);
        if (providerData == nint.Zero)
        {
            return null;
        }

        // Signer index 0, not a countersigner: the primary signature's signer.
        nint signer = WTHelperGetProvSignerFromChain(
            providerData, signerIndex: 0, fCounterSigner: false, counterSignerIndex: 0);

        if (signer == nint.Zero)
        {
            return null;
        }

        // Certificate index 0 of the signer's chain is the signing certificate itself.
        nint certContext = WTHelperGetProvCertFromChain(signer, certIndex: 0);
        if (certContext == nint.Zero)
        {
            return null;
        }

        // CRYPT_PROVIDER_CERT: { DWORD cbStruct; PCCERT_CONTEXT pCert; ... }
        nint pCert = Marshal.ReadIntPtr(certContext, (int)Marshal.OffsetOf<CryptProviderCertHead>(nameof(CryptProviderCertHead.Cert)));
        // A null certificate pointer also yields null, which the caller treats as Invalid.
        return pCert == nint.Zero ? null : new X509Certificate2(pCert);
    }

    [LibraryImport("wintrust.dll")]
    [SupportedOSPlatform("windows")]
    private static partial int WinVerifyTrust(
        nint hwnd,
        ref Guid actionId,
        ref WintrustData data);

    [LibraryImport("wintrust.dll", EntryPoint = "WTHelperProvDataFromStateData")]
    [SupportedOSPlatform("windows")]
    private static partial nint WTHelperProvDataFromStateData(nint stateData);

    [LibraryImport("wintrust.dll")]
    [SupportedOSPlatform("windows")]
    private static partial nint WTHelperGetProvSignerFromChain(
        nint providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner,
        uint counterSignerIndex);

    [LibraryImport("wintrust.dll", EntryPoint = "WTHelperGetProvCertFromChain")]
    [SupportedOSPlatform("windows")]
    private static partial nint WTHelperGetProvCertFromChain(nint signer, uint certIndex);

    /// <summary>
    /// Only the leading fields are declared, so OffsetOf yields the pCert offset including any
    /// padding after the DWORD.
    /// </summary>
    private struct CryptProviderCertHead
    {
        public uint CbStruct;
        public nint Cert;
    }

    /// <summary>
    /// The field order follows WINTRUST_DATA, and CbStruct, set from Marshal.SizeOf, tells the API
    /// how large the struct is.
    /// </summary>
    private struct WintrustData
    {
        public uint CbStruct;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    private struct WintrustFileInfo
    {
        public uint CbStruct;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }
}
