namespace DalraDex.Secrets;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Versioning;

/// <summary>
/// Reads and writes the secret-store wrapping key in macOS Keychain Services.
/// </summary>
/// <remarks>
/// <para>
/// The Keychain is reached through the Security framework's C API directly. CoreFoundation
/// builds the query and attribute dictionaries, so none of the keychain item attributes are
/// marshalled by hand.
/// </para>
/// <para>
/// The item's access control trusts the calling executable plus every application
/// <paramref name="shareWith"/> names.
/// </para>
/// <para>
/// Static initialization turns the Keychain's user-interaction dialogs off for the whole
/// process: a background reader that hits one with no window to answer it hangs forever.
/// </para>
/// </remarks>
[SupportedOSPlatform("macos")]
public sealed class MacKeychainSecretKeyProvider : ISecretKeyProvider
{
    /// <summary>The Keychain service name the wrapping key is stored under.</summary>
    public const string DefaultService = "com.evlato.filer.secret-store";

    /// <summary>The account name the wrapping key is stored under.</summary>
    public const string DefaultAccount = "data-key";

    /// <summary>
    /// Full framework paths serve both DllImport and NativeLibrary.Load.
    /// </summary>
    private const string SecurityLib = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // OSStatus codes. Success is zero; these two are the ones this provider
    // distinguishes — the rest make an operation fail.
    private const int ErrSecItemNotFound = -25300;
    private const int ErrSecDuplicateItem = -25299;

    // kCFStringEncodingUTF8.
    private const uint Utf8 = 0x08000100;
    /// <summary>
    /// The wrapping key is 32 random bytes.
    /// </summary>
    private const int KeySize = 256 / 8;

    private readonly string _service;
    private readonly string _account;
    private readonly IReadOnlyList<string> _shareWith;

    /// <summary>
    /// Create a provider for the given Keychain item.
    /// </summary>
    /// <param name="service">The item's <c>kSecAttrService</c>.</param>
    /// <param name="account">The item's <c>kSecAttrAccount</c>.</param>
    /// <param name="shareWith">
    /// Absolute paths of further applications allowed to read the item. The calling
    /// executable is always trusted; it both creates and re-reads the item. A path that
    /// cannot be trusted at item-creation time fails the write.
    /// </param>
    public MacKeychainSecretKeyProvider(
        string service = DefaultService,
        string account = DefaultAccount,
        IReadOnlyList<string>? shareWith = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(service);
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        _service = service;
        _account = account;
        // With no shareWith, only the calling executable is trusted.
        _shareWith = shareWith ?? [];
    }

    /// <inheritdoc/>
    public byte[]? TryGetKey()
    {
        // refs holds every CF object this call owns, released in finally even when building fails
        // part way. Values from Const are framework constants, not owned, and must never be added.
        var refs = new List<nint>();
        try
        {
            // kSecMatchLimitOne with kSecReturnData makes the result a single CFData rather than
            // an array.
            var query = NewDictionary(refs,
                (Const(SecurityLib, "kSecClass"), Const(SecurityLib, "kSecClassGenericPassword")),
                (Const(SecurityLib, "kSecAttrService"), Text(refs, _service)),
                (Const(SecurityLib, "kSecAttrAccount"), Text(refs, _account)),
                (Const(SecurityLib, "kSecReturnData"), Const(CoreFoundationLib, "kCFBooleanTrue")),
                (Const(SecurityLib, "kSecMatchLimit"), Const(SecurityLib, "kSecMatchLimitOne")));

            var status = SecItemCopyMatching(query, out var result);
            // Only "not found" maps to null; every other failure throws, so callers can tell a
            // missing key from an unreadable one.
            if (status == ErrSecItemNotFound)
            {
                return null;
            }

            if (status != 0 || result == nint.Zero)
            {
                throw new CryptographicException(
                    $"The macOS Keychain did not give up the secret store's key (OSStatus {status}).");
            }
            // The copied result is owned by this call, so it joins refs once it is known to be
            // valid.
            refs.Add(result);

            var length = (int)CFDataGetLength(result);
            var key = new byte[length];
            // The bytes are copied out before finally releases the CFData, because the pointer
            // dies with it.
            Marshal.Copy(CFDataGetBytePtr(result), key, 0, length);
            return key;
        }
        finally
        {
            Release(refs);
        }
    }

