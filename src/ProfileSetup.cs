using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

/// <summary>
/// Exit codes: 0 means not running or prepared, 10 means running, 20 means bad arguments, 21 means
/// any exception, 25 means the settings file could not be replaced, and 27 means the profile could
/// not be created.
/// </summary>
internal static class ProfileSetup {
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string source, string destination, int flags);

    private static int Main(string[] args) {
        try {
            if (args.Length != 2) return 20;
            if (args[0] == "--running") {
                var target = Path.GetFullPath(args[1]);
                foreach (var process in Process.GetProcessesByName("CrossDesk")) {
                    using (process) {
                        try {
                            // Processes whose module path cannot be read, or that have already
                            // exited, are skipped rather than failing the check.
                            if (string.Equals(process.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) return 10;
                        } catch (System.ComponentModel.Win32Exception) {
                        } catch (InvalidOperationException) {
                        }
                    }
                }
                return 0;
            }
            if (args[0] != "--prepare") return 20;
            return Prepare(Path.GetFullPath(args[1]));
        } catch {
            return 21;
        }
    }

    private static int Prepare(string directory) {
        var data = Path.Combine(directory, "data");
        Directory.CreateDirectory(data);
        var file = Path.Combine(data, "config.ini");
        var bytes = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
        bool bom = bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191;
        // Decoding throws on invalid UTF-8, so such a file falls through to exit code 21 and is
        // never rewritten.
        var encoding = new UTF8Encoding(false, true);

        var policy = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"language", "1"},
            {"enable_self_hosted", "false"},
            {"enable_autostart", "false"},
            {"enable_daemon", "false"},
            {"connection_mode", "id"},
            {"ip_direct_only", "false"},
            {"portable_service_prompt_suppressed", "true"},
            {"last_presented_release", "v1.7.9-1-20261209"}
        };
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new StringBuilder();
        bool settings = false, found = false;
        // Appends only the policy keys not yet written. It runs before the next section header is
        // copied, so missing keys stay inside [Settings].
        Action finish = delegate {
            foreach (var pair in policy) {
                if (written.Add(pair.Key)) output.Append(pair.Key).Append('=').Append(pair.Value).Append("\r\n");
            }
        };

        string text = encoding.GetString(bytes, bom ? 3 : 0, bytes.Length - (bom ? 3 : 0));
        int position = 0;
        while (position < text.Length) {
            int lineEnd = text.IndexOf('\n', position);
            string line = text.Substring(position, (lineEnd < 0 ? text.Length : lineEnd) - position).TrimEnd('\r');
            string trimmed = line.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']') {
                if (settings) finish();
                settings = string.Equals(trimmed.Substring(1, trimmed.Length - 2).Trim(), "Settings", StringComparison.OrdinalIgnoreCase);
                found |= settings;
            }
            bool consumed = false;
            if (settings && trimmed.Length > 0 && trimmed[0] != ';' && trimmed[0] != '#') {
                int equals = trimmed.IndexOf('=');
                if (equals >= 0) {
                    string key = trimmed.Substring(0, equals).Trim();
                    string value;
                    if (policy.TryGetValue(key, out value)) {
                        consumed = true;
                        // A duplicate policy key is consumed but not written again, so only its
                        // first occurrence survives, lowercased and with the policy value.
                        if (written.Add(key)) output.Append(key.ToLowerInvariant()).Append('=').Append(value).Append("\r\n");
                    }
                }
            }
            if (!consumed) output.Append(line).Append("\r\n");
            if (lineEnd < 0) break;
            position = lineEnd + 1;
        }

        // This handles a [Settings] section that ends the file.
        if (settings) finish();
        if (!found) {
            // An empty or missing file yields a blank line, the header and all eight keys.
            output.Append("\r\n[Settings]\r\n");
            finish();
        }
        string temporary = file + ".helpdesk-" + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                if (bom) stream.Write(new byte[] {239, 187, 191}, 0, 3);
                byte[] encoded = encoding.GetBytes(output.ToString());
                stream.Write(encoded, 0, encoded.Length);
                stream.Flush(true);
            }
            // Flags 9 are replace-existing plus write-through. Every output line ends in CRLF,
            // whatever the input used.
            if (!MoveFileEx(temporary, file, 9)) return 25;
        } finally {
            // This runs only when the move did not happen.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return InitializeNewProfile(data);
    }

    private static int InitializeNewProfile(string data) {
        if (Directory.GetFiles(data, "secure_cache*.enc").Length != 0) return 0;
        byte[] profile = new byte[448];
        Buffer.BlockCopy(BitConverter.GetBytes(0x33444358u), 0, profile, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(3u), 0, profile, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(1), 0, profile, 28, 4);
        var random = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
        Buffer.BlockCopy(random, 0, profile, 47, 32);
        Array.Clear(random, 0, random.Length);
        uint hash = 2166136261u;
        // This is a 32-bit FNV-1a hash over bytes 0 to 443, stored little-endian in the last four
        // bytes.
        for (int i = 0; i < 444; i++) hash = (hash ^ profile[i]) * 16777619u;
        Buffer.BlockCopy(BitConverter.GetBytes(hash), 0, profile, 444, 4);

        string path = Path.Combine(data, "secure_cache_v3.enc");
        string temporary = Path.Combine(data, ".helpdesk-profile-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(profile, 0, profile.Length);
                stream.Flush(true);
            }
            // The second check narrows the window in which another process has created a profile
            // meanwhile.
            if (Directory.GetFiles(data, "secure_cache*.enc").Length != 0) return 0;
            if (!MoveFileEx(temporary, path, 8)) {
                int error = Marshal.GetLastWin32Error();
                // Flag 8 never overwrites. "File exists" and "already exists" mean another writer
                // won, so this still counts as success.
                if (error == 80 || error == 183) return 0;
                return 27;
            }
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return 0;
    }
}
