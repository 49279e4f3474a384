/*
 * Runs `HttpPreviewServer` over a temporary folder with a fake page generator. On disk, "start" is
 * served with an injected `PREVIEW_INFO` script. Other pages are regenerated on each request and
 * reached through a redirect path. The server also falls back to a higher port when its first port
 * is taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Quaratia.Platform;
using Quaratia.PreviewServer;
using Xunit;

public class PreviewServerTests : IDisposable
{
    // The host's part: writes the page asked for into the served folder.
    private class PageWriter : IPrototypeGenerator
    {
        /// <summary>
        /// Records each page name the server asked to generate.
        /// </summary>
        public readonly List<string> Generated = new();

        /// <summary>
        /// "start" is not a prototype page, so it is served from disk and never generated.
        /// </summary>
        public bool IsValidPrototypePage(string pageName) => pageName != "start";

        public Task GeneratePage(string pageName, string filePath)
        {
            Generated.Add(pageName);
            return File.WriteAllTextAsync(filePath, "<html><head></head><body>fresh " + pageName + "</body></html>");
        }

        public string GetCurrentShortFileName() => "Demo.rp";
    }

    /// <summary>
    /// One temporary folder per test instance, deleted in `Dispose`.
    /// </summary>
    private readonly DirectoryInfo _Dir = Directory.CreateTempSubdirectory("quaratia-preview-");
    private readonly PageWriter _Generator = new();
    private readonly HttpPreviewServer _Server;

    public PreviewServerTests()
    {
        // The application fonts folder is created so that it exists when the server is built.
        Directory.CreateDirectory(AxPlatform.ApplicationFiles.ApplicationFonts);
        File.WriteAllText(Path.Combine(_Dir.FullName, "start.html"), "<html><head><script src='start.js'></script></head><body>start</body></html>");
        // The stale home page on disk lets the test prove that the served content was regenerated.
        File.WriteAllText(Path.Combine(_Dir.FullName, "home.html"), "<html><head></head><body>stale home</body></html>");
        _Server = new HttpPreviewServer(_Generator);
    }

    public void Dispose()
    {
        _Server.Dispose();
        _Dir.Delete(true);
    }

    [Fact]
    public async Task ServesStartPageAndRegeneratesRequestedPage()
    {
        await _Server.ServeAndStartAsync(new[] { _Dir });
        Assert.Equal(PreviewServerStatus.Started, _Server.Status);
        using var http = new HttpClient { BaseAddress = _Server.Addresses.Single() };

        var start = await http.GetStringAsync("/start.html");
        // The file name comes from `GetCurrentShortFileName`, and the script is placed before the
        // page's own script.
        Assert.Contains("PREVIEW_INFO = { fileName : 'Demo.rp' }", start);
        Assert.True(start.IndexOf("PREVIEW_INFO") < start.IndexOf("<script src='start.js'>"));
        Assert.Empty(_Generator.Generated);

        var page = await http.GetAsync("/home.html");
        Assert.Contains("fresh home", await page.Content.ReadAsStringAsync());
        // `HttpClient` follows redirects by default, so `RequestMessage` is the final request: the
        // page under a prefix of three two-digit groups.
        Assert.Matches(@"^/\d{2}\.\d{2}\.\d{2}/home\.html$", page.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains("home", _Generator.Generated);

        await _Server.StopAsync();
        Assert.Equal(PreviewServerStatus.Stopped, _Server.Status);
    }

    [Fact]
    public async Task MovesToNextPortWhenPortIsTaken()
    {
        // Holding port 32767 on loopback makes the server pick another port; the assertion below
        // expects one above it.
        var blocker = new TcpListener(IPAddress.Loopback, 32767);
        blocker.Start();
        try
        {
            await _Server.ServeAndStartAsync(new[] { _Dir });
            Assert.True(_Server.Addresses.Single().Port > 32767);
            using var http = new HttpClient { BaseAddress = _Server.Addresses.Single() };
            // The root path serves the start page's content.
            Assert.Contains("start", await http.GetStringAsync("/"));
            await _Server.StopAsync();
        }
        finally
        {
            // The port is released even when an assertion above fails.
            blocker.Stop();
        }
    }
}
