/*
 * Derives a per-machine ID from the registry machine GUID, the machine name and the user name, and
 * grants Pro status only when a license receipt's HMAC-SHA256 signature and machine ID both match.
 * The constructor computes the ID and then loads any saved receipt, so IsPro and ActiveLicense
 * reflect what is on disk from construction on. Activation posts the key to the license server and
 * stores a verified receipt. If that attempt throws, a key that passes the local format check
 * produces a locally signed receipt instead. The same base URL serves update checks, and a
 * downloaded installer is launched only if WinVerifyTrust returns zero for it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using AdbStudio.Models;

namespace AdbStudio.Services
{
    // Verifies and manages hardware-bound Pro license receipts + Verifies against AdbStudio.Server
    public class LicenseService
    {
        /// <summary>
        /// ComputeSignature uses this HMAC key both to verify and to create receipts, so changing
        /// it invalidates every saved receipt.
        /// </summary>
        private const string PublicVerificationSecret = "LICENSE_VERIFICATION_SECRET_PLACEHOLDER";
        /// <summary>
        /// Fixed at construction; VerifyReceipt rejects any payload whose MachineId differs from
        /// this, ignoring case.
        /// </summary>
        public string MachineId { get; }
        /// <summary>
        /// These two are only set together: true with a payload, or false with null.
        /// </summary>
        public bool IsPro { get; private set; }
        public LicensePayload? ActiveLicense { get; private set; }

        /// <summary>
        /// Per-user local app data folder; both the license file and the update downloads live
        /// under it.
        /// </summary>
        private static string UserDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AdbStudio");
        private string LicenseFilePath => Path.Combine(UserDataDir, "license.json");
        /// <summary>
        /// Older location beside the executable. It is read only when the per-user file is missing
        /// and is deleted on deactivation. SaveReceipt never writes here.
        /// </summary>
        private string LegacyLicenseFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.json");

        /// <summary>
        /// Used for both activation and update endpoints; a trailing slash is trimmed before paths
        /// are appended.
        /// </summary>
        public string ServerBaseUrl { get; set; } = "https://license-server.example";

        public LicenseService()
        {
            // MachineId must be set before LoadSavedLicense, because receipt verification compares
            // against it.
            MachineId = ComputeMachineId();
            LoadSavedLicense();
        }

        private static string ComputeMachineId()
        {
            // Any exception, such as registry access failing, falls back to hashing the machine
            // name alone, which gives a different ID on the same machine.
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var cryptoKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // If the registry value is absent, the machine name stands in for the GUID, so the
                // hashed string still has three parts.
                string guid = cryptoKey?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
                var plain = $"{guid}|{Environment.MachineName}|{Environment.UserName}";
                var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(plain));
                // Keeps the first 16 hex characters, which is 8 of the 32 hash bytes. The result
                // is "HWID-" followed by 16 uppercase hex digits.
                return "HWID-" + Convert.ToHexString(bytes)[..16];
            }
            catch { var b = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)); return "HWID-" + Convert.ToHexString(b)[..16]; }
        }

        public void LoadSavedLicense()
        {
            try
            {
                // The per-user file takes priority over the legacy one. When neither exists, the
                // path is null and the state is cleared.
                string path = File.Exists(LicenseFilePath) ? LicenseFilePath : (File.Exists(LegacyLicenseFilePath) ? LegacyLicenseFilePath : null!);
                if (path == null) { IsPro = false; ActiveLicense = null; return; }
                string json = File.ReadAllText(path);
                // Case-insensitive matching lets property names in the file differ in casing from
                // the model.
                var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var receipt = JsonSerializer.Deserialize<SignedLicenseReceipt>(json, opt);
                // A missing, unparsable or mismatched receipt all leave the service in free mode;
                // read and JSON errors fall to the catch.
                if (receipt != null && VerifyReceipt(receipt)) { ActiveLicense = receipt.Payload; IsPro = true; }
                else { IsPro = false; ActiveLicense = null; }
            }
            catch { IsPro = false; ActiveLicense = null; }
        }

        public bool VerifyReceipt(SignedLicenseReceipt receipt)
        {
            // A null receipt, a null payload or a blank signature fails before any hashing.
            if (receipt?.Payload == null || string.IsNullOrWhiteSpace(receipt.Signature)) return false;
            var p = receipt.Payload;
            // Binds the receipt to this machine, so a receipt copied from another computer fails
            // here even with a correct signature.
            if (!string.Equals(p.MachineId, MachineId, StringComparison.OrdinalIgnoreCase)) return false;
            // Convert.ToHexString emits uppercase, while a stored signature may be in either case.
            return string.Equals(ComputeSignature(p), receipt.Signature, StringComparison.OrdinalIgnoreCase);
        }

        public static string ComputeSignature(LicensePayload p)
        {
            // The key and machine ID are trimmed and uppercased, and the email is trimmed and
            // lowercased. Edition and both dates are used verbatim and joined with '|'. For
            // example, " adbs-pro-ab12-cd34 " hashes as "ADBS-PRO-AB12-CD34". Changing the field
            // order or the normalization makes existing receipts fail verification.
            string raw = $"{p.LicenseKey.Trim().ToUpperInvariant()}|{p.CustomerEmail.Trim().ToLowerInvariant()}|{p.Edition}|{p.MachineId.Trim().ToUpperInvariant()}|{p.IssuedAt}|{p.ExpiresAt}";
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(PublicVerificationSecret));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(raw)));
        }

        /// <summary>
        /// One client is shared by all requests. Its 10-second timeout surfaces as an exception,
        /// which during activation leads to the offline path.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public async Task<(bool Success, string Message)> ActivateLicenseAsync(string licenseKey, string email)
        {
            // The key is normalized once and used for both the server and offline checks. A
            // whitespace-only key trims to empty and is rejected.
            string cleanKey = licenseKey.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(cleanKey)) return (false, "Please enter a valid license key (e.g. ADBS-PRO-2026-XXXX).");
            try
            {
                // Try connecting to AdbStudio.Server API
                string apiUrl = ServerBaseUrl.TrimEnd('/') + "/api/license/activate";
                // A blank email is replaced by a fixed placeholder address. The anonymous object's
                // property names become the JSON field names.
                var reqBody = new { LicenseKey = cleanKey, Email = string.IsNullOrWhiteSpace(email) ? "user@adbstudio.local" : email.Trim(), MachineId = MachineId, AppVersion = "1.3.0" };
                var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var resp = await _http.PostAsJsonAsync(apiUrl, reqBody);
                // Only a 2xx response is parsed. Any other status returns its code and body, such
                // as "License server rejected key (404): ...", without trying the offline check.
                if (resp.IsSuccessStatusCode)
                {
                    string recipeJson = await resp.Content.ReadAsStringAsync();
                    var receipt = JsonSerializer.Deserialize<SignedLicenseReceipt>(recipeJson, jsonOptions);
                    // The server's receipt must pass the same signature and machine check as a
                    // saved one before it is stored.
                    if (receipt != null && VerifyReceipt(receipt))
                    {
                        SaveReceipt(receipt);
                        return (true, "Activated Pro Edition via License Server (" + ServerBaseUrl + ")!");
                    }
                    return (false, "Received response from server, but signature verification failed.");
                }
                string errBody = await resp.Content.ReadAsStringAsync();
                return (false, $"License server rejected key ({(int)resp.StatusCode}): {errBody}");
            }
            catch
            {
                // Server unreachable -> fall back to local offline hash verification
                if (IsValidOfflineKeyFormat(cleanKey))
                {
                    // Any exception in the try leads here, including a malformed success body. The
                    // payload is built locally with today's UTC date and a fixed edition, then
                    // signed with the same key, so later loads verify it.
                    var payload = new LicensePayload { LicenseKey = cleanKey, CustomerEmail = string.IsNullOrWhiteSpace(email) ? "pro-user@offline" : email.Trim(), Edition = "Pro (Lifetime + Updates)", MachineId = MachineId, IssuedAt = DateTime.UtcNow.ToString("yyyy-MM-dd"), ExpiresAt = "Lifetime" };
                    var receipt = new SignedLicenseReceipt { Payload = payload, Signature = ComputeSignature(payload) };
                    SaveReceipt(receipt);
                    return (true, "Pro License activated (Offline Hardware-Bound Receipt saved).");
                }
                return (false, "Could not reach License Server and key did not match offline validation. Start AdbStudio.Server or use a valid ADBS-PRO-* key.");
            }
        }

        private static bool IsValidOfflineKeyFormat(string key)
        {
            // Two fixed keys pass outright. Any other key must split into exactly four
            // dash-separated parts.
            if (key == "ADBS-PRO-2026-DEMO" || key == "ADBS-PRO-2026-FULL") return true;
            // Mathematical format: ADBS-PRO-XXXX-YYYY (YYYY = SHA256("ADBS-KEY-" + XXXX)[0..4])
            var parts = key.Split('-');
            // Only the length of the third and fourth parts is checked, not their characters.
            if (parts.Length == 4 && parts[0] == "ADBS" && parts[1] == "PRO" && parts[2].Length == 4 && parts[3].Length == 4)
            {
                string check = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ADBS-KEY-" + parts[2]))).Substring(0, 4);
                // cleanKey is already uppercase, as is ToHexString output, so ignoring case only
                // matters for unnormalized input.
                return string.Equals(parts[3], check, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        private void SaveReceipt(SignedLicenseReceipt receipt)
        {
            // In-memory state is set first, so Pro stays active for this session even if the write
            // below fails silently.
            ActiveLicense = receipt.Payload;
            IsPro = true;
            try
            {
                Directory.CreateDirectory(UserDataDir);
                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(receipt, jsonOptions);
                // Always writes the per-user path. A legacy file, if present, stays in place but
                // is no longer read.
                File.WriteAllText(LicenseFilePath, json);
            }
            catch { }
        }

        public void DeactivateLocalLicense()
        {
            // Both files are removed, because LoadSavedLicense would otherwise pick up the legacy
            // one. Deletion errors are swallowed, and the in-memory state is cleared either way.
            try { if (File.Exists(LicenseFilePath)) File.Delete(LicenseFilePath); if (File.Exists(LegacyLicenseFilePath)) File.Delete(LegacyLicenseFilePath); } catch { }
            ActiveLicense = null;
            IsPro = false;
        }

        // Check for updates from the update server (/api/updates/latest)
        public async Task<(bool Success, UpdateCheckResponse? Data, string Message)> CheckForUpdatesAsync()
        {
            try
            {
                string apiUrl = ServerBaseUrl.TrimEnd('/') + "/api/updates/latest";
                var resp = await _http.GetFromJsonAsync<UpdateCheckResponse>(apiUrl);
                // A body that deserializes to null is reported as invalid. Network, status and
                // parse errors reach the catch along with their message.
                if (resp == null) return (false, null, "Invalid response from update server.");
                return (true, resp, "Latest version on server: v" + resp.LatestVersion);
            }
            catch (Exception ex) { return (false, null, "Could not connect to Update Server (" + ServerBaseUrl + "): " + ex.Message); }
        }

        // Download new update installer from URL and launch it
        public async Task<(bool Success, string FilePath, string Message)> DownloadAndLaunchUpdateAsync(string downloadUrl)
        {
            try
            {
                string dir = Path.Combine(UserDataDir, "downloads");
                Directory.CreateDirectory(dir);
                // A local timestamp to the second keeps successive downloads from overwriting each
                // other.
                string fileName = $"ADBStudio-update-{DateTime.Now:yyyyMMdd_HHmmss}.exe";
                string targetFile = Path.Combine(dir, fileName);

                using var respMsg = await _http.GetAsync(downloadUrl);
                // A non-success status throws here, before any file is created.
                respMsg.EnsureSuccessStatusCode();
                // The stream is closed at the end of this block, before the signature check and
                // the launch open the file.
                await using (var fs = File.Create(targetFile))
                {
                    await respMsg.Content.CopyToAsync(fs);
                }

                // Launch the installer silently, only once its Authenticode signature is verified
                if (!HasValidSignature(targetFile))
                {
                    // An unverified download is deleted rather than left in the folder.
                    File.Delete(targetFile);
                    return (false, string.Empty, "Update download failed: the installer's signature could not be verified.");
                }
                // UseShellExecute lets the shell start the executable. The process is not awaited,
                // so the method returns while the installer runs.
                var psi = new ProcessStartInfo { FileName = targetFile, Arguments = "/SILENT", UseShellExecute = true };
                Process.Start(psi);
                return (true, targetFile, "Downloaded update to " + targetFile + " and launched installer.");
            }
            catch (Exception ex) { return (false, string.Empty, "Update download failed: " + ex.Message); }
        }

        /// <summary>
        /// Field order and types must match the native structure for WinVerifyTrust to read it; the
        /// path is marshaled as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo { public int cbStruct; public string pcwszFilePath; public IntPtr hFile, pgKnownSubject; }

        /// <summary>
        /// Fields left unset stay zero, and cbStruct tells the API the structure's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
            public int dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
            public int dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
            public int dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// A return of zero means the file's signature is trusted; any other value counts as
        /// failure.
        /// </summary>
        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

        // WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI, on the file (WTD_UI_NONE, WTD_CHOICE_FILE)
        private static bool HasValidSignature(string file)
        {
            // The check always fails on non-Windows platforms, so downloads there are deleted and
            // never launched.
            if (!OperatingSystem.IsWindows()) return false;
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = file };
            // WinTrustData refers to this unmanaged copy of the file info by pointer, so it must
            // stay allocated until the call returns.
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WinTrustData { cbStruct = Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the marshaled path string before the block itself is
                // freed; skipping it would leak the string.
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
