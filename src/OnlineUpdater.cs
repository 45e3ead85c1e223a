/*
 * Compares a JSON update manifest with the local package files and the running launcher by
 * SHA-256, and downloads verified replacements into the portable directory. The manifest URL comes
 * from update_url.txt or a built-in default, and relative file URLs in the manifest resolve
 * against it. CheckAndInstall replaces the two packages in place but only stages a new launcher,
 * returning its path so the caller can start it with --apply-self-update. ApplySelfUpdate then
 * runs from that staged copy, waits for the old process and copies itself over the original.
 * EnsureModule fetches a per-tool package on demand. Each download goes to a .partial file, is
 * checked for size and hash, and is then moved into place with a .bak fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Filled by DataContractJsonSerializer in DownloadManifest; a key absent from the JSON leaves its
/// field null, and callers test for that before use.
/// </summary>
[DataContract]
internal sealed class UpdateManifest
{
    [DataMember] public string version;
    [DataMember] public string notes;
    [DataMember] public UpdateFiles files;
    [DataMember] public UpdateModules modules;
}

[DataContract]
internal sealed class UpdateModules
{
    [DataMember] public UpdateFile ndc;
    [DataMember] public UpdateFile bdc;
}

[DataContract]
internal sealed class UpdateFiles
{
    [DataMember] public UpdateFile launcher;
    [DataMember] public UpdateFile update;
    [DataMember] public UpdateFile required;
}

[DataContract]
internal sealed class UpdateFile
{
    [DataMember] public string url;
    [DataMember] public string sha256;
    /// <summary>
    /// Expected byte length; zero or a negative value turns the size check in DownloadVerified off,
    /// leaving only the hash check.
    /// </summary>
    [DataMember] public long size;
}

internal static class OnlineUpdater
{
    /// <summary>
    /// Used when update_url.txt is missing or holds only whitespace.
    /// </summary>
    private const string DefaultManifestUrl = "https://updates.example/bdc/update/manifest.json";

    /// <summary>
    /// Returns true only after the user accepts and the packages are installed; replacementLauncher
    /// stays null unless a new launcher was downloaded. Any exception is logged and turned into
    /// false, so startup goes on with the files already present.
    /// </summary>
    public static bool CheckAndInstall(string portableDir, out string replacementLauncher)
    {
        replacementLauncher = null;
        try
        {
            string manifestUrl = ReadManifestUrl(portableDir);
            UpdateManifest manifest = DownloadManifest(manifestUrl);
            if (manifest == null || manifest.files == null) return false;

            string currentLauncher = Assembly.GetExecutingAssembly().Location;
            List<string> labels = new List<string>();
            // The labels only build the prompt text; an entry without url or sha256 is never
            // flagged, as NeedsUpdate returns false for it.
            if (NeedsUpdate(Path.Combine(portableDir, "NDC_Update.pkg"), manifest.files.update)) labels.Add("NDC本体");
            if (NeedsUpdate(Path.Combine(portableDir, "NDC_Required.pkg"), manifest.files.required)) labels.Add("必須ライブラリ");
            if (NeedsUpdate(currentLauncher, manifest.files.launcher)) labels.Add("ランチャー");
            // Nothing differs from the manifest, so the user is not asked at all.
            if (labels.Count == 0) return false;

            string message = "NDC " + (manifest.version ?? "新版") + " を利用できます。\n\n更新内容: " + string.Join("、", labels.ToArray()) + "\n\n今すぐ更新しますか？";
            if (!string.IsNullOrWhiteSpace(manifest.notes)) message += "\n\n" + manifest.notes.Trim();

            if (MessageBox.Show(message, "NDCアップデート", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                return false;
            }

            // Base for the manifest's file URLs: a relative url such as "files/a.pkg" resolves
            // against the manifest's own folder, while an absolute one is used as is.
            Uri baseUri = new Uri(manifestUrl);
            string tempRoot = Path.Combine(portableDir, ".ndc-update");
            Directory.CreateDirectory(tempRoot);

            // Required package first, then the update package; InstallPackage hashes each again
            // and skips one that already matches.
            InstallPackage(baseUri, manifest.files.required, Path.Combine(portableDir, "NDC_Required.pkg"), tempRoot);
            InstallPackage(baseUri, manifest.files.update, Path.Combine(portableDir, "NDC_Update.pkg"), tempRoot);

            // The running launcher is not overwritten here; the verified copy is staged under
            // tempRoot and handed back through replacementLauncher for the caller to apply.
            if (NeedsUpdate(currentLauncher, manifest.files.launcher))
            {
                string newLauncher = Path.Combine(tempRoot, "NDC.new.exe");
                DownloadVerified(baseUri, manifest.files.launcher, newLauncher);
                replacementLauncher = newLauncher;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Logging sits in its own try so a failure to write the log cannot stop the method
            // from returning false.
            try
            {
                string logDir = Path.Combine(portableDir, "logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "update_error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Returns the path of the module package, or null when the user declines or anything fails,
    /// after an error dialog. Any moduleName other than "bdc", including null or empty, selects the
    /// NDC module.
    /// </summary>
    public static string EnsureModule(string portableDir, string moduleName)
    {
        try
        {
            string normalizedModule = (moduleName ?? "").Trim().ToLowerInvariant();
            string fileName = normalizedModule == "bdc" ? "BDC_Module.pkg" : "NDC_Module.pkg";
            string target = Path.Combine(portableDir, fileName);
            string manifestUrl = ReadManifestUrl(portableDir);
            UpdateManifest manifest;
            // Offline fallback: if the manifest cannot be fetched and a local module file exists,
            // that file is returned unchecked; without one the WebException reaches the outer
            // handler.
            try { manifest = DownloadManifest(manifestUrl); }
            catch (WebException) { if (File.Exists(target)) return target; throw; }
            UpdateFile moduleFile = null;
            if (manifest != null && manifest.modules != null)
            {
                moduleFile = normalizedModule == "bdc" ? manifest.modules.bdc : manifest.modules.ndc;
            }

            // The server answered but lists no entry for this module, which is an error even when
            // a local file exists.
            if (moduleFile == null)
            {
                throw new InvalidDataException("選択したツールの追加データが更新サーバーにありません。");
            }

            if (NeedsUpdate(target, moduleFile))
            {
                DialogResult result = MessageBox.Show((normalizedModule == "bdc" ? "BDCツール" : "NDCツール") + "の追加データをダウンロードします。\n\n続行しますか？", "BEMANI Data Counter", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (result != DialogResult.Yes) return null;

                Uri baseUri = new Uri(manifestUrl);
                // Downloads stage under their own temp folder, apart from CheckAndInstall's.
                string tempRoot = Path.Combine(portableDir, ".bdc-update");
                Directory.CreateDirectory(tempRoot);
                InstallPackage(baseUri, moduleFile, target, tempRoot);
            }

            return target;
        }
        catch (Exception ex)
        {
            try
            {
                string logDir = Path.Combine(portableDir, "logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "update_error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
            MessageBox.Show("追加データを準備できませんでした。\n\n" + ex.Message, "BEMANI Data Counter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    /// <summary>
    /// Runs inside the staged launcher copy; returns 0 on success and 1 after showing an error. A
    /// non-numeric process id skips the wait. GetProcessById throws ArgumentException when that
    /// process has already exited, which is ignored. After 30 seconds the copy is tried even if the
    /// old process still runs.
    /// </summary>
    public static int ApplySelfUpdate(string targetPath, string parentProcessId)
    {
        try
        {
            int parentId;
            if (int.TryParse(parentProcessId, out parentId))
            {
                try { Process.GetProcessById(parentId).WaitForExit(30000); }
                catch (ArgumentException) { }
            }

            string source = Assembly.GetExecutingAssembly().Location;
            // The old launcher is moved to .bak before copying; if the copy fails and no target
            // exists, the backup is moved back so a launcher remains.
            string backup = targetPath + ".bak";
            if (File.Exists(backup)) File.Delete(backup);
            if (File.Exists(targetPath)) File.Move(targetPath, backup);
            try
            {
                File.Copy(source, targetPath, true);
            }
            catch
            {
                if (File.Exists(backup) && !File.Exists(targetPath)) File.Move(backup, targetPath);
                throw;
            }

            if (File.Exists(backup)) File.Delete(backup);
            // The restarted launcher gets --skip-update-once, so Main does not run the online
            // check again in that run.
            ProcessStartInfo info = new ProcessStartInfo(targetPath, "--skip-update-once");
            info.WorkingDirectory = Path.GetDirectoryName(targetPath);
            info.UseShellExecute = true;
            Process.Start(info);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("NDC.exeを更新できませんでした。\n\n" + ex.Message, "NDCアップデート", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// File content is trimmed; an empty or blank file falls back to the default URL.
    /// </summary>
    private static string ReadManifestUrl(string portableDir)
    {
        string file = Path.Combine(portableDir, "update_url.txt");
        if (!File.Exists(file)) return DefaultManifestUrl;
        string text = File.ReadAllText(file, Encoding.UTF8).Trim();
        return string.IsNullOrWhiteSpace(text) ? DefaultManifestUrl : text;
    }

    private static UpdateManifest DownloadManifest(string url)
    {
        using (WebClient client = CreateClient())
        {
            byte[] data = client.DownloadData(url);
            // Skips a UTF-8 byte order mark (EF BB BF) so the serializer's stream begins at the
            // JSON text itself; without one the offset is 0.
            int offset = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            using (MemoryStream stream = new MemoryStream(data, offset, data.Length - offset, false))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
                return (UpdateManifest)serializer.ReadObject(stream);
            }
        }
    }

    /// <summary>
    /// Does nothing when target already matches the manifest hash; otherwise downloads to
    /// "&lt;target name&gt;.download" in tempRoot, e.g. NDC_Update.pkg.download, then swaps it in.
    /// </summary>
    private static void InstallPackage(Uri baseUri, UpdateFile file, string target, string tempRoot)
    {
        if (!NeedsUpdate(target, file)) return;
        string downloaded = Path.Combine(tempRoot, Path.GetFileName(target) + ".download");
        DownloadVerified(baseUri, file, downloaded);
        ReplaceFile(downloaded, target);
    }

    /// <summary>
    /// Throws InvalidDataException when url or hash is missing, or when the size or hash differs;
    /// destination is only replaced after both checks pass. A rejected .partial file stays until
    /// the next call deletes it.
    /// </summary>
    private static void DownloadVerified(Uri baseUri, UpdateFile file, string destination)
    {
        if (file == null || string.IsNullOrWhiteSpace(file.url) || string.IsNullOrWhiteSpace(file.sha256))
        {
            throw new InvalidDataException("更新情報にURLまたはSHA-256がありません。");
        }

        Uri downloadUri = new Uri(baseUri, file.url);
        string partial = destination + ".partial";
        if (File.Exists(partial)) File.Delete(partial);

        using (WebClient client = CreateClient())
        {
            client.DownloadFile(downloadUri, partial);
        }

        FileInfo info = new FileInfo(partial);
        // The size test runs first and fails fast before the file is hashed.
        if (file.size > 0 && info.Length != file.size) throw new InvalidDataException("更新ファイルのサイズが一致しません。");
        if (!string.Equals(GetSha256(partial), file.sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("更新ファイルのSHA-256が一致しません。");
        }

        if (File.Exists(destination)) File.Delete(destination);
        File.Move(partial, destination);
    }

    /// <summary>
    /// Moves target to .bak, moves source into its place and deletes the backup on success. If the
    /// move fails and target is gone, the backup is restored before rethrowing.
    /// </summary>
    private static void ReplaceFile(string source, string target)
    {
        string backup = target + ".bak";
        if (File.Exists(backup)) File.Delete(backup);
        if (File.Exists(target)) File.Move(target, backup);
        try
        {
            File.Move(source, target);
        }
        catch
        {
            if (File.Exists(backup) && !File.Exists(target)) File.Move(backup, target);
            throw;
        }
        if (File.Exists(backup)) File.Delete(backup);
    }

    /// <summary>
    /// True when the file is missing or its hash differs. Entries lacking url or sha256 never count
    /// as needing an update. The comparison ignores case because GetSha256 emits lowercase hex
    /// while the manifest may not.
    /// </summary>
    private static bool NeedsUpdate(string localPath, UpdateFile file)
    {
        if (file == null || string.IsNullOrWhiteSpace(file.url) || string.IsNullOrWhiteSpace(file.sha256)) return false;
        return !File.Exists(localPath) || !string.Equals(GetSha256(localPath), file.sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static WebClient CreateClient()
    {
        // This sets the process-wide protocol setting, repeated on each client creation.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        WebClient client = new UpdateWebClient();
        client.Headers[HttpRequestHeader.UserAgent] = "BEMANI-Data-Counter-Updater/2.0.0";
        return client;
    }

    /// <summary>
    /// Returns the hash as 64 lowercase hex characters, two per byte.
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
/// Each request gets a 10000 ms timeout instead of the WebRequest default.
/// </summary>
internal sealed class UpdateWebClient : WebClient
{
    protected override WebRequest GetWebRequest(Uri address)
    {
        WebRequest request = base.GetWebRequest(address);
        request.Timeout = 10000;
        return request;
    }
}