    /// <inheritdoc/>
    public byte[] GetOrCreateKey()
    {
        // Reading first means an existing key is never overwritten.
        var existing = TryGetKey();
        if (existing is not null)
        {
            return existing;
        }

        var key = RandomNumberGenerator.GetBytes(KeySize);
        var refs = new List<nint>();
        try
        {
            var attributes = NewDictionary(refs,
                (Const(SecurityLib, "kSecClass"), Const(SecurityLib, "kSecClassGenericPassword")),
                (Const(SecurityLib, "kSecAttrService"), Text(refs, _service)),
                (Const(SecurityLib, "kSecAttrAccount"), Text(refs, _account)),
                (Const(SecurityLib, "kSecValueData"), Data(refs, key)),
                (Const(SecurityLib, "kSecAttrAccess"), TrustedAccess(refs)));

            var status = SecItemAdd(attributes, nint.Zero);
            // Another process can add the item between TryGetKey and SecItemAdd. The fresh key is
            // then wiped and the stored one read back, so both processes end up sharing one key.
            if (status == ErrSecDuplicateItem)
            {
                CryptographicOperations.ZeroMemory(key);
                return TryGetKey()
                       ?? throw new CryptographicException(
                           "The secret store's key was made by another process and cannot be read.");
            }

            if (status != 0)
            {
                throw new CryptographicException(
                    $"The macOS Keychain refused to keep the secret store's key (OSStatus {status}).");
            }
            // The returned array belongs to the caller and is not wiped here.
            return key;
        }
        finally
        {
            Release(refs);
        }
    }

    /// <inheritdoc/>
    public void Delete()
    {
        var refs = new List<nint>();
        try
        {
            var query = NewDictionary(refs,
                (Const(SecurityLib, "kSecClass"), Const(SecurityLib, "kSecClassGenericPassword")),
                (Const(SecurityLib, "kSecAttrService"), Text(refs, _service)),
                (Const(SecurityLib, "kSecAttrAccount"), Text(refs, _account)));

            var status = SecItemDelete(query);
            // A missing item counts as deleted, so Delete can be repeated.
            if (status != 0 && status != ErrSecItemNotFound)
            {
                throw new CryptographicException(
                    $"The macOS Keychain refused to remove the secret store's key (OSStatus {status}).");
            }
        }
        finally
        {
            Release(refs);
        }
    }

    /// <summary>
    /// Build the item's access object: always trusting the calling executable, plus
    /// <see cref="_shareWith"/>. A <c>NULL</c> trusted-application list would instead trust every
    /// application, which is the opposite of the intent here.
    /// </summary>
    private nint TrustedAccess(List<nint> refs)
    {
        var applications = new List<nint>();
        // The null first entry stands for the calling executable, so it is always trusted ahead of
        // any shareWith path.
        var paths = new[] { (string?)null }.Concat(_shareWith);
        foreach (var path in paths)
        {
            var status2 = SecTrustedApplicationCreateFromPath(
                path is null ? null : CString(path), out var application);
            // One path that cannot be trusted aborts the whole write, so no item is ever stored
            // with a partial list.
            if (status2 != 0 || application == nint.Zero)
            {
                throw new InvalidOperationException(
                    $"The macOS Keychain could not trust '{path ?? "this application"}' for the secret store's key (OSStatus {status2}).");
            }
            refs.Add(application);
            applications.Add(application);
        }

        // kCFTypeArrayCallBacks makes the array retain its elements, so releasing both the array
        // and each application through refs stays balanced.
        var trusted = CFArrayCreate(
            nint.Zero, applications.ToArray(), applications.Count, Export(CoreFoundationLib, "kCFTypeArrayCallBacks"));
        refs.Add(trusted);

        var status = SecAccessCreate(Text(refs, "Filer secret store"), trusted, out var access);
        if (status != 0 || access == nint.Zero)
        {
            throw new InvalidOperationException(
                $"The macOS Keychain could not build the secret store's access list (OSStatus {status}).");
        }
        refs.Add(access);
        return access;
    }

