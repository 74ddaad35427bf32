/*
 * Runs Updater against LocalHttpServer, an HttpListener on a free loopback port. The server
 * answers each request path from a dictionary and returns 404 for anything else. The check test
 * serves version JSON documents that are compared with the program's informational version. The
 * download test serves installer bytes and checks where they land and which downloads are refused.
 * The dictionary is read on every request, so entries added after the server starts are served
 * too.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Actualizador;

namespace RALSALIA.Tests
{
    /// <summary>
    /// Test helper: serves fixed files on 127.0.0.1 until disposed.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Keys are absolute URL paths with a leading slash, such as "/files/setup.exe".
        /// </summary>
        private readonly Dictionary<string, byte[]> _files;

        public string BaseUrl { get; }

        public LocalHttpServer(Dictionary<string, byte[]> files)
        {
            _files = files;
            BaseUrl = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serve loop runs in the background. The listener has already started, so requests
            // can be made as soon as the constructor returns.
            _ = Task.Run(ServeAsync);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The port is read and then released so
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Close in Dispose makes the pending GetContextAsync throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                // Closing the response sends it, including the 404 that has no body.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    public class UpdaterTests
    {
        /// <summary>
        /// Builds {"version":…,"url":…} without escaping, which is enough for these plain values.
        /// </summary>
        private static byte[] Json(string version, string url) => Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"url\":\"{url}\"}}");

        [Fact]
        public async Task CheckForUpdate_gives_a_newer_version_and_its_url_only()
        {
            var files = new Dictionary<string, byte[]>();
            using var server = new LocalHttpServer(files);
            var setupUrl = server.BaseUrl + "files/setup.exe";
            files["/nueva.json"] = Json("1.2.0", setupUrl);
            files["/igual.json"] = Json("1.0.0", setupUrl);
            // MainWindow hands the program's informational version to the updater as it is.
            var current = typeof(RALSALIA.Services.SessionService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

            // A newer version returns its version and URL. A version that is not newer returns
            // "nohayupdates" and a null URL.
            Assert.Equal(("1.2.0", setupUrl), await new Updater(server.BaseUrl + "nueva.json", current, Path.GetTempPath()).CheckForUpdateAsync());
            Assert.Equal(("nohayupdates", (string?)null), await new Updater(server.BaseUrl + "igual.json", current, Path.GetTempPath()).CheckForUpdateAsync());
        }

        [Fact]
        public async Task Download_saves_the_file_and_refuses_small_files_and_dead_servers()
        {
            using var folder = new TempFolder();
            // 2048 bytes from a fixed seed keep the content repeatable. The 100-byte file is
            // expected to be refused as too small.
            var installer = new byte[2048];
            new Random(7).NextBytes(installer);
            using var server = new LocalHttpServer(new Dictionary<string, byte[]>
            {
                ["/files/setup.exe"] = installer,
                ["/files/tiny.exe"] = new byte[100]
            });
            var downloadPath = Path.Combine(folder.Root, "descargas");
            var updater = new Updater(server.BaseUrl + "update.json", "1.0.0", downloadPath);

            var saved = await updater.DownloadUpdateAsync(server.BaseUrl + "files/setup.exe");
            // The file is saved in downloadPath under the URL's file name. The "descargas" folder
            // does not exist beforehand.
            Assert.Equal(Path.Combine(downloadPath, "setup.exe"), saved);
            Assert.Equal(installer, File.ReadAllBytes(saved));

            Assert.Equal("errorupdate", await updater.DownloadUpdateAsync(server.BaseUrl + "files/tiny.exe"));
            // A free port with nothing listening stands for an unreachable server. It gives the
            // same "errorupdate" as a file that is too small.
            var dead = $"http://127.0.0.1:{LocalHttpServer.FreePort()}/";
            Assert.Equal("errorupdate", await new Updater(dead + "update.json", "1.0.0", downloadPath).DownloadUpdateAsync(dead + "files/setup.exe"));

            // A file from another server than the update server's is neither saved nor started.
            using var other = new LocalHttpServer(new Dictionary<string, byte[]> { ["/files/otro.exe"] = installer });
            // The other server runs on a different port from the update URL's, so ApplyUpdateAsync
            // refuses it and writes nothing.
            Assert.Equal("errorupdate", await updater.ApplyUpdateAsync(other.BaseUrl + "files/otro.exe"));
            Assert.False(File.Exists(Path.Combine(downloadPath, "otro.exe")));

            // A file that is too small is also refused by ApplyUpdateAsync and is not left on
            // disk.
            Assert.Equal("errorupdate", await updater.ApplyUpdateAsync(server.BaseUrl + "files/tiny.exe"));
            Assert.False(File.Exists(Path.Combine(downloadPath, "tiny.exe")));
        }
    }
}
