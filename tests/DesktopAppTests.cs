/*
 * Three tests call AppShell.Log and each checks one effect of it: a line stamped with local time
 * in the log file, the full file rolled to a .1 copy, and a POST of the line to the mirror
 * listener. The static constructor runs once before any test, so whichever test logs first
 * triggers the roll. The later tests still find their own lines, and parallel runs are off for the
 * assembly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CDRQuickApp;
using Xunit;

// Desktop app log: AppShell.Log. AppShell's statics read the environment once, so it is set
// before the class is first touched: data root in a temp folder holding a log already at its 20 MB
// limit, mirror endpoint on a 127.0.0.1 listener.
public class DesktopAppTests
{
    const long Full = 20 * 1024 * 1024;
    static readonly HttpListener Mirror = new HttpListener();

    static DesktopAppTests()
    {
        // Binding port 0 makes the system pick a free port, which is read and released so
        // HttpListener can take it for the mirror prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        Mirror.Prefixes.Add(url);
        Mirror.Start();
        Environment.SetEnvironmentVariable("CDRQUICKAPP_LOG_URL", url + "api/log");
        string dir = Path.Combine(Path.GetTempPath(), "cdrquickapp-desktop-tests");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        // SetLength makes the file exactly Full bytes without writing content, so the first Log
        // call already finds it at its limit.
        using (var f = File.Create(Path.Combine(dir, "CDRQuickApp.log"))) f.SetLength(Full);
        Environment.SetEnvironmentVariable("CDRQUICKAPP_DATA_DIR", dir);
    }

    [Fact]
    public void LogWritesStampedLine()
    {
        string tag = "line " + Guid.NewGuid();
        AppShell.Log(tag);
        string line = File.ReadAllLines(AppShell.LogPath).Single(l => l.EndsWith(" " + tag));
        // The first 23 characters are the stamp in that format, and the expected length of 24 plus
        // the tag allows exactly one space between stamp and tag.
        DateTime t = DateTime.ParseExact(line.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        Assert.Equal(line.Length, 24 + tag.Length);
        Assert.True(Math.Abs((DateTime.Now - t).TotalMinutes) < 1);
    }

    [Fact]
    public void LogRollsFullFileToDotOne()
    {
        AppShell.Log("after roll");
        Assert.Equal(Full, new FileInfo(AppShell.LogPath + ".1").Length);
        Assert.True(new FileInfo(AppShell.LogPath).Length < 4096);
    }

    [Fact]
    public void LogMirrorsToEndpointSetting()
    {
        string tag = "mirror " + Guid.NewGuid(), got = "";
        AppShell.Log(tag);
        // Earlier Log calls from other tests may also reach the listener, so requests are read
        // until one carries this tag, each wait giving up after 10 seconds.
        while (!got.Contains(tag))
        {
            IAsyncResult ar = Mirror.BeginGetContext(null, null);
            Assert.True(ar.AsyncWaitHandle.WaitOne(10000), "no mirror request");
            HttpListenerContext ctx = Mirror.EndGetContext(ar);
            got = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " "
                + new StreamReader(ctx.Request.InputStream).ReadToEnd();
            // Closing the response completes the request, so the app's mirror call is not left
            // waiting.
            ctx.Response.Close();
        }
        Assert.StartsWith("POST /api/log ", got);
    }
}