    private static nint NewDictionary(List<nint> refs, params (nint Key, nint Value)[] pairs)
    {
        // The CFType callbacks retain keys and values, so the release order within refs does not
        // matter.
        var dictionary = CFDictionaryCreate(
            nint.Zero,
            pairs.Select(p => p.Key).ToArray(),
            pairs.Select(p => p.Value).ToArray(),
            pairs.Length,
            Export(CoreFoundationLib, "kCFTypeDictionaryKeyCallBacks"),
            Export(CoreFoundationLib, "kCFTypeDictionaryValueCallBacks"));
        refs.Add(dictionary);
        return dictionary;
    }

    private static nint Text(List<nint> refs, string value)
    {
        // CFStringCreateWithCString reads up to the terminating NUL that CString appends; a string
        // with an embedded NUL is cut short there.
        var text = CFStringCreateWithCString(nint.Zero, CString(value), Utf8);
        refs.Add(text);
        return text;
    }

    private static byte[] CString(string value) =>
        System.Text.Encoding.UTF8.GetBytes(value + '\0');

    private static nint Data(List<nint> refs, byte[] value)
    {
        var data = CFDataCreate(nint.Zero, value, value.Length);
        refs.Add(data);
        return data;
    }

    private static void Release(List<nint> refs)
    {
        foreach (var cf in refs)
        {
            // Create calls return NULL on failure, and CFRelease must not be given NULL.
            if (cf != nint.Zero)
            {
                CFRelease(cf);
            }
        }
    }

    /// <summary>
    /// The address of a symbol a framework exports.
    /// </summary>
    private static nint Export(string library, string symbol)
    {
        var handle = NativeLibrary.Load(library);
        return NativeLibrary.GetExport(handle, symbol);
    }

    /// <summary>The value stored in a framework's exported constant.</summary>
    private static nint Const(string library, string symbol) =>
        Marshal.ReadIntPtr(Export(library, symbol));

    [DllImport(SecurityLib)]
    private static extern int SecItemAdd(nint attributes, nint result);

    [DllImport(SecurityLib)]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    [DllImport(SecurityLib)]
    private static extern int SecItemDelete(nint query);

    [DllImport(SecurityLib)]
    private static extern int SecAccessCreate(nint descriptor, nint trustedList, out nint access);

    [DllImport(SecurityLib)]
    private static extern int SecTrustedApplicationCreateFromPath(
        byte[]? path, out nint application);

    // Returns an OSStatus; non-zero means the call failed.
    [DllImport(SecurityLib)]
    private static extern int SecKeychainSetUserInteractionAllowed([MarshalAs(UnmanagedType.U1)] bool state);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFStringCreateWithCString(nint allocator, byte[] cString, uint encoding);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

    /// <summary>
    /// CFIndex is pointer-sized, hence nint.
    /// </summary>
    [DllImport(CoreFoundationLib)]
    private static extern nint CFDataGetLength(nint data);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFDataGetBytePtr(nint data);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFDictionaryCreate(
        nint allocator, nint[] keys, nint[] values, nint count, nint keyCallbacks, nint valueCallbacks);

    // A CFArray of SecTrustedApplicationRef — the access object's trusted-application list.
    [DllImport(CoreFoundationLib)]
    private static extern nint CFArrayCreate(nint allocator, nint[] values, nint count, nint callbacks);

    [DllImport(CoreFoundationLib)]
    private static extern void CFRelease(nint cf);

    static MacKeychainSecretKeyProvider()
    {
        // Runs once before the type is first used. If it throws, every later use of this type
        // throws TypeInitializationException.
        var status = SecKeychainSetUserInteractionAllowed(false);
        if (status != 0)
        {
            throw new InvalidOperationException(
                $"The macOS Keychain's dialogs could not be turned off for this process (OSStatus {status}); a background read could hang on one.");
        }
    }
}
