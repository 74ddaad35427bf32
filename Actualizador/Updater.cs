/*
 * Checks a JSON manifest at UpdateUrl for a newer version, then downloads the file it names and
 * opens it. CheckForUpdateAsync reads "version" from the manifest, compares it with
 * CurrentVersion, and only if it is newer reads "url" from a second fetch of the same manifest.
 * ApplyUpdateAsync passes that url to DownloadUpdateAsync, which saves the file under
 * DownloadPath, and then starts it. Download failures come back as the string "errorupdate" and
 * the no-update case as "nohayupdates", so callers compare strings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Actualizador
{
    public class Updater
    {
        public string UpdateUrl { get; set; } = null!; 
        public string CurrentVersion { get; set; } = null!;          
        public string DownloadPath { get; set; } = null!;    
        public Updater(string updateUrl, string currentVersion, string downloadPath)
        {
            UpdateUrl = updateUrl;
            CurrentVersion = currentVersion;
            DownloadPath = downloadPath;    
        }

        /// <summary>
        /// GetProperty throws if the manifest has no "version" key, and nothing here catches it.
        /// </summary>
        public async Task<string> GetLatestVersionAsync()
        {
            using HttpClient client = new();
            string jsonString = await client.GetStringAsync(UpdateUrl);
            using JsonDocument json = JsonDocument.Parse(jsonString);
            JsonElement root = json.RootElement;
            return root.GetProperty("version").GetString()!;
        }

        public bool IsUpdateAvailable(string latestVersion)
        {
            // System.Version compares part by part as numbers, so "1.2.10" beats "1.2.9", and
            // "1.2.0" beats "1.2" because the missing build part counts as -1. A string that is
            // not in dotted numeric form throws.
            Version currentVersion = new(CurrentVersion);
            Version latestVer = new(latestVersion);
            return latestVer > currentVersion;
        }

        public async Task<string> DownloadUpdateAsync(string fileUrl)
        {
            // Every exception in this block, including both InvalidDataException checks, ends as
            // the return value "errorupdate".
            try
            {
                Directory.CreateDirectory(DownloadPath);

                // Only a file from the update server that serves the manifest is downloaded.
                Uri fileUri = new(fileUrl);
                // Only scheme, host and port are compared, so any path on the manifest's server
                // passes, but a different port or http versus https is rejected.
                if (Uri.Compare(fileUri, new Uri(UpdateUrl), UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new InvalidDataException("El archivo de actualización no proviene del servidor de actualizaciones.");
                }

                string? fileName = Path.GetFileName(fileUri.AbsolutePath);
                // A URL path ending in "/" yields an empty name.
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = "update.exe";
                }

                string filePath = Path.Combine(DownloadPath, fileName);

                using HttpClient httpClient = new();
                // A timeout surfaces as TaskCanceledException, caught below.
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                byte[] fileBytes = await httpClient.GetByteArrayAsync(fileUrl);

                // The whole body is held in memory, and anything under 1024 bytes is treated as a
                // broken download.
                if (fileBytes.Length < 1024)
                {
                    throw new InvalidDataException("El archivo descargado parece estar incompleto o corrupto.");
                }

                await File.WriteAllBytesAsync(filePath, fileBytes);

                return filePath;
            }
            catch (HttpRequestException)
            {
                return "errorupdate";
            }
            catch (TaskCanceledException)
            {
                return "errorupdate";
            }
            catch (Exception)
            {
                return "errorupdate";
            }
        }
        public async Task<string> ApplyUpdateAsync(string fileUrl)
        {
            string filePath = await DownloadUpdateAsync(fileUrl);
            if (filePath == "errorupdate")
            {
                return filePath;
            }
            using Process process = new() { StartInfo = new ProcessStartInfo(filePath) { UseShellExecute = true } };
            // With shell execute the operating system opens the file by its type. The method
            // returns once the file is started, without waiting for it to exit.
            process.Start();
            return filePath;
        }
        public async Task<(string, string?)> CheckForUpdateAsync()
        {
            string latestVersion = await GetLatestVersionAsync();   
            if (IsUpdateAvailable(latestVersion))
            {
                using HttpClient client = new();
                // The "url" is read from a second download of the manifest, separate from the one
                // that supplied the version.
                string jsonString = await client.GetStringAsync(UpdateUrl);
                using JsonDocument json = JsonDocument.Parse(jsonString);
                JsonElement root = json.RootElement;
                string updateUrl = root.GetProperty("url").GetString()!;
                return (latestVersion, updateUrl);
            }
            else
            {
                // Errors from fetching or parsing the manifest are not caught here and reach the
                // caller.
                return ("nohayupdates", null);
            }
        }
    }
}
