/*
 * Gives each test an isolated portable install and drives the real launcher under mono from
 * outside. The constructor fills a random temp folder, and Packages builds the package sets once
 * per label. Serve swaps update_url.txt to a local server, while Start, Choose and Press run the
 * launcher and click its windows by name and size through xdotool. Launcher output collects in
 * Lines across all starts of one instance. Run and WaitWindow do the synchronous process calls and
 * window polling behind these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A fresh portable folder holding the built NDC.exe, started with mono as a user does, with a runtime cache
// of its own (XDG_DATA_HOME) and its dialogs answered with xdotool. Dispose ends every process it started.
internal sealed class Portable : IDisposable
{
    /// <summary>
    /// Label to built package folder, shared by every test in the run; tests never run in parallel,
    /// so the plain Dictionary is not used concurrently.
    /// </summary>
    private static readonly Dictionary<string, string> Made = new Dictionary<string, string>();
    /// <summary>
    /// A random name keeps each instance's files, and the processes that pkill matches in Dispose,
    /// apart from those of other tests.
    /// </summary>
    public readonly string Temp = Path.Combine(Path.GetTempPath(), "ndc-test-" + Path.GetRandomFileName());
    public readonly string Dir;
    public readonly string Data;
    private readonly StringBuilder _output = new StringBuilder();
    public readonly StringBuilder ServerLog = new StringBuilder();
    public Process Launcher;

    public Portable(string packages, params string[] names)
    {
        // The portable folder holds the named packages from the given set plus a copy of the built
        // launcher.
        Dir = Folder("portable", packages, names);
        Data = Path.Combine(Temp, "data");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NDC.exe"), Path.Combine(Dir, "NDC.exe"));
        // Nothing listens there: the update check fails at once until Serve points it at a server.
        File.WriteAllText(Path.Combine(Dir, "update_url.txt"), "http://127.0.0.1:9/manifest.json");
    }

    public static string Root
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    public string[] Lines
    {
        // AppendLine writes Environment.NewLine, which is "\n" under mono on Linux, so splitting
        // on '\n' gives whole lines, with an empty last element.
        get { lock (_output) return _output.ToString().Split('\n'); }
    }

    // The packages that stubs/make-packages.sh makes with this label, made once for all tests.
    public static string Packages(string label)
    {
        string dir;
        if (!Made.TryGetValue(label, out dir))
        {
            dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages-" + label);
            // The script gets the output folder and the label, and its result is cached so later
            // tests with this label skip the build.
            Run("bash", Path.Combine(Root, "stubs", "make-packages.sh"), dir, label);
            Made[label] = dir;
        }
        return dir;
    }

    public static string Hash16(string path)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Hex of the whole digest cut to 16 characters, the first 8 bytes, matching the cache
            // folder names the tests expect.
            return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2"))).Substring(0, 16);
        }
    }

    public string Folder(string name, string packages, params string[] names)
    {
        string dir = Path.Combine(Temp, name);
        Directory.CreateDirectory(dir);
        // File.Copy throws if the folder already holds the file, so each name can be used once per
        // instance.
        foreach (string file in names) File.Copy(Path.Combine(packages, file), Path.Combine(dir, file));
        return dir;
    }

    // Starts stubs/update-server.py on a free port and points update_url.txt at it.
    public void Serve(string folder)
    {
        // The server process is not kept; Dispose's pkill ends it, since its folder argument lies
        // under Temp.
        Process server = Process.Start(Info("python3", Path.Combine(Root, "stubs", "update-server.py"), folder));
        server.ErrorDataReceived += (sender, e) => { lock (ServerLog) ServerLog.AppendLine(e.Data); };
        server.BeginErrorReadLine();
        // The first line the server prints is taken as the full URL written into update_url.txt.
        Task<string> url = server.StandardOutput.ReadLineAsync();
        if (!url.Wait(30000)) throw new TimeoutException("the update server did not start");
        File.WriteAllText(Path.Combine(Dir, "update_url.txt"), url.Result);
    }

    public void Start()
    {
        ProcessStartInfo info = Info("mono", Path.Combine(Dir, "NDC.exe"));
        // Moves the launcher's runtime cache into Temp/data, the Data folder the tests inspect.
        info.EnvironmentVariables["XDG_DATA_HOME"] = Data;
        Launcher = Process.Start(info);
        // Output from every start goes into the same buffer and is never cleared.
        Launcher.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
        Launcher.BeginOutputReadLine();
    }

    public int WaitExit()
    {
        if (!Launcher.WaitForExit(60000)) throw new TimeoutException("NDC.exe did not end");
        // The call without a timeout also waits until the asynchronous output handlers have run,
        // so Lines is complete when the exit code is read.
        Launcher.WaitForExit();
        return Launcher.ExitCode;
    }

    // Clicks NDC's or BDC's button in the tool chooser.
    public void Choose(bool bdc)
    {
        string id = WaitWindow(w => w[1] == "BEMANI Data Counter" && w[2] == "520x300");
        // Click points are relative to the 520x300 chooser, at x 140 for NDC or x 380 for BDC,
        // both at y 170.
        Run("xdotool", "mousemove", "--window", id, bdc ? "380" : "140", "170", "click", "1");
    }

    // Clicks a message box's button, once a box with this title shows.
    public void Press(string title, string button)
    {
        // The match is on a window named after the button text; the title check runs only after
        // that window appears.
        string id = WaitWindow(w => w[1] == button);
        Assert.Contains(title, Windows().Select(w => w[1]));
        Run("xdotool", "mousemove", "--window", id, "20", "10", "click", "1");
    }

    public void Dispose()
    {
        Run("pkill", "-9", "-f", Temp);
        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }

    // Each window as { id, name, size }.
    private static List<string[]> Windows()
    {
        List<string[]> windows = new List<string[]>();
        // The pattern "." matches every window with a non-empty name.
        foreach (string id in Run("xdotool", "search", "--name", ".").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string geometry = Run("xdotool", "getwindowgeometry", id);
            int at = geometry.IndexOf("Geometry: ");
            // Takes the text after "Geometry: ", ten characters, such as 520x300; windows without
            // that line are skipped.
            if (at >= 0) windows.Add(new[] { id, Run("xdotool", "getwindowname", id).Trim(), geometry.Substring(at + 10).Trim() });
        }
        return windows;
    }

    private static string WaitWindow(Func<string[], bool> match)
    {
        // 150 polls with 200 ms pauses, at least 30 seconds plus the xdotool time for each poll.
        for (int i = 0; i < 150; i++)
        {
            string[] found = Windows().FirstOrDefault(match);
            if (found != null) return found[0];
            Thread.Sleep(200);
        }
        throw new TimeoutException("no such window: " + string.Join(", ", Windows().Select(w => w[1] + " " + w[2])));
    }

    private static ProcessStartInfo Info(string file, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")));
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        // Only Serve reads stderr, so only the update server's is redirected; other processes
        // write theirs to the test run's own stream.
        info.RedirectStandardError = file == "python3";
        return info;
    }

    private static string Run(string file, params string[] args)
    {
        using (Process process = Process.Start(Info(file, args)))
        {
            // Stdout is read while waiting so that a full pipe cannot stall the child before it
            // exits.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(120000)) throw new TimeoutException(file + " did not end");
            return output.Result;
        }
    }
}
