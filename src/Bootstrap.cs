/*
 * Finds, updates and loads the game's code assembly at startup, and shows progress and errors in a
 * full-screen overlay. Awake starts Run. Run reuses an assembly that is already loaded; otherwise
 * it picks between the manifest shipped in StreamingAssets and a copy downloaded earlier, asks the
 * update server for a newer manifest, and fetches that version's files through Download when
 * needed. LoadCode writes the chosen code bytes to a temporary file and loads it, then StartGame
 * attaches the assembly's Main type. The coroutine and OnGUI share status, progress, waitRetry,
 * blocked and blockUrl: the coroutine sets them, OnGUI draws them, and OnGUI's retry button clears
 * waitRetry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using OPS.Obfuscator.Attribute;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Shell nap code nong (GameHot).
/// Khi mo: doc ban di kem trong StreamingAssets va ban da tai ve, kiem tra ban moi tren may chu.
/// Co ban moi -> tai toan bo file trong manifest, kiem tra roi nap code va vao game.
/// </summary>
public class Bootstrap : MonoBehaviour
{
    [NotObfuscatedCause("Because of some type skipping settings.")]
    [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The class is a Unity class (MonoBehaviour/...) and the setting 'Obfuscate Public unity fields' is deactivated.")]
    public const int SHELL = 1;
    [NotObfuscatedCause("Because of some type skipping settings.")]
    private const string HOT_ASSEMBLY = "GameHot";
    [NotObfuscatedCause("Because of some type skipping settings.")]
    private const string DEFAULT_BASE = "https://updates.example/hot/";
    [NotObfuscatedCause("Because of some type skipping settings.")]
    private string status = "";
    [NotObfuscatedCause("Because of some type skipping settings.")]
    private float progress = -1f;
    [NotObfuscatedCause("Because of some type skipping settings.")]
    private bool waitRetry;
    [NotObfuscatedCause("Because of some type skipping settings.")]
    private bool blocked;
    [NotObfuscatedCause("Because of some type skipping settings.")]
    private string blockUrl;
    [NotObfuscatedCause("Because of some type skipping settings.")]
    private GUIStyle style;

    [NotObfuscatedCause("Because of some type skipping settings.")]
    [Serializable]
    private class HotFile
    {
        [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The field is serializable and the settings 'Obfuscate SerializeAble fields' got deactivated.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        public string n;
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The field is serializable and the settings 'Obfuscate SerializeAble fields' got deactivated.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        public long s;
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The field is serializable and the settings 'Obfuscate SerializeAble fields' got deactivated.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        public string h;
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    [Serializable]
    private class HotManifest
    {
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        public int build;
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The field is serializable and the settings 'Obfuscate SerializeAble fields' got deactivated.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        public int shell = 1;
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The field is serializable and the settings 'Obfuscate SerializeAble fields' got deactivated.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        public string[] aot = new string[0];
        [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The field is serializable and the settings 'Obfuscate SerializeAble fields' got deactivated.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        public HotFile[] files = new HotFile[0];
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The field is serializable and the settings 'Obfuscate SerializeAble fields' got deactivated.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        public string install_url = "";
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of some type skipping settings.")]
        [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : The field is serializable and the settings 'Obfuscate SerializeAble fields' got deactivated.")]
        public string notice = "";
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private static string Platform
    {
        [NotObfuscatedCause("Because of some type skipping settings.")]
        get
        {
            return "pc";
        }
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private string LocalDir
    {
        [NotObfuscatedCause("Because of some type skipping settings.")]
        get
        {
            return Path.Combine(Application.persistentDataPath, "hot");
        }
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : Is MonoBehaviour Method.")]
    private void Awake()
    {
        // Run is the only work started here, so everything after startup is driven by that
        // coroutine.
        Application.targetFrameRate = 60;
        StartCoroutine(Run());
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private static Assembly FindLoaded()
    {
        // The loaded-assembly search comes first, so code loaded by an earlier run of this
        // component is reused instead of being loaded again. Any exception from Assembly.Load
        // becomes null, which Run reads as "not yet available".
        Assembly a = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault((Assembly x) => x.GetName().Name == HOT_ASSEMBLY);
        if (a != null) return a;
        try { return Assembly.Load(HOT_ASSEMBLY); } catch { return null; }
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private IEnumerator Run()
    {
        // Code da duoc nap truoc do -> vao game luon
        Assembly loaded = FindLoaded();
        // An assembly that is already present skips every manifest, download and file step.
        if (loaded != null)
        {
            StartGame(loaded);
            yield break;
        }
        string baseUrl = DEFAULT_BASE;
        bool forceLocal = false;
        string[] cliArgs = Environment.GetCommandLineArgs();
        for (int ai = 0; ai < cliArgs.Length; ai++)
        {
            string arg = cliArgs[ai];
            // "-hoturl=" is 8 characters long, so Substring(8) keeps the value. Trailing slashes
            // are trimmed and exactly one is added, so "-hoturl=abc//" gives "abc/". -local turns
            // off the server check only when no -hoturl= argument appears anywhere on the command
            // line.
            if (arg.StartsWith("-hoturl=")) baseUrl = arg.Substring(8).TrimEnd('/') + "/";
            else if (arg == "-local") forceLocal = !cliArgs.Any((string x) => x.StartsWith("-hoturl="));
        }
        HotManifest embedded = null;
        // Goes through ReadText because streamingAssetsPath may be a URL rather than a file path.
        // embedded stays null when the file is missing or does not parse.
        yield return ReadText(StreamingPath("version.json"), (string t) => embedded = Parse(t));

        // Buoc 1: chon ban di kem hoac ban da tai ve (ban moi hon)
        HotManifest best = null;
        string localManifest = Path.Combine(LocalDir, "version.json");
        if (File.Exists(localManifest))
        {
            HotManifest m = Parse(File.ReadAllText(localManifest));
            // The cache counts only if it parses, has the same shell, and every listed file exists
            // with its listed size. Hashes are not compared here.
            if (m != null && m.shell == SHELL && AllFilesOk(m)) best = m;
        }
        // With cached build 5 and embedded build 4, the cache wins. With embedded build 6, the
        // embedded one wins. With no valid cache, embedded is used, and it may be null. fromCache
        // later decides whether code bytes come from LocalDir or from StreamingAssets.
        HotManifest current = (best == null || (embedded != null && best.build < embedded.build)) ? embedded : best;
        bool fromCache = best != null && current == best;

        // Buoc 2: kiem tra ban moi tren may chu
        while (!forceLocal)
        {
            status = "Đang kiểm tra phiên bản...";
            // The tick count makes every request URL unique, so an HTTP cache cannot serve an
            // older manifest.
            UnityWebRequest check = UnityWebRequest.Get(baseUrl + Platform + "/manifest.json?t=" + DateTime.UtcNow.Ticks);
            check.timeout = 10;
            yield return check.SendWebRequest();
            if (check.result != UnityWebRequest.Result.Success)
            {
                // A 404 with a usable version means the server has no manifest, and startup goes
                // on with the current version. Any other failure, or a 404 with nothing usable,
                // waits for the retry button and checks again.
                bool notFound = check.responseCode == 404;
                check.Dispose();
                if (notFound && current != null) break; // may chu chua co manifest -> dung ban hien co
                status = "Không kết nối được máy chủ cập nhật.\nKiểm tra mạng rồi bấm Thử lại.";
                waitRetry = true;
                while (waitRetry) yield return null;
                continue;
            }
            HotManifest online = Parse(check.downloadHandler.text);
            check.Dispose();
            // A response that does not parse is ignored, and the current version is kept.
            if (online == null) break;
            // A lower or equal shell goes on normally. A higher shell ends Run here, leaving the
            // blocked screen up.
            if (online.shell > SHELL)
            {
                // Can ban cai dat moi
                blocked = true;
                blockUrl = online.install_url;
                status = "Đã có bản cài đặt mới, vui lòng tải và cài lại game." + (string.IsNullOrEmpty(online.notice) ? "" : "\n" + online.notice);
                yield break;
            }
            // A download happens only for a strictly newer build. If it fails, Download has
            // already set the error text, so the loop only waits for retry.
            if (current == null || online.build > current.build)
            {
                bool ok = false;
                yield return Download(baseUrl + Platform + "/" + online.build + "/", online, (bool r) => ok = r);
                if (!ok)
                {
                    waitRetry = true;
                    while (waitRetry) yield return null;
                    continue;
                }
                // The downloaded files now sit in LocalDir, so loading must read from there.
                current = online;
                fromCache = true;
            }
            break;
        }

        // current can still be null when -local was given, or the server answer did not parse, and
        // neither the shipped nor the cached version was usable.
        if (current == null)
        {
            blocked = true;
            status = "Thiếu dữ liệu game, vui lòng cài lại.";
            yield break;
        }

        // Buoc 3: nap code + du lieu
        status = "Đang tải game...";
        progress = -1f;
        // Yields one frame so the loading text is drawn before the synchronous load below.
        yield return null;
        Dictionary<string, byte[]> embeddedBytes = new Dictionary<string, byte[]>();
        // Shipped files that are missing are skipped here. If the code file is among them,
        // LoadCode throws FileNotFoundException for it.
        if (!fromCache)
        {
            foreach (string name in current.aot.Concat(new[] { "GameHot.dll.bytes" }))
            {
                string name0 = name;
                byte[] data = null;
                yield return ReadBytes(StreamingPath(name0), (byte[] x) => data = x);
                if (data != null) embeddedBytes[name0] = data;
            }
        }
        Assembly asm = null;
        string error = null;
        try { asm = LoadCode(current, fromCache, embeddedBytes); }
        catch (Exception e) { error = e.ToString(); }
        if (asm == null)
        {
            Debug.LogError("[Bootstrap] nap code loi: " + error);
            // A failed load from the cache deletes LocalDir, so the next launch falls back to the
            // shipped version or downloads again. Errors during the delete are ignored.
            if (fromCache) try { Directory.Delete(LocalDir, true); } catch { }
            blocked = true;
            status = "Lỗi nạp dữ liệu game. Hãy tắt hẳn game và mở lại.";
            yield break;
        }
        StartGame(asm);
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private Assembly LoadCode(HotManifest m, bool fromCache, Dictionary<string, byte[]> embeddedBytes)
    {
        // Reads from disk when fromCache is true, and otherwise from the bytes Run collected from
        // StreamingAssets.
        Func<string, byte[]> readPart = (string name) =>
        {
            if (fromCache) return File.ReadAllBytes(Path.Combine(LocalDir, name));
            byte[] data;
            if (!embeddedBytes.TryGetValue(name, out data)) throw new FileNotFoundException(name);
            return data;
        };
        // Ghi ra file tam roi nap bang LoadFile
        string dir = Path.Combine(Application.temporaryCachePath, "hotdll");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "GameHot.dll");
        byte[] code = readPart("GameHot.dll.bytes");
        try { File.WriteAllBytes(path, code); }
        catch (IOException) when (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(code)) { /* khong ghi duoc -> dung lai file cu cung noi dung */ }
        return Assembly.LoadFile(path);
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private void StartGame(Assembly asm)
    {
        // Looks for a type named Main with no namespace. A null result means the assembly lacks
        // it.
        Type t = asm.GetType("Main");
        if (t == null)
        {
            blocked = true;
            status = "Lỗi dữ liệu game (thiếu Main).";
            return;
        }
        status = "";
        gameObject.AddComponent(t);
        // A disabled MonoBehaviour no longer gets OnGUI calls, so the overlay disappears.
        enabled = false;
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private IEnumerator Download(string url, HotManifest m, Action<bool> done)
    {
        // Ghi vao thu muc .new roi doi ten thanh thu muc chinh
        string tmp = LocalDir + ".new";
        // Clears a ".new" folder left by an earlier failed attempt, so that no stale files are
        // swapped in.
        try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); Directory.CreateDirectory(tmp); }
        catch (Exception e)
        {
            status = "Không lưu được bản cập nhật: " + e.Message + "\nBấm Thử lại.";
            done(false);
            yield break;
        }
        // Clamped to at least 1, so an empty file list cannot divide by zero. With files of 3 MB
        // and 1 MB, halfway through the second file progress is (3 + 0.5) / 4 = 0.875.
        long total = Math.Max(1L, m.files.Sum((HotFile f) => f.s));
        long done0 = 0;
        foreach (HotFile f0 in m.files)
        {
            HotFile f = f0;
            UnityWebRequest req = UnityWebRequest.Get(url + f.n);
            req.timeout = 120;
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            while (!op.isDone)
            {
                progress = (float)(done0 + (long)req.downloadedBytes) / total;
                status = "Đang cập nhật phiên bản mới (" + Mb(done0 + (long)req.downloadedBytes) + " / " + Mb(total) + ")" + (string.IsNullOrEmpty(m.notice) ? "" : "\n" + m.notice);
                yield return null;
            }
            if (req.result != UnityWebRequest.Result.Success)
            {
                status = "Tải bản cập nhật bị lỗi (" + req.error + ").\nBấm Thử lại.";
                req.Dispose();
                done(false);
                yield break;
            }
            byte[] data0 = req.downloadHandler.data;
            req.Dispose();
            // A size or MD5 mismatch fails the whole download. Files already written stay in
            // ".new" until the next attempt clears it.
            if (data0.Length != f.s || Md5(data0) != f.h)
            {
                status = "Bản cập nhật tải về bị lỗi.\nBấm Thử lại.";
                done(false);
                yield break;
            }
            string p = Path.Combine(tmp, f.n);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, data0);
            done0 += f.s;
        }
        // version.json is written only after every file has passed its check, and Run's cache
        // lookup depends on this file existing.
        File.WriteAllText(Path.Combine(tmp, "version.json"), JsonUtility.ToJson(m));
        try
        {
            // The old folder is deleted before the move because Directory.Move needs a destination
            // that does not exist.
            if (Directory.Exists(LocalDir)) Directory.Delete(LocalDir, true);
            Directory.Move(tmp, LocalDir);
        }
        catch (Exception e)
        {
            status = "Không lưu được bản cập nhật: " + e.Message + "\nBấm Thử lại.";
            done(false);
            yield break;
        }
        progress = 1f;
        done(true);
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private bool AllFilesOk(HotManifest m)
    {
        // An empty file list counts as complete.
        foreach (HotFile f in m.files)
        {
            string p = Path.Combine(LocalDir, f.n);
            if (!File.Exists(p) || new FileInfo(p).Length != f.s) return false;
        }
        return true;
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private static HotManifest Parse(string json)
    {
        // Empty or malformed JSON yields null, which every caller treats as "no manifest".
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonUtility.FromJson<HotManifest>(json); }
        catch { return null; }
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private static string Md5(byte[] data)
    {
        // BitConverter gives "AB-01" for the bytes 0xAB, 0x01, and this turns it into "ab01", the
        // form compared with HotFile.h.
        using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private static string Mb(long b) { return (b / 1048576.0f).ToString("0.0") + " MB"; }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private static string StreamingPath(string name) { return Path.Combine(Application.streamingAssetsPath, "hot", name); }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private static IEnumerator ReadText(string path, Action<string> done)
    {
        // A plain path is read straight from disk, giving null if the file is missing. A value
        // containing "://" is fetched with UnityWebRequest, giving null on failure. The callback
        // fires once on either path.
        if (!path.Contains("://")) { done(File.Exists(path) ? File.ReadAllText(path) : null); yield break; }
        UnityWebRequest req = UnityWebRequest.Get(path);
        yield return req.SendWebRequest();
        done(req.result == UnityWebRequest.Result.Success ? req.downloadHandler.text : null);
        req.Dispose();
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    private static IEnumerator ReadBytes(string path, Action<byte[]> done)
    {
        // Same split as ReadText, but it hands back the raw bytes.
        if (!path.Contains("://")) { done(File.Exists(path) ? File.ReadAllBytes(path) : null); yield break; }
        UnityWebRequest req = UnityWebRequest.Get(path);
        yield return req.SendWebRequest();
        done(req.result == UnityWebRequest.Result.Success ? req.downloadHandler.data : null);
        req.Dispose();
    }

    [NotObfuscatedCause("Because of some type skipping settings.")]
    [NotObfuscatedCause("Because of compatibility component: Unity - Compatibility : Is MonoBehaviour Method.")]
    private void OnGUI()
    {
        // Nothing is drawn, not even the background, while status is empty.
        if (string.IsNullOrEmpty(status)) return;
        if (style == null)
        {
            // Created on the first draw because GUI.skin can only be read inside OnGUI.
            style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            style.normal.textColor = Color.white;
        }
        // Font size is 1/28 of the screen height with a floor of 14, for example 38 at a height of
        // 1080.
        style.fontSize = Mathf.Max(14, Screen.height / 28);
        GUI.color = Color.black;
        // Tinting the white texture black covers the whole screen behind the text.
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = Color.white;
        float w = Screen.width * 0.8f, x = Screen.width * 0.1f, y = Screen.height * 0.35f;
        GUI.Label(new Rect(x, y, w, Screen.height * 0.2f), status, style);
        if (progress >= 0f)
        {
            Rect b = new Rect(x, y + Screen.height * 0.22f, w, Screen.height * 0.035f);
            GUI.color = new Color(0.25f, 0.25f, 0.25f);
            GUI.DrawTexture(b, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.6f, 0.1f);
            // The fill width is clamped to 0..1 of the gray track.
            GUI.DrawTexture(new Rect(b.x, b.y, b.width * Mathf.Clamp01(progress), b.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
        GUIStyle btn = new GUIStyle(GUI.skin.button) { fontSize = style.fontSize };
        Rect br = new Rect(Screen.width * 0.35f, y + Screen.height * 0.3f, Screen.width * 0.3f, Screen.height * 0.09f);
        // Both buttons share one rectangle. Retry clears waitRetry and hides the bar until
        // Download sets progress again.
        if (waitRetry && GUI.Button(br, "Thử lại", btn)) { waitRetry = false; progress = -1f; }
        // Shown only in the blocked state, and only when the server manifest supplied an install
        // URL.
        if (blocked && !string.IsNullOrEmpty(blockUrl) && GUI.Button(br, "Tải bản mới", btn))
            Application.OpenURL(blockUrl);
    }
}
