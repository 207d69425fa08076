// Stand-in for Playwright's browser download host (cdn.playwright.dev), which cannot be reached here.
// Point Playwright at it with PLAYWRIGHT_DOWNLOAD_HOST=http://127.0.0.1:<port>. It serves, on loopback,
// the two archives `playwright install chromium --no-shell` fetches, for x64 and arm64:
//   /builds/cft/<version>/linux64/chrome-linux64.zip (or linux-arm64/chrome-linux-arm64.zip)
//   /builds/ffmpeg/<revision>/ffmpeg-linux.zip (or ffmpeg-linux-arm64.zip)
// The archives are built at start from Debian's chromium: their `chrome` is a script that runs it.
// Usage: dotnet run --project stubs/playwright-host [port]   (default 18090; 0 picks a free one)
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

string? chromium = Environment.GetEnvironmentVariable("PATH")!.Split(':')
    .Select(folder => Path.Combine(folder, "chromium")).FirstOrDefault(File.Exists);
if (chromium is null)
{
    Console.Error.WriteLine("chromium not found on PATH (apt-get install chromium)");
    return 1;
}
// Each archive by the file name Playwright asks for; the folder inside is named like Chrome for Testing's.
Dictionary<string, byte[]> archives = new()
{
    ["chrome-linux64.zip"] = Zip("chrome-linux64/chrome", $"#!/bin/sh\nexec {chromium} \"$@\"\n"),
    ["chrome-linux-arm64.zip"] = Zip("chrome-linux-arm64/chrome", $"#!/bin/sh\nexec {chromium} \"$@\"\n"),
    // Playwright only records video with ffmpeg, which nothing here does.
    ["ffmpeg-linux.zip"] = Zip("ffmpeg-linux", "#!/bin/sh\nexec ffmpeg \"$@\"\n"),
    ["ffmpeg-linux-arm64.zip"] = Zip("ffmpeg-linux", "#!/bin/sh\nexec ffmpeg \"$@\"\n"),
};

int port = args.Length > 0 ? int.Parse(args[0]) : 18090;
if (port == 0)
{
    // HttpListener cannot pick a port itself.
    TcpListener probe = new(IPAddress.Loopback, 0);
    probe.Start();
    port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
}
using HttpListener listener = new();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}");
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    string path = context.Request.Url!.AbsolutePath;
    // Every request is logged, so a run that downloads nothing shows none.
    Console.WriteLine($"{context.Request.HttpMethod} {path}");
    if (path.StartsWith("/builds/") && archives.TryGetValue(Path.GetFileName(path), out byte[]? archive))
    {
        context.Response.ContentType = "application/zip";
        context.Response.ContentLength64 = archive.Length;
        await context.Response.OutputStream.WriteAsync(archive);
    }
    else context.Response.StatusCode = 404;
    context.Response.Close();
}

static byte[] Zip(string entryName, string script)
{
    using MemoryStream buffer = new();
    using (ZipArchive zip = new(buffer, ZipArchiveMode.Create))
    {
        ZipArchiveEntry entry = zip.CreateEntry(entryName);
        // Unix mode rwxr-xr-x of a regular file, so the unpacked script can run.
        entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
        using StreamWriter writer = new(entry.Open());
        writer.Write(script);
    }
    return buffer.ToArray();
}
