using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace DalraDex.Secrets;

/// <summary>
/// Keeps the secret store's key in the macOS Keychain, in a generic-password entry of its own whose access list
/// trusts this process' application (and any shared paths) from the start.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacKeychainSecretKeyProvider : ISecretKeyProvider
{
    /// <summary>The generic-password entry's default service.</summary>
    public const string DefaultService = "com.evlato.filer.secret-store";

    /// <summary>The generic-password entry's default account.</summary>
    public const string DefaultAccount = "data-key";

    // The Security framework's Keychain calls and CoreFoundation's value containers, bound by the full paths of
    // the framework binaries.
    private const string SecurityLib = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const int ErrSecItemNotFound = -25300;    // errSecItemNotFound
    private const int ErrSecDuplicateItem = -25299;   // errSecDuplicateItem
    private const uint Utf8 = 0x08000100;             // kCFStringEncodingUTF8
    /// <summary>
    /// This size applies only to keys created here. TryGetKey returns whatever length the entry
    /// holds, without checking it against this size.
    /// </summary>
    private const int KeySize = 32;

    private readonly string _service;
    private readonly string _account;
    private readonly IReadOnlyList<string> _shareWith;

    // OSStatus SecItemAdd(CFDictionaryRef attributes, CFTypeRef * result);
    [DllImport(SecurityLib)]
    private static extern int SecItemAdd(nint attributes, nint result);

    // OSStatus SecItemCopyMatching(CFDictionaryRef query, CFTypeRef * result);
    [DllImport(SecurityLib)]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    // OSStatus SecItemDelete(CFDictionaryRef query);
    [DllImport(SecurityLib)]
    private static extern int SecItemDelete(nint query);

    // OSStatus SecAccessCreate(CFStringRef descriptor, CFArrayRef trustedList, SecAccessRef * access);
    [DllImport(SecurityLib)]
    private static extern int SecAccessCreate(nint descriptor, nint trustedList, out nint access);

    // OSStatus SecTrustedApplicationCreateFromPath(const char * path, SecTrustedApplicationRef * application);
    [DllImport(SecurityLib)]
    private static extern int SecTrustedApplicationCreateFromPath(byte[] path, out nint application);

    // OSStatus SecKeychainSetUserInteractionAllowed(Boolean state) — false switches the Security framework's
    // dialogs off for this process.
    [DllImport(SecurityLib)]
    private static extern int SecKeychainSetUserInteractionAllowed([MarshalAs(UnmanagedType.U1)] bool state);

    // CFStringRef CFStringCreateWithCString(CFAllocatorRef, const char *, CFStringEncoding)
    [DllImport(CoreFoundationLib)]
    private static extern nint CFStringCreateWithCString(nint allocator, byte[] cString, uint encoding);

    // CFDataRef CFDataCreate(CFAllocatorRef, const UInt8 *, CFIndex)
    [DllImport(CoreFoundationLib)]
    private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

    // CFIndex CFDataGetLength(CFDataRef) / const UInt8 * CFDataGetBytePtr(CFDataRef)
    [DllImport(CoreFoundationLib)]
    private static extern nint CFDataGetLength(nint data);

    [DllImport(CoreFoundationLib)]
    private static extern nint CFDataGetBytePtr(nint data);

    // CFDictionaryRef CFDictionaryCreate(CFAllocatorRef, const void **, const void **, CFIndex, const callbacks *,
    // const callbacks *)
    [DllImport(CoreFoundationLib)]
    private static extern nint CFDictionaryCreate(
        nint allocator, nint[] keys, nint[] values, nint count, nint keyCallbacks, nint valueCallbacks);

    // CFArrayRef CFArrayCreate(CFAllocatorRef, const void **, CFIndex, const callbacks *)
    [DllImport(CoreFoundationLib)]
    private static extern nint CFArrayCreate(
        nint allocator, nint[] values, nint count, nint callbacks);

    // void CFRelease(CFTypeRef) — every reference taken above goes back.
    [DllImport(CoreFoundationLib)]
    private static extern void CFRelease(nint cf);

    /// <summary>
    /// Switches the Security framework's dialogs off for this whole process, so a read or a write never waits on
    /// a prompt nobody can answer. A failure to switch them off raises an exception instead.
    /// </summary>
    static MacKeychainSecretKeyProvider()
    {
        // An exception thrown in a static constructor makes every later use of this type in the
        // process throw a TypeInitializationException.
        var status = SecKeychainSetUserInteractionAllowed(false);
        if (status != 0)
            throw new InvalidOperationException(
                $"The macOS Keychain's dialogs could not be turned off for this process (OSStatus {status}); a " +
                $"background read could hang on one.");
    }

    /// <param name="service">The generic-password entry's service.</param>
    /// <param name="account">The generic-password entry's account.</param>
    /// <param name="shareWith">
    /// Further application paths the new entry's access list trusts alongside this process.
    /// </param>
    public MacKeychainSecretKeyProvider(
        string service = DefaultService, string account = DefaultAccount, IReadOnlyList<string>? shareWith = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(service);
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        _service = service;
        _account = account;
        // With no shareWith, only this process' own application is trusted.
        _shareWith = shareWith ?? [];
    }

    /// <inheritdoc/>
    public byte[]? TryGetKey()
    {
        // Every CoreFoundation reference created below goes into refs and is released in finally,
        // even when an exception is thrown. Const values are framework constants, so they are
        // never added.
        var refs = new List<nint>();
        try
        {
            var query = NewDictionary(refs,
                (Const(SecurityLib, "kSecClass"), Const(SecurityLib, "kSecClassGenericPassword")),
                (Const(SecurityLib, "kSecAttrService"), Text(refs, _service)),
                (Const(SecurityLib, "kSecAttrAccount"), Text(refs, _account)),
                (Const(SecurityLib, "kSecReturnData"), Const(CoreFoundationLib, "kCFBooleanTrue")),
                (Const(SecurityLib, "kSecMatchLimit"), Const(SecurityLib, "kSecMatchLimitOne")));
            // With kSecMatchLimitOne and kSecReturnData set, a success gives one CFData holding
            // the entry's bytes.
            var status = SecItemCopyMatching(query, out var result);
            if (status == ErrSecItemNotFound) return null;
            if (status != 0 || result == nint.Zero)
                throw new CryptographicException(
                    $"The macOS Keychain did not give up the secret store's key (OSStatus {status}).");
            // The result is added only after the status check, because a failed call may leave it
            // zero.
            refs.Add(result);
            var length = (int)CFDataGetLength(result);
            var key = new byte[length];
            // The bytes are copied into managed memory before finally releases result.
            // CFDataGetBytePtr points into the CFData's storage, so it is invalid after the
            // release.
            Marshal.Copy(CFDataGetBytePtr(result), key, 0, length);
            return key;
        }
        finally { Release(refs); }
    }

    /// <inheritdoc/>
    public byte[] GetOrCreateKey()
    {
        if (TryGetKey() is { } existing)
            return existing;
        var key = RandomNumberGenerator.GetBytes(KeySize);
        var refs = new List<nint>();
        try
        {
            var item = NewDictionary(refs,
                (Const(SecurityLib, "kSecClass"), Const(SecurityLib, "kSecClassGenericPassword")),
                (Const(SecurityLib, "kSecAttrService"), Text(refs, _service)),
                (Const(SecurityLib, "kSecAttrAccount"), Text(refs, _account)),
                (Const(SecurityLib, "kSecValueData"), Data(refs, key)),
                (Const(SecurityLib, "kSecAttrAccess"), TrustedAccess(refs)));
            var status = SecItemAdd(item, nint.Zero);
            if (status == ErrSecDuplicateItem)
            {
                // Lost a create/create race: the other process' key is the real one, and this one's was never
                // written anywhere.
                CryptographicOperations.ZeroMemory(key);
                // If the other process' entry still cannot be read, the method throws rather than
                // returning the discarded key.
                return TryGetKey() ?? throw new CryptographicException(
                    "The secret store's key was made by another process and cannot be read.");
            }
            if (status != 0)
                throw new CryptographicException(
                    $"The macOS Keychain refused to keep the secret store's key (OSStatus {status}).");
            return key;
        }
        finally { Release(refs); }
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
            // Removing an entry that is already gone counts as success, so Delete can be repeated.
            if (status != 0 && status != ErrSecItemNotFound)
                throw new CryptographicException(
                    $"The macOS Keychain refused to remove the secret store's key (OSStatus {status}).");
        }
        finally { Release(refs); }
    }

    /// <summary>
    /// The new entry's access list: this process' own application first, then the shared paths, all recorded
    /// up front.
    /// </summary>
    private nint TrustedAccess(List<nint> refs)
    {
        // null → the path of the process running this code right now.
        var trusted = new List<nint>();
        // The null entry comes first, so this process' application heads the list. A failure on
        // any path throws before SecItemAdd runs, so no entry is created.
        foreach (var shared in new[] { (string?)null }.Concat(_shareWith))
        {
            var status = SecTrustedApplicationCreateFromPath(shared is null ? null : CString(shared), out var application);
            if (status != 0 || application == nint.Zero)
                throw new InvalidOperationException(
                    $"The macOS Keychain could not trust '{shared ?? "this application"}' for the secret store's " +
                    $"key (OSStatus {status}).");
            // The reference goes into refs as soon as it exists, so it is released even if a later
            // path fails.
            refs.Add(application);
            trusted.Add(application);
        }
        // kCFTypeArrayCallBacks make the array retain its elements, which keeps it balanced
        // against the releases in refs.
        var list = CFArrayCreate(nint.Zero, trusted.ToArray(), trusted.Count, Export(CoreFoundationLib, "kCFTypeArrayCallBacks"));
        refs.Add(list);
        // The descriptor is the name the entry's access list carries.
        var access = SecAccessCreate(Text(refs, "Filer secret store"), list, out var result);
        if (access != 0 || result == nint.Zero)
            throw new InvalidOperationException(
                $"The macOS Keychain could not build the secret store's access list (OSStatus {access}).");
        refs.Add(result);
        return result;
    }

    private static nint NewDictionary(List<nint> refs, params (nint Key, nint Value)[] pairs)
    {
        // The kCFType callbacks retain keys and values, so releasing the Text and Data references
        // alongside the dictionary is balanced.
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
        var text = CFStringCreateWithCString(nint.Zero, CString(value), Utf8);
        refs.Add(text);
        return text;
    }

    /// <summary>
    /// CFStringCreateWithCString and SecTrustedApplicationCreateFromPath read up to a NUL, so the
    /// terminator is required. A value with an embedded NUL would be cut short at it.
    /// </summary>
    private static byte[] CString(string value) => Encoding.UTF8.GetBytes(value + "\0");

    private static nint Data(List<nint> refs, byte[] value)
    {
        // CFDataCreate copies the bytes, so zeroing the managed key later does not affect the
        // stored copy.
        var data = CFDataCreate(nint.Zero, value, value.Length);
        refs.Add(data);
        return data;
    }

    private static void Release(List<nint> refs)
    {
        // A failed Create call returns NULL, and CFRelease must not be given NULL.
        foreach (var cf in refs)
            if (cf != nint.Zero) CFRelease(cf);
    }

    /// <summary>Exported symbol's address (a struct, not a pointer — only its address is passed).</summary>
    private static nint Export(string library, string symbol)
        => NativeLibrary.GetExport(NativeLibrary.Load(library), symbol);

    /// <summary>Exported constant's value (a constant's export is itself the pointer's address).</summary>
    private static nint Const(string library, string symbol) => Marshal.ReadIntPtr(Export(library, symbol));
}
