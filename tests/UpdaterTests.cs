/*
 * The auto-updater against a feed that the test serves itself on 127.0.0.1: a newer version
 * replaces the add-on's DLL, keeps the old one as .old and gives the card its restart line, while
 * an older version or a feed that is only commented out leave the installed files alone.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelvoNo.Updater;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class UpdaterTests
{
    /// <summary>
    /// The installed add-on DLL: the updater replaces this file and keeps the previous copy beside
    /// it with .old appended.
    /// </summary>
    private static string Dll => Path.Combine(Fresh.PluginDir, "VelvoNo.Stadiums3D.dll");

    [Fact]
    public void NewerVersionReplacesTheDllAndWaitsForARestart()
    {
        if (Fresh.Outside(this)) return;
        var old = File.ReadAllBytes(Dll);
        // The installed bytes plus a suffix, so byte comparisons tell the new file from the old
        // one.
        byte[] served = [.. old, .. "new build"u8];
        using var feed = new Feed("1.2.0", served);
        UseFeed($"feed = {feed.Address}");
        Fresh.Load();

        // The install runs in the background, so Until polls for the pending version; if it never
        // appears, the log becomes the failure message.
        Assert.True(Fresh.Until(() => PluginAutoUpdater.InstalledPendingRestart != null), Fresh.Log);
        Assert.Equal("1.2.0", PluginAutoUpdater.InstalledPendingRestart);
        Assert.Equal(served, File.ReadAllBytes(Dll));
        Assert.Equal(old, File.ReadAllBytes(Dll + ".old"));
        // The notice follows the game language; with null it is English, and with true it starts
        // with the DLL's name.
        Assert.Equal("Update 1.2.0 installiert: Starte das Spiel neu, um es zu nutzen",
            PluginAutoUpdater.RestartNotice("Deutsch", false));
        Assert.StartsWith("VelvoNo.Stadiums3D: Update 1.2.0 installed", PluginAutoUpdater.RestartNotice(null, true));
    }

    [Fact]
    public void OlderVersionChangesNothing()
    {
        if (Fresh.Outside(this)) return;
        var old = File.ReadAllBytes(Dll);
        using var feed = new Feed("1.0.0", [.. old, .. "old build"u8]);
        UseFeed($"feed = {feed.Address}");
        Fresh.Load();

        Assert.True(Fresh.Until(() => Fresh.Log.Contains("1.1.0 is up to date")), Fresh.Log);
        Unchanged(old);
        // An older offered version must stop the updater before it fetches anything, so the feed
        // counts no DLL requests.
        Assert.Equal(0, feed.DllRequests);
    }

    [Fact]
    public void NoFeedChangesNothing()
    {
        if (Fresh.Outside(this)) return;
        var old = File.ReadAllBytes(Dll);
        // The feed line is commented out, so the config names no feed and the updater logs that
        // updates are off.
        UseFeed("# feed = http://127.0.0.1:1");
        Fresh.Load();

        Assert.True(Fresh.Until(() => Fresh.Log.Contains("updates off")), Fresh.Log);
        Unchanged(old);
    }

    /// <summary>
    /// Overwrites the updater config with a comment line and the given line, each ending in a
    /// newline.
    /// </summary>
    internal static void UseFeed(string line) =>
        File.WriteAllText(Path.Combine(Fresh.ConfigDir, "VelvoNo.Updater.cfg"), $"# where updates come from\n{line}\n");

    private static void Unchanged(byte[] old)
    {
        Assert.Equal(old, File.ReadAllBytes(Dll));
        Assert.False(File.Exists(Dll + ".old"));
        // No pending restart version means the updater installed nothing.
        Assert.Null(PluginAutoUpdater.InstalledPendingRestart);
    }

    // Serves VelvoNo.Stadiums3D.json offering the given version, and the DLL it points to.
    internal sealed class Feed : IDisposable
    {
        private readonly HttpListener listener = new();
        public readonly string Address;
        /// <summary>
        /// Incremented on the serving task; it is a field so Interlocked can take it by ref.
        /// </summary>
        public int DllRequests;

        public Feed(string version, byte[] dll)
        {
            // A port that was free a moment ago; HttpListener cannot pick one itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            // HttpListener prefixes must end in a slash.
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            var json = JsonSerializer.SerializeToUtf8Bytes(new { version, url = Address + "/new.dll" });
            Task.Run(async () =>
            {
                // Answers one request at a time until the listener is closed.
                while (true)
                {
                    HttpListenerContext call;
                    try { call = await listener.GetContextAsync(); }
                    catch { return; } // Dispose closed the listener.
                    string path = call.Request.Url!.AbsolutePath;
                    if (path == "/new.dll") Interlocked.Increment(ref DllRequests);
                    // Only the JSON and the DLL paths get a body; any other path gets a 404 with
                    // no body.
                    byte[]? body = path == "/VelvoNo.Stadiums3D.json" ? json : path == "/new.dll" ? dll : null;
                    call.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) call.Response.OutputStream.Write(body);
                    call.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, and that ends the serving
        /// loop.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
