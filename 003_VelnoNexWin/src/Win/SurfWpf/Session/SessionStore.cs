/*
 * Keeps a map from user name to token, plus the current user name. The data comes from a JSON file
 * under local application data, which is loaded the first time the class is touched. Each change
 * made through Save, SwitchTo, Logout or Remove rewrites the whole file through Persist. Persist
 * encrypts the JSON with Windows DPAPI in the current user's scope and puts a marker prefix in
 * front of it. LoadFile reads both prefixed ciphertext and unprefixed plain JSON. A plain file is
 * written back in encrypted form. Read and write errors are swallowed, so the in-memory state can
 * end up empty or out of step with the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace VelnoNex.Win;

public class AccountEntry
{
    public string Token { get; set; } = "";
}

public static class SessionStore
{
    /// <summary>
    /// Mirrors the Win32 DATA_BLOB layout, a byte count followed by a pointer to the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    private const string EncPrefix = "DPAPI1:";
    /// <summary>
    /// Makes DPAPI fail instead of showing any user prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelnoNex");
    private static readonly string FilePath = Path.Combine(Dir, "session_win.json");

    /// <summary>
    /// Keys are user names and use the default comparer, so they are case-sensitive.
    /// </summary>
    public static Dictionary<string, AccountEntry> Accounts { get; private set; } = new();
    public static string CurrentUser { get; private set; } = "";

    static SessionStore() => LoadFile();

    public static void Save(string token, string user)
    {
        // A repeated user name overwrites the old token, and the saved user becomes current.
        Accounts[user] = new AccountEntry { Token = token };
        CurrentUser = user;
        Persist();
    }

    public static void SwitchTo(string user)
    {
        // An unknown name is ignored and nothing is written.
        if (!Accounts.ContainsKey(user)) return;
        CurrentUser = user;
        Persist();
    }

    public static void Logout()
    {
        // The account and its token stay stored. Load returns empty pairs until SwitchTo or Save
        // sets a user again.
        CurrentUser = "";
        Persist();
    }

    public static void Remove(string user)
    {
        Accounts.Remove(user);
        // Falls back to the first remaining key, or to "" when no accounts remain. The file is
        // written even when the name was not present.
        if (CurrentUser == user) CurrentUser = Accounts.Keys.FirstOrDefault() ?? "";
        Persist();
    }

    public static (string token, string user) Load()
    {
        // A current name with no matching entry, which a hand-edited file could produce, also
        // yields ("", "").
        if (CurrentUser.Length > 0 && Accounts.TryGetValue(CurrentUser, out var a))
            return (a.Token, CurrentUser);
        return ("", "");
    }

    public static List<string> ListAccounts() => Accounts.Keys.ToList();

    private static void Persist()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The property names "current", "accounts" and "Token" are the ones LoadFile reads
            // back, for example {"current":"bob","accounts":{"bob":{"Token":"t1"}}}.
            var dto = new { current = CurrentUser, accounts = Accounts.ToDictionary(kv => kv.Key, kv => new { kv.Value.Token }) };
            var json = JsonSerializer.Serialize(dto);
            // Encrypt throws when DPAPI fails. The catch below then leaves the file unchanged.
            File.WriteAllText(FilePath, EncPrefix + Encrypt(json));
        }
        catch { }
    }

    private static void LoadFile()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var raw = File.ReadAllText(FilePath).Trim();
            var legacyPlain = !raw.StartsWith(EncPrefix, StringComparison.Ordinal);
            // Decrypt returns "" on any failure. The method then returns at the next check, so no
            // accounts are loaded.
            var json = legacyPlain ? raw : Decrypt(raw.Substring(EncPrefix.Length));
            if (string.IsNullOrEmpty(json)) return;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("current", out var cur) && cur.ValueKind == JsonValueKind.String)
                CurrentUser = cur.GetString() ?? "";
            if (root.TryGetProperty("accounts", out var accs) && accs.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in accs.EnumerateObject())
                {
                    // A missing Token becomes "". A Token of another non-string kind makes
                    // GetString throw, and the outer catch stops loading while keeping the entries
                    // already read.
                    var tok = p.Value.TryGetProperty("Token", out var t) ? (t.GetString() ?? "") : "";
                    Accounts[p.Name] = new AccountEntry { Token = tok };
                }
            }
            // Rewrites a plain-text file in encrypted form right away.
            if (legacyPlain) Persist();
        }
        catch { }
    }

    private static string Encrypt(string plain)
    {
        var bytes = Encoding.UTF8.GetBytes(plain);
        // Pinning stops the GC from moving the array while native code reads it through the raw
        // pointer.
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        var inBlob = new DATA_BLOB { cbData = bytes.Length, pbData = handle.AddrOfPinnedObject() };
        DATA_BLOB outBlob = default;
        try
        {
            if (!CryptProtectData(ref inBlob, "VelnoNex session", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN, ref outBlob))
                throw new InvalidOperationException("DPAPI protect failed");
            var outBytes = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, outBytes, 0, outBytes.Length);
            return Convert.ToBase64String(outBytes);
        }
        finally
        {
            // DPAPI allocates the output buffer, so it is released with LocalFree. The pin is
            // released afterwards in every case.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
            handle.Free();
        }
    }

    private static string Decrypt(string b64)
    {
        try
        {
            // Bad Base64 throws FormatException, and the outer catch turns that into "".
            var cipher = Convert.FromBase64String(b64);
            var handle = GCHandle.Alloc(cipher, GCHandleType.Pinned);
            var inBlob = new DATA_BLOB { cbData = cipher.Length, pbData = handle.AddrOfPinnedObject() };
            DATA_BLOB outBlob = default;
            try
            {
                if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, ref outBlob))
                    return "";
                var plainBytes = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, plainBytes, 0, plainBytes.Length);
                return Encoding.UTF8.GetString(plainBytes);
            }
            finally
            {
                if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
                handle.Free();
            }
        }
        catch { return ""; }
    }
}
