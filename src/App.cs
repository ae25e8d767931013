/*
 * Holds the URL rules for an embedded WebView2 client tied to one HTTPS host, and checks those
 * rules offline. WorkshopSite keeps the host constants and static predicates that take a URL
 * string and decide whether it is allowed as a page, frame, download, resource or online-test GET
 * request; most of these predicates build on the private Address parser. Program.Main first clears
 * WebView2 environment overrides. It then either runs SelfTest or opens a WorkshopWindow, and
 * after an online-test run it removes the temporary test profile folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class WorkshopSite
{
    public const string Brand = "taldevel";
    public const string Domain = "workshop.example";
    public const string Home = "https://" + Domain + "/app";
    /// <summary>
    /// Each process gets a new folder under the executable's directory, named with a 32-character
    /// lowercase hex GUID. Main's cleanup pattern depends on exactly this naming.
    /// </summary>
    public static readonly string ProbeDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OnlineTestProfile-" + Guid.NewGuid().ToString("N"));
    public static readonly string Profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaRio", "Desktop", "WebView2");
    /// <summary>
    /// Returns the parsed URI only when it is absolute https, has no user info, uses port 443 and
    /// has exactly the configured host, compared case-insensitively. Any other input, including
    /// null or empty, returns null.
    /// </summary>
    private static Uri Address(string value)
    {
        Uri uri;
        if (string.IsNullOrEmpty(value) || value.IndexOf('\\') >= 0 || !Uri.TryCreate(value, UriKind.Absolute, out uri) ||
            uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || uri.Port != 443 || !string.Equals(uri.Host, Domain, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return uri;
    }
    private static bool Inline(Uri uri)
    {
        // The query must be exactly "?inline=1", "?inline=1&v=N" or "?v=N&inline=1". N has one to
        // nine digits with no leading zero, so "?v=0&inline=1" and duplicate or extra parameters
        // fail.
        return Regex.IsMatch(uri.Query, @"^\?(inline=1(&v=[1-9]\d{0,8})?|v=[1-9]\d{0,8}&inline=1)$");
    }
    public static bool MainPage(string value)
    {
        Uri uri = Address(value);
        if (uri == null)
        {
            return false;
        }
        string p = uri.AbsolutePath;
        // Only the path is compared, so any query or fragment on the fixed pages passes, for
        // example "/admin#orders". File paths pass only as inline icon or shot1 to shot3 URLs,
        // never as preview, full or release.
        return p == "/" || p == "/app" || p == "/admin" || p == "/download/windows" || p == "/terms" || p == "/privacy" ||
            p == "/health-panel" || (Inline(uri) && Regex.IsMatch(p, @"^/api/files/[A-Za-z0-9_-]+/(icon|shot[123])$"));
    }
    public static bool Frame(string value)
    {
        if (value == "about:blank") { return true; }
        Uri uri = Address(value);
        if (uri != null && uri.AbsolutePath == "/checklist-demo.html" && uri.Query == "") { return true; }
        // The preview id must be "O" followed by uppercase hex, the path must end with a slash,
        // and the only query allowed is an optional positive v number.
        if (uri != null && Regex.IsMatch(uri.AbsolutePath, @"^/previews/O[0-9A-F]+/$") &&
            Regex.IsMatch(uri.Query, @"^(\?v=[1-9]\d{0,8})?$"))
        {
            return true;
        }
        // Inline previews are allowed only in frames. The self-test checks that the same URL is
        // rejected by MainPage.
        return uri != null && Regex.IsMatch(uri.AbsolutePath, @"^/api/files/[A-Za-z0-9_-]+/preview$") && Inline(uri);
    }
    public static bool Blob(string value)
    {
        // The text after "blob:" must itself pass Address. "blob:null/1" therefore fails, because
        // "null/1" is not an absolute URI.
        return value != null && value.StartsWith("blob:", StringComparison.Ordinal) && Address(value.Substring(5)) != null;
    }
    public static bool Download(string value)
    {
        if (Blob(value)) { return true; }
        Uri uri = Address(value);
        // The Windows installer must have no query. File downloads allow only an optional "?v=N",
        // so any inline query makes Download false even where Frame or MainPage accepts the URL.
        return uri != null && ((uri.AbsolutePath == "/download/windows" && uri.Query.Length == 0) ||
            (Regex.IsMatch(uri.Query, @"^(\?v=[1-9]\d{0,8})?$") &&
            Regex.IsMatch(uri.AbsolutePath, @"^/api/files/[A-Za-z0-9_-]+/(full|release|icon|preview|shot[123])$")));
    }
    public static bool OnlineTestResource(string value, string method)
    {
        Uri uri = Address(value);
        // Every non-GET method is refused before any path is checked.
        if (uri == null || method != "GET") { return false; }
        if (uri.AbsolutePath == "/app")
        {
            return uri.Query == "" || uri.Query == "?mode=register";
        }
        if (uri.AbsolutePath == "/terms" || uri.AbsolutePath == "/privacy" || uri.AbsolutePath == "/api/me")
        {
            return uri.Query == "";
        }
        // For the listed static assets, the v value is a 1 to 64 character token such as
        // "design1". The \A and \z anchors refuse "?v=a&v=b", "?v=" and "?v=a&download=1".
        return (uri.Query == "" || Regex.IsMatch(uri.Query, @"\A\?v=[A-Za-z0-9._-]{1,64}\z")) &&
            Regex.IsMatch(uri.AbsolutePath,
                @"\A/(app\.js|app-import\.js|jszip\.min\.js|home\.js|home\.css|app\.css|icons\.svg|logo\.svg|favicon\.ico|workshop-cat\.webp|cat\.png|chick\.png)\z");
    }
    public static bool Resource(string value)
    {
        // This is the broadest check: any path on the host, blobs of the host, about:blank and any
        // data: URL pass. The data: check is case-insensitive.
        return Address(value) != null || Blob(value) || value == "about:blank" ||
            (value != null && value.StartsWith("data:", StringComparison.OrdinalIgnoreCase));
    }
}

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // These variables are cleared for this process only and before any window exists, so the
        // embedded browser cannot inherit extra arguments, another user data folder, another
        // runtime folder or a script-debugger pipe from the environment.
        string[] variables = { "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_USER_DATA_FOLDER",
            "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER" };
        foreach (string variable in variables)
        {
            Environment.SetEnvironmentVariable(variable, null, EnvironmentVariableTarget.Process);
        }
        if (args.Length == 1 && args[0] == "--self-test")
        {
            return SelfTest();
        }
        bool onlineTest = args.Length == 1 && args[0] == "--online-test";
        // Exit codes: 2 means unrecognized arguments, 1 means normal start-up failed, and 3 means
        // online-test start-up failed. An online test that ran returns the window's own
        // TestResult.
        if (!onlineTest && args.Length != 0) { return 2; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            using (WorkshopWindow window = new WorkshopWindow(WorkshopSite.Home, null, onlineTest))
            {
                Application.Run(window);
                return onlineTest ? window.TestResult : 0;
            }
        }
        catch (Exception)
        {
            if (onlineTest) { return 3; }
            MessageBox.Show("无法启动客户端。请完整解压 Windows x64 安装包，并运行自检。",
                WorkshopSite.Brand, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            if (onlineTest)
            {
                string directory = WorkshopSite.ProbeDirectory;
                // BaseDirectory normally ends with the directory separator, while GetDirectoryName
                // returns no trailing separator. The trim is needed for the two paths to compare equal, and
                // together with the name pattern it limits deletion to the generated probe folder.
                if (Path.GetDirectoryName(directory) == AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) &&
                    Regex.IsMatch(Path.GetFileName(directory), @"^OnlineTestProfile-[a-f0-9]{32}$"))
                {
                    // The loop makes at most 30 tries with a 150 ms wait before each, about 4.5
                    // seconds in all. It stops early once the folder is gone, and delete errors
                    // from locked or protected files are ignored so the next pass can retry.
                    for (int cleanup = 0; cleanup < 30 && Directory.Exists(directory); cleanup++)
                    {
                        Thread.Sleep(150);
                        try { Directory.Delete(directory, true); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Returns 0 and prints PASS to standard output when every check holds. The first failed check
    /// throws, and its message is written to standard error with exit code 1.
    /// </summary>
    private static int SelfTest()
    {
        try
        {
            if (!Environment.Is64BitProcess || typeof(WebView2).Assembly == null || !Path.IsPathRooted(WorkshopSite.Profile))
            {
                throw new Exception("Incorrect platform or profile.");
            }
            // With null arguments, this asks for the runtime version available to the default
            // installation. An empty result is treated as having no runtime.
            string runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            if (string.IsNullOrEmpty(runtime)) { throw new Exception("No WebView2 Runtime."); }
            Device.SelfTest();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (WorkshopWindow window = new WorkshopWindow(WorkshopSite.Home, null, false))
            using (WebView2 control = new WebView2())
            {
                // The window title must contain the brand and end with the three-part assembly
                // version, for example "1.4.2". A freshly constructed WebView2 must not have a
                // CoreWebView2 yet.
                if (window.Icon == null || !window.Text.Contains(WorkshopSite.Brand) ||
                    !window.Text.EndsWith(Assembly.GetExecutingAssembly().GetName().Version.ToString(3), StringComparison.Ordinal) ||
                    control.CoreWebView2 != null)
                {
                    throw new Exception("Unexpected desktop initialization.");
                }
            }
            string origin = "https://" + WorkshopSite.Domain;
            foreach (string path in new[] { "/", "/app?mode=register", "/terms", "/privacy", "/admin#orders" })
            {
                if (!WorkshopSite.MainPage(origin + path)) { throw new Exception("Blocked a workshop page."); }
            }
            foreach (string kind in new[] { "full", "release", "preview", "icon", "shot1", "shot2", "shot3" })
            {
                string download = origin + "/api/files/O_42/" + kind;
                bool exactInline = kind == "icon" || kind.StartsWith("shot", StringComparison.Ordinal);
                // Traced with kind "preview": "?v=1&inline=1" is a frame but neither a download
                // nor a main page. With "icon", the same query passes MainPage and fails Frame.
                // With "full", it passes neither, and plain "?v=12" is a download for every kind.
                if (WorkshopSite.MainPage(download) || !WorkshopSite.Download(download) || !WorkshopSite.Download(download + "?v=12") ||
                    WorkshopSite.Download(download + "?v=0") || WorkshopSite.Download(download + "?v=1&v=2") || WorkshopSite.Download(download + "?v=1&inline=1") ||
                    WorkshopSite.Frame(download + "?v=1&inline=1") != (kind == "preview") || WorkshopSite.Frame(download + "?inline=1&v=12") != (kind == "preview") ||
                    WorkshopSite.MainPage(download + "?v=1&inline=1") != exactInline || WorkshopSite.Download(download + "?inline=1") ||
                    !WorkshopSite.Resource(download) ||
                    WorkshopSite.MainPage(download + "?inline=1") != exactInline || WorkshopSite.Frame(download + "?inline=1") != (kind == "preview"))
                {
                    throw new Exception("Bad download or inline policy for " + kind);
                }
            }
            foreach (string path in new[] { "/icons.svg#Monitor", "/logo.svg", "/app.js", "/admin.js", "/jszip.min.js", "/app.css" })
            {
                if (!WorkshopSite.Resource(origin + path)) { throw new Exception("Blocked a workshop resource."); }
            }
            // Each asset must pass with no query and with "?v=design1" over GET. POST, duplicate
            // v, empty v or extra parameters must all fail.
            foreach (string path in new[] { "/app.js", "/app-import.js", "/app.css", "/logo.svg", "/cat.png", "/chick.png" })
            {
                if (!WorkshopSite.OnlineTestResource(origin + path, "GET") ||
                    !WorkshopSite.OnlineTestResource(origin + path + "?v=design1", "GET") ||
                    WorkshopSite.OnlineTestResource(origin + path + "?v=design1", "POST") ||
                    WorkshopSite.OnlineTestResource(origin + path + "?v=a&v=b", "GET") ||
                    WorkshopSite.OnlineTestResource(origin + path + "?v=", "GET") ||
                    WorkshopSite.OnlineTestResource(origin + path + "?v=a&download=1", "GET"))
                {
                    throw new Exception("Online test asset rules failed.");
                }
            }
            // The checklist demo is allowed only as a frame. The API and app entries must refuse
            // version queries, and unlisted paths or other hosts must stay outside the online-test
            // set.
            if (!WorkshopSite.Frame(origin + "/checklist-demo.html") ||
                WorkshopSite.MainPage(origin + "/checklist-demo.html") ||
                WorkshopSite.OnlineTestResource(origin + "/api/me", "POST") ||
                WorkshopSite.OnlineTestResource(origin + "/api/me?v=design1", "GET") ||
                WorkshopSite.OnlineTestResource(origin + "/app?v=design1", "GET") ||
                WorkshopSite.OnlineTestResource(origin + "/other.js?v=design1", "GET") ||
                WorkshopSite.OnlineTestResource(origin + "/api/dashboard", "GET") ||
                WorkshopSite.OnlineTestResource("https://example.invalid/app", "GET"))
            {
                throw new Exception("Online test isolation failed.");
            }
            if (!WorkshopSite.MainPage(WorkshopSite.Home) || !WorkshopSite.MainPage(WorkshopSite.Home + "?mode=register") ||
                !WorkshopSite.Frame(origin + "/api/files/O_test-42/preview?inline=1")
                || !WorkshopSite.Download("blob:" + origin + "/1") || !WorkshopSite.Download(origin + "/download/windows") || WorkshopSite.MainPage(origin + "/api/files/O1/preview?inline=1")
                || WorkshopSite.Frame(WorkshopSite.Home))
            {
                throw new Exception("Unexpected navigation policy.");
            }
            // Each value breaks one Address rule, or the blob or scheme rules. For example, origin
            // + "@example.invalid/app" parses with host example.invalid and user info
            // workshop.example. Every predicate must reject all of these values.
            foreach (string value in new[] { "http://workshop.example/app", origin + ".invalid/app", origin + ":444/app", "https://x@workshop.example/app", origin + "@example.invalid/app", "file:///C:/test", "javascript:void(0)", "mailto:a@example.invalid", "blob:https://example.invalid/1", "blob:null/1", "https://example.invalid/" })
            {
                if (WorkshopSite.MainPage(value) || WorkshopSite.Frame(value) || WorkshopSite.Download(value) || WorkshopSite.Resource(value))
                {
                    throw new Exception("Invalid destination accepted.");
                }
            }
            Console.WriteLine("PASS x64 / WebView2 " + runtime + " / origin, iframe and download rules / offline");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Self-test failed: " + error.Message);
            return 1;
        }
    }
}
