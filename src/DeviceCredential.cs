/*
 * Keeps a per-user device name of 16 hex characters and a secret of 64 hex characters in
 * device.bin, encrypted with DPAPI for the current user. The pair is cached in memory under a lock
 * after the first use. If the file is missing, cannot be decrypted or is malformed, a new random
 * pair is generated, written out and used. If that write fails, the pair lasts only for this
 * process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelbeRix;

/// <summary>端末ごとの合言葉をここで持つ。</summary>
public static class DeviceCredential
{
    private static readonly object Gate = new();
    private static (string Device, string Secret)? _cache;

    private static string FilePath => Path.Combine(AppSettings.Dir, "device.bin");

    /// <summary>端末固有の名前。公開しても困らない。</summary>
    public static string Device => Load().Device;

    /// <summary>認可要求に載せて送る値。外に見せない。</summary>
    public static string Secret => Load().Secret;

    private static (string Device, string Secret) Load() {
        lock (Gate) {
            if (_cache != null) return _cache.Value;
            try {
                if (File.Exists(FilePath)) {
                    var raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                    var parts = Encoding.UTF8.GetString(raw).Split('\n');
                    // The file must hold exactly two lowercase hex lines of the expected lengths.
                    // Anything else falls through to regeneration.
                    if (parts.Length == 2 && Regex.IsMatch(parts[0], "^[0-9a-f]{16}$") && Regex.IsMatch(parts[1], "^[0-9a-f]{64}$"))
                        return (_cache = (parts[0], parts[1])).Value;
                }
            } catch (Exception e) {
                Log.Write("端末の合言葉が読めない: " + e.Message);
            }
            var device = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            try {
                var raw = Encoding.UTF8.GetBytes(device + "\n" + secret);
                File.WriteAllBytes(FilePath, ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
            } catch (Exception e) {
                Log.Write("端末の合言葉が保存できない: " + e.Message);
            }
            return (_cache = (device, secret)).Value;
        }
    }
}
