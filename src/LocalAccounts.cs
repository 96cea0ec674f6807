/*
 * Keeps objects as JSON files, one file per key, encrypted with Windows DPAPI for the current
 * user. It also defines sign-in exception types and an Account record holding tokens and expiry
 * values. Read returns null for a missing key, Save writes through a temporary file, and Forget
 * deletes a key's file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Carries only a message; GenerateFromResearch throws it when a model result lacks a draft or
/// summary.
/// </summary>
internal class SignInException : Exception
{
    public SignInException(string message) : base(message) { }
}

internal sealed class ChatAccessRejectedException : SignInException
{
    internal ChatAccessRejectedException() : base("OpenAI could not authorize this Analysis session.") { }
}

internal sealed class ChatRenewalRejectedException : SignInException
{
    internal ChatRenewalRejectedException(string message) : base(message) { }
}

public sealed class Account
{
    public string ClientId { get; set; }
    public string Subject { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public string IdToken { get; set; }
    public bool PlanEnabled { get; set; }
    public long ExpiresAt { get; set; }
    public long EarliestRefreshAt { get; set; }
}

internal sealed class LocalAccounts
{
    /// <summary>
    /// The 32 MiB limit applies to both serializing and deserializing; larger JSON makes the
    /// serializer throw.
    /// </summary>
    const int MaxJsonLength = 32 * 1024 * 1024;
    readonly string directory;

    public LocalAccounts(string directory)
    {
        this.directory = directory;
    }

    public T Read<T>(string key) where T : class
    {
        string path = Path.Combine(directory, key + ".bin");
        if (!File.Exists(path))
            return null;
        // Only the same Windows user can decrypt the file; the plaintext buffer is zeroed in
        // finally even when deserializing throws.
        byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        try
        {
            return new JavaScriptSerializer { MaxJsonLength = MaxJsonLength }.Deserialize<T>(Encoding.UTF8.GetString(data));
        }
        finally
        {
            Array.Clear(data, 0, data.Length);
        }
    }

    public void Save(string key, object value)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, key + ".bin");
        string temporary = path + ".tmp";
        byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = MaxJsonLength }.Serialize(value));
        try
        {
            // Encrypted bytes go to a .tmp file first and then replace or become the real file, so
            // a failed write leaves the earlier file in place.
            File.WriteAllBytes(temporary, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }
        finally
        {
            Array.Clear(data, 0, data.Length);
            // Deletes any leftover temporary file; File.Delete does not throw when that file is
            // already gone.
            File.Delete(temporary);
        }
    }

    public void Forget(string key)
    {
        // File.Delete throws when the directory is missing, so that case is checked first; a
        // missing file inside the directory is not an error.
        if (Directory.Exists(directory))
            File.Delete(Path.Combine(directory, key + ".bin"));
    }
}
