/*
 * Launcher entry point: it either applies a staged self-update, or runs the online update check,
 * asks which tool to run, extracts the packaged runtime into a per-user cache and starts it,
 * returning the runtime's exit code. A split layout of required and update packages, plus an
 * optional BDC module, is used when both packages exist; otherwise the single NDC_Data.pkg. Cache
 * folders are named by the first 16 hex characters of each package's hash, so a changed package
 * gets a fresh folder while an unchanged one is reused. Extraction goes through a per-process
 * staging folder moved into place only once its marker entry is present.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Argument form built at the launch below: --apply-self-update "<launcher path>"
            // <process id>.
            if (args.Length >= 3 && args[0] == "--apply-self-update")
            {
                return OnlineUpdater.ApplySelfUpdate(args[1], args[2]);
            }

            // BaseDirectory ends with a separator; it is trimmed so the folder is passed on
            // without it.
            string portableDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            bool skipUpdateOnce = args.Length > 0 && args[0] == "--skip-update-once";

            string replacementLauncher;
            // With a staged launcher, this process starts it and exits so its own file can be
            // replaced; otherwise it goes on with any packages just updated.
            if (!skipUpdateOnce && OnlineUpdater.CheckAndInstall(portableDir, out replacementLauncher))
            {
                if (!string.IsNullOrEmpty(replacementLauncher))
                {
                    ProcessStartInfo updater = new ProcessStartInfo(replacementLauncher);
                    updater.UseShellExecute = false;
                    updater.CreateNoWindow = true;
                    // The path is quoted to survive spaces, and the current process id lets the
                    // helper wait for this process to exit.
                    updater.Arguments = "--apply-self-update \"" + Assembly.GetExecutingAssembly().Location + "\" " + Process.GetCurrentProcess().Id;
                    Process.Start(updater);
                    return 0;
                }
            }

            ToolChoice choice = ToolSelector.Choose();
            if (choice == ToolChoice.Cancel) return 0;

            string requiredPackage = Path.Combine(portableDir, "NDC_Required.pkg");
            string updatePackage = Path.Combine(portableDir, "NDC_Update.pkg");
            if (File.Exists(requiredPackage) && File.Exists(updatePackage))
            {
                return RunSplitPackage(portableDir, requiredPackage, updatePackage, choice);
            }

            string package = Path.Combine(portableDir, "NDC_Data.pkg");
            if (!File.Exists(package)) throw new FileNotFoundException("NDC_Required.pkg と NDC_Update.pkg が見つかりません。", updatePackage);

            string packageHash = GetSha256(package);
            string runtimeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NDC", "runtime");
            // First 16 of 64 hex characters name the version folder.
            string versionDir = Path.Combine(runtimeRoot, packageHash.Substring(0, 16));
            string runtimeExe = Path.Combine(versionDir, "NDC_Runtime.exe");

            // The runtime exe marks a complete extraction; without it the package is extracted
            // again.
            if (!File.Exists(runtimeExe))
            {
                Directory.CreateDirectory(runtimeRoot);
                // The process id suffix keeps two launchers starting at once from sharing a
                // staging folder.
                string staging = versionDir + ".tmp-" + Process.GetCurrentProcess().Id;
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                ZipFile.ExtractToDirectory(package, staging);
                if (!File.Exists(Path.Combine(staging, "NDC_Runtime.exe")))
                    throw new InvalidDataException("NDC_Data.pkg にNDC_Runtime.exeがありません。");
                // An older folder lacking the exe is removed because Directory.Move needs the
                // destination not to exist.
                if (Directory.Exists(versionDir)) Directory.Delete(versionDir, true);
                Directory.Move(staging, versionDir);
            }

            ProcessStartInfo info = new ProcessStartInfo(runtimeExe);
            info.WorkingDirectory = portableDir;
            info.UseShellExecute = false;
            // The runtime learns where the portable data lives and which tool was chosen from
            // these environment variables.
            info.EnvironmentVariables["NDC_PORTABLE_DIR"] = portableDir;
            info.EnvironmentVariables["BDC_TOOL_MODE"] = choice == ToolChoice.Bdc ? "bdc" : "ndc";

            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "BEMANI Data Counter 起動エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Extracts both packages into hash-named folders, then copies the update exe into the required
    /// folder beside Runtime_Data under a name carrying the update hash. Returns the runtime's exit
    /// code, or 0 when the BDC module is not available.
    /// </summary>
    private static int RunSplitPackage(string portableDir, string requiredPackage, string updatePackage, ToolChoice choice)
    {
        string runtimeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NDC", "runtime-v2");
        string runtimeHash = GetSha256(requiredPackage).Substring(0, 16);
        string updateHash = GetSha256(updatePackage).Substring(0, 16);
        string requiredDir = Path.Combine(runtimeRoot, "required", runtimeHash);
        string updateDir = Path.Combine(runtimeRoot, "updates", updateHash);

        ExtractPackageOnce(requiredPackage, requiredDir, "Runtime_Data");
        ExtractPackageOnce(updatePackage, updateDir, "NDC_Update_Runtime.exe");

        string moduleResourceDir = null;
        if (choice == ToolChoice.Bdc)
        {
            string modulePackage = OnlineUpdater.EnsureModule(portableDir, "bdc");
            // EnsureModule has already informed the user on decline or failure, so the launcher
            // quietly exits with 0.
            if (string.IsNullOrEmpty(modulePackage)) return 0;

            string moduleHash = GetSha256(modulePackage).Substring(0, 16);
            moduleResourceDir = Path.Combine(runtimeRoot, "modules", "bdc", moduleHash);
            ExtractPackageOnce(modulePackage, moduleResourceDir, "module.json");
        }

        string sourceExe = Path.Combine(updateDir, "NDC_Update_Runtime.exe");
        // Including the update hash lets several update versions sit in one required folder; an
        // existing copy is reused, never overwritten.
        string runtimeExe = Path.Combine(requiredDir, "NDC_Runtime_" + updateHash + ".exe");
        if (!File.Exists(runtimeExe)) File.Copy(sourceExe, runtimeExe, false);

        ProcessStartInfo info = new ProcessStartInfo(runtimeExe);
        info.WorkingDirectory = portableDir;
        info.UseShellExecute = false;
        info.EnvironmentVariables["NDC_PORTABLE_DIR"] = portableDir;
        info.EnvironmentVariables["NDC_RESOURCE_DIR"] = Path.Combine(updateDir, "Resources");
        info.EnvironmentVariables["BDC_TOOL_MODE"] = choice == ToolChoice.Bdc ? "bdc" : "ndc";
        // Set only for the BDC tool, whose module was extracted above.
        if (!string.IsNullOrEmpty(moduleResourceDir)) info.EnvironmentVariables["BDC_RESOURCE_DIR"] = moduleResourceDir;

        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// requiredEntry may be a file or a folder; its presence marks a finished extraction, so a
    /// second call for the same targetDir returns at once.
    /// </summary>
    private static void ExtractPackageOnce(string packagePath, string targetDir, string requiredEntry)
    {
        if (File.Exists(Path.Combine(targetDir, requiredEntry)) || Directory.Exists(Path.Combine(targetDir, requiredEntry))) return;
        // The parent must exist for Directory.Move below.
        Directory.CreateDirectory(Path.GetDirectoryName(targetDir));
        string staging = targetDir + ".tmp-" + Process.GetCurrentProcess().Id;
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        ZipFile.ExtractToDirectory(packagePath, staging);
        string check = Path.Combine(staging, requiredEntry);
        // A package missing its marker entry is rejected and the staging folder is left in place.
        if (!File.Exists(check) && !Directory.Exists(check)) throw new InvalidDataException(Path.GetFileName(packagePath) + " の内容が不正です。");
        if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true);
        Directory.Move(staging, targetDir);
    }

    /// <summary>
    /// Same lowercase hex form as the updater's hash, used here only for folder names.
    /// </summary>
    private static string GetSha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(stream);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}

/// <summary>
/// Modal chooser; _choice stays Cancel when the window is closed without a button.
/// </summary>
internal sealed class ToolSelector : Form
{
    private ToolChoice _choice = ToolChoice.Cancel;

    private ToolSelector()
    {
        Text = "BEMANI Data Counter";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new System.Drawing.Size(520, 300);
        BackColor = System.Drawing.Color.FromArgb(244, 248, 255);
        Font = new System.Drawing.Font("Yu Gothic UI", 10F);

        Label title = new Label();
        title.Text = "BEMANI Data Counter";
        title.AutoSize = false;
        title.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        title.Font = new System.Drawing.Font("Yu Gothic UI", 20F, System.Drawing.FontStyle.Bold);
        title.ForeColor = System.Drawing.Color.FromArgb(20, 57, 112);
        title.Bounds = new System.Drawing.Rectangle(20, 22, 480, 48);

        Label subtitle = new Label();
        subtitle.Text = "使用するツールを選択してください";
        subtitle.AutoSize = false;
        subtitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        subtitle.ForeColor = System.Drawing.Color.FromArgb(70, 83, 105);
        subtitle.Bounds = new System.Drawing.Rectangle(20, 72, 480, 30);

        Button ndc = CreateButton("NDCツール", "ノスタルジア", 30, System.Drawing.Color.FromArgb(48, 113, 210));
        // The two 220-wide buttons sit at x = 30 and x = 270, leaving a 20-pixel gap.
        Button bdc = CreateButton("BDCツール", "beatmania IIDX INFINITAS", 270, System.Drawing.Color.FromArgb(116, 69, 190));
        // Setting DialogResult ends ShowDialog, and Close also closes the form.
        ndc.Click += delegate { _choice = ToolChoice.Ndc; DialogResult = DialogResult.OK; Close(); };
        bdc.Click += delegate { _choice = ToolChoice.Bdc; DialogResult = DialogResult.OK; Close(); };

        Label note = new Label();
        note.Text = "共通ランタイムを利用するため、ゲームごとの大容量な再インストールは不要です。";
        note.AutoSize = false;
        note.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        note.ForeColor = System.Drawing.Color.FromArgb(82, 92, 112);
        note.Bounds = new System.Drawing.Rectangle(25, 250, 470, 32);

        Controls.AddRange(new Control[] { title, subtitle, ndc, bdc, note });
    }

    private Button CreateButton(string name, string subtitle, int left, System.Drawing.Color color)
    {
        Button button = new Button();
        button.Text = name + "\r\n" + subtitle;
        button.Bounds = new System.Drawing.Rectangle(left, 116, 220, 112);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = color;
        button.ForeColor = System.Drawing.Color.White;
        button.Font = new System.Drawing.Font("Yu Gothic UI", 12F, System.Drawing.FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Visual styles and text rendering are set before the first form is created, as WinForms
    /// requires for SetCompatibleTextRenderingDefault.
    /// </summary>
    public static ToolChoice Choose()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (ToolSelector form = new ToolSelector())
        {
            form.ShowDialog();
            return form._choice;
        }
    }
}

/// <summary>
/// Cancel is 0, the default that ToolSelector starts from.
/// </summary>
internal enum ToolChoice
{
    Cancel = 0,
    Ndc = 1,
    Bdc = 2,
}
