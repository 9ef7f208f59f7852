/*
 * Keeps one origin's session cookies in a per-user file, encrypted with Windows DPAPI and tied to
 * the origin's authority, so a later run can restore the sign-in. Read, Save and Forget all run
 * their file work inside Locked, which holds a named mutex built from the file's full path, so
 * processes sharing the same state directory take turns on that file. Any IO, access, crypto or
 * JSON failure inside the lock turns into null or false instead of an exception. Off Windows,
 * nothing is stored: Read returns null, Save false and Forget true.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace BelvaRen;

/// <summary>Optional same-user Windows DPAPI cookie cache.</summary>
internal sealed class SavedSignIn(Uri origin, string? stateDir)
{
    private readonly string path = Path.GetFullPath(Path.Combine(
        stateDir ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "BelvaRen"),
        "Sessions", Convert.ToHexString(SHA256.HashData(System.Text.Encoding
            .UTF8.GetBytes(origin.GetLeftPart(UriPartial.Authority)))) + ".bin"));

    /// <summary>
    /// Passed to DPAPI as extra entropy, so a blob copied into another origin's file fails to
    /// unprotect and reads as null.
    /// </summary>
    private readonly byte[] originKey = SHA256.HashData(System.Text.Encoding
        .UTF8.GetBytes(origin.GetLeftPart(UriPartial.Authority)));

    /// <summary>
    /// Built from the same full path as the file, upper-cased so paths that differ only in letter
    /// case share one mutex; hashing gives a fixed-length hex name, and the Local prefix scopes the
    /// mutex to the current Windows session.
    /// </summary>
    private readonly string lockName = @"Local\BelvaRen.Session." +
                                       Convert.ToHexString(SHA256.HashData(
                                           System.Text.Encoding.UTF8.GetBytes(
                                               Path.GetFullPath(Path.Combine(
                                                   stateDir ?? Path.Combine(Environment.GetFolderPath(
                                                       Environment.SpecialFolder.LocalApplicationData), "BelvaRen"),
                                                   "Sessions", Convert.ToHexString(SHA256.HashData(System.Text.Encoding
                                                       .UTF8.GetBytes(origin.GetLeftPart(UriPartial.Authority)))) + ".bin"))
                                                    .ToUpperInvariant())));
    public static bool IsSupported => OperatingSystem.IsWindows();

    public SessionCookies? Read() =>
        Locked(ReadWindows);

    /// <summary>
    /// Unusable cookies are refused with false before the lock is taken or the file touched.
    /// </summary>
    public bool Save(SessionCookies value) => value.IsUsable && Locked(() =>
        SaveWindows(value));

    public bool Forget(SessionCookies? expected = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }
        return Locked(() =>
        {
            // With an expected value, the file is deleted only when what is stored compares equal
            // to it under ==, so a newer session saved in the meantime is kept.
            if (expected is null || ReadWindows() == expected)
            {
                File.Delete(path);
            }
            return true;
        });
    }

    private SessionCookies? ReadWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        byte[] encrypted;
        try
        {
            using var file = File.OpenRead(path);
            // An empty file or one over 16 KiB is treated as no saved session.
            if (file.Length is <= 0 or > 16 * 1024)
            {
                return null;
            }
            encrypted = new byte[file.Length];
            file.ReadExactly(encrypted);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        // A wrong user, wrong entropy or damaged blob throws CryptographicException here, which
        // Locked turns into null.
        var plain = ProtectedData.Unprotect(encrypted, originKey,
            DataProtectionScope.CurrentUser);
        try
        {
            return JsonSerializer.Deserialize<SessionCookies>(plain);
        }
        finally
        {
            // The decrypted JSON holds the cookies in clear, so it is wiped once deserialized,
            // whether or not that succeeded.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private bool SaveWindows(SessionCookies value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(value);
        byte[] encrypted;
        try
        {
            encrypted = ProtectedData.Protect(plain, originKey,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temp file and then moving it over the target means a reader
        // never sees a half-written file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, encrypted);
            File.Move(temp, path, true);
            return true;
        }
        finally
        {
            // After a successful move the temp name no longer exists, so this cleanup matters only
            // when the write or move failed.
            File.Delete(temp);
        }
    }

    /// <summary>
    /// Waits at most one second for the mutex; on timeout, off Windows, or on one of the caught
    /// exception types, the caller gets default, which is null for Read and false for Save and
    /// Forget.
    /// </summary>
    private T? Locked<T>(Func<T?> action)
    {
        if (!IsSupported)
        {
            return default;
        }
        try
        {
            using var mutex = new Mutex(false, lockName);
            bool owned;
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(1)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                return default;
            }
            try
            {
                return action();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or
                CryptographicException or JsonException)
        {
            return default;
        }
    }
}
