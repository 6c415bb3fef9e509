/*
 * Checks the shell's update flow from outside the process. Each test lays out manifests and build
 * files on disk, may start Serve, then calls Run one or more times and asserts on the combined
 * output and error text and on the files left in Store. The constructor fixes url once, so the
 * server and the -hoturl argument agree on it, and Dispose stops the listener and deletes root.
 * Run closes standard input after talk returns, and the stub's frame loop takes that as the end of
 * typed button presses, so a run that stops at a button can end instead of waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Each test runs the example as its own process, as a user does, with its data and temp folders in a fresh folder,
// and where the job needs it, an update server on 127.0.0.1 serving the folder web/.
public class ShellTests : IDisposable
{
    private const string Started = "GameHot: game started";
    /// <summary>
    /// The example's path comes from the AssemblyMetadata entry keyed Program; Single throws when
    /// there is no such entry or more than one.
    /// </summary>
    private static readonly string program = typeof(ShellTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Program").Value;
    /// <summary>
    /// The shipped build's code is the known-good payload that Lay serves or stores as build 2.
    /// </summary>
    private static readonly byte[] game = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(program), "StreamingAssets", "hot", "GameHot.dll.bytes"));
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private readonly string url;
    private readonly string hot;
    private readonly List<string> asked = new List<string>();
    private HttpListener server;

    private string Web { get { return Path.Combine(root, "web", "pc"); } }
    /// <summary>
    /// On Linux, .NET's LocalApplicationData follows XDG_DATA_HOME, which Run sets to root/data,
    /// and the stub appends the entry assembly's name, so this is the hot folder under
    /// persistentDataPath for an entry assembly named Example.
    /// </summary>
    private string Store { get { return Path.Combine(root, "data", "Example", "hot"); } }

    public ShellTests()
    {
        // Binding port 0 lets the OS choose a free port; the listener is stopped at once so that
        // HttpListener can bind that port later.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        hot = "-hoturl=" + url;
    }

    public void Dispose()
    {
        server?.Close();
        Directory.Delete(root, true);
    }

    [Fact]
    public void LocalStartsShippedBuildWithoutServer()
    {
        string output = Run("-local");
        Assert.DoesNotContain("Đang kiểm tra phiên bản", output);
        Assert.Contains(Started, output);
    }

    [Fact]
    public void NewerBuildIsDownloadedStoredAndStarted()
    {
        Lay(Path.Combine(Web, "manifest.json"), Path.Combine(Web, "2"), 2, game);
        Serve();
        Directory.CreateDirectory(Path.GetDirectoryName(Store));
        // A plain file at Store + ".new" makes the first run fail to save the update, and the test
        // expects that message; after it is deleted, the second run must download, store and start
        // build 2.
        File.WriteAllText(Store + ".new", "");
        Assert.Contains("Không lưu được bản cập nhật: ", Run(hot));
        File.Delete(Store + ".new");
        string output = Run(hot);
        Assert.Contains("Đang cập nhật phiên bản mới", output);
        Assert.Contains(Started, output);
        Assert.Contains("\"build\":2", File.ReadAllText(Path.Combine(Store, "version.json")));
        Assert.Equal(game, File.ReadAllBytes(Path.Combine(Store, "GameHot.dll.bytes")));
    }

    [Fact]
    public void StoredBuildStartsWithoutDownloadingAgain()
    {
        Lay(Path.Combine(Web, "manifest.json"), Path.Combine(Web, "2"), 2, game);
        Lay(Path.Combine(Store, "version.json"), Store, 2, game);
        Serve();
        Assert.Contains(Started, Run(hot));
        // Only the manifest is requested, so a stored build matching the manifest's build is not
        // fetched again.
        Assert.Equal(new[] { "/pc/manifest.json" }, asked);
    }

    [Fact]
    public void ManifestMissingOnServerStartsShippedBuild()
    {
        // Nothing is laid under web, so the manifest request gets a 404.
        Serve();
        Assert.Contains(Started, Run(hot));
    }

    [Fact]
    public void ServerDownAsksToRetryAndTypedLineRetries()
    {
        string output = Run(hot, p =>
        {
            string seen = "", line;
            while ((line = p.StandardOutput.ReadLine()) != null && line != "[Thử lại]") seen += line + "\n";
            Assert.Contains("Không kết nối được máy chủ cập nhật.", seen);
            // A null line means output ended before the retry button was shown.
            Assert.NotNull(line);
            Serve();
            p.StandardInput.WriteLine();
        });
        Assert.Contains(Started, output);
    }

    [Fact]
    public void NewerShellShowsReinstallAndTypedLineOpensInstallUrl()
    {
        Directory.CreateDirectory(Web);
        File.WriteAllText(Path.Combine(Web, "manifest.json"), "{\"build\":3,\"shell\":2,\"install_url\":\"http://127.0.0.1/setup\",\"notice\":\"Ban 3\"}");
        Serve();
        // The one typed line is read by the stub as a button press, which should reach OpenURL
        // with the manifest's install_url.
        string output = Run(hot, p => p.StandardInput.WriteLine());
        // Label prints each new text on its own line and Button prints its bracketed text, so this
        // checks that the message, the manifest's notice and the button appear in that order.
        Assert.Contains("Đã có bản cài đặt mới, vui lòng tải và cài lại game.\nBan 3\n[Tải bản mới]", output);
        Assert.Contains("OpenURL http://127.0.0.1/setup", output);
        Assert.DoesNotContain(Started, output);
    }

    [Fact]
    public void DownloadWithWrongMd5IsNotStored()
    {
        // A hash of "00" cannot match the data's MD5.
        Lay(Path.Combine(Web, "manifest.json"), Path.Combine(Web, "2"), 2, game, "00");
        Serve();
        string output = Run(hot);
        Assert.Contains("Bản cập nhật tải về bị lỗi.\nBấm Thử lại.\n[Thử lại]", output);
        Assert.DoesNotContain(Started, output);
        Assert.False(Directory.Exists(Store));
    }

    [Fact]
    public void StoredBuildThatDoesNotLoadIsDeleted()
    {
        // Three bytes cannot load as code, so the stored build should fail and be removed.
        Lay(Path.Combine(Store, "version.json"), Store, 2, new byte[] { 1, 2, 3 });
        string output = Run("-local");
        Assert.Contains("Lỗi nạp dữ liệu game. Hãy tắt hẳn game và mở lại.", output);
        Assert.False(Directory.Exists(Store));
        // A stored build without its code doesn't start the code that an earlier run left in the temp folder.
        Assert.Contains(Started, Run("-local"));
        Directory.CreateDirectory(Store);
        File.WriteAllText(Path.Combine(Store, "version.json"), "{\"build\":2}");
        Assert.DoesNotContain(Started, Run("-local"));
    }

    // Writes a manifest naming GameHot.dll.bytes (its size, and its MD5 unless md5 is given) and the file into files.
    private static void Lay(string manifest, string files, int build, byte[] data, string md5 = null)
    {
        Directory.CreateDirectory(files);
        File.WriteAllBytes(Path.Combine(files, "GameHot.dll.bytes"), data);
        // The hash is written as lower-case hex, as Convert.ToHexStringLower gives.
        File.WriteAllText(manifest, "{\"build\":" + build + ",\"files\":[{\"n\":\"GameHot.dll.bytes\",\"s\":" + data.Length
            + ",\"h\":\"" + (md5 ?? Convert.ToHexStringLower(MD5.HashData(data))) + "\"}]}");
    }

    // Serves root/web on url, as the update server would, noting each path asked for.
    private void Serve()
    {
        server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        new Thread(() =>
        {
            // Once Dispose closes the listener, GetContext throws; the empty catch ends this
            // thread.
            try
            {
                while (true)
                {
                    HttpListenerContext c = server.GetContext();
                    lock (asked) asked.Add(c.Request.Url.AbsolutePath);
                    // The request path is appended to root/web, so /pc/manifest.json reads the
                    // file under Web.
                    string path = Path.Combine(root, "web" + c.Request.Url.AbsolutePath);
                    if (File.Exists(path)) c.Response.OutputStream.Write(File.ReadAllBytes(path));
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    // Starts the example as a user does; talk may read its output and type lines before standard input ends.
    private string Run(string arg, Action<Process> talk = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(program);
        start.ArgumentList.Add(arg);
        // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME and the temp path from
        // TMPDIR, so the stub's persistentDataPath and temporaryCachePath fall under root.
        start.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
        start.Environment["TMPDIR"] = Path.Combine(root, "tmp");
        using (Process p = Process.Start(start))
        {
            // Standard error is drained while standard output is being read, so a full error pipe
            // cannot stall the child.
            Task<string> errors = p.StandardError.ReadToEndAsync();
            talk?.Invoke(p);
            // Closing input ends the stub's reader thread, which sets inputEnded.
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            // A run has at most 60 seconds to exit.
            Assert.True(p.WaitForExit(60000));
            return output + errors.Result;
        }
    }
}
