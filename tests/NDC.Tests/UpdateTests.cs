/*
 * Four update tests, each pointing the launcher at a local server that serves a chosen folder of
 * files. They cover a newer package download, the BDC module download and its reuse, a download
 * whose hash fails together with a missing module, and a replaced launcher that restarts. Each
 * test answers the update boxes and the chooser in the order the launcher shows them.
 */
using System.IO;
using System.Linq;
using Xunit;

public class UpdateTests
{
    [Fact]
    public void NewerPackagesAreDownloadedOnYesAndUsedForTheLaunch()
    {
        using (Portable p = new Portable(Portable.Packages("1"), "NDC_Required.pkg", "NDC_Update.pkg"))
        {
            // Label 2 packages differ from the installed label 1 ones, so the server offers an
            // update.
            string served = p.Folder("served", Portable.Packages("2"), "NDC_Required.pkg", "NDC_Update.pkg");
            p.Serve(served);
            p.Start();
            p.Press("NDCアップデート", "Yes");
            p.Choose(false);
            Assert.Equal(0, p.WaitExit());
            // Both packages are replaced byte for byte by the served copies.
            Assert.Equal(File.ReadAllBytes(Path.Combine(served, "NDC_Update.pkg")), File.ReadAllBytes(Path.Combine(p.Dir, "NDC_Update.pkg")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(served, "NDC_Required.pkg")), File.ReadAllBytes(Path.Combine(p.Dir, "NDC_Required.pkg")));
            // The Resources path uses the hash of the served package, which shows the launch ran
            // on the downloaded one.
            string resources = Path.Combine(p.Data, "NDC", "runtime-v2", "updates", Portable.Hash16(Path.Combine(served, "NDC_Update.pkg")), "Resources");
            Assert.Contains("NDC_RESOURCE_DIR=" + resources, p.Lines);
        }
    }

    [Fact]
    public void BdcToolDownloadsTheModuleOnYesAndHandsItOn()
    {
        using (Portable p = new Portable(Portable.Packages("1"), "NDC_Required.pkg", "NDC_Update.pkg"))
        {
            string served = p.Folder("served", Portable.Packages("1"), "NDC_Required.pkg", "NDC_Update.pkg", "BDC_Module.pkg");
            // The served launcher is the running one: no update box comes before the chooser.
            File.Copy(Path.Combine(p.Dir, "NDC.exe"), Path.Combine(served, "NDC.exe"));
            p.Serve(served);
            p.Start();
            p.Choose(true);
            // Choosing BDC brings up this box, and Yes downloads BDC_Module.pkg from the server.
            p.Press("BEMANI Data Counter", "Yes");
            Assert.Equal(0, p.WaitExit());
            // The module is cached under modules/bdc, keyed on the first 16 hex digits of the
            // served module's SHA-256.
            string module = Path.Combine(p.Data, "NDC", "runtime-v2", "modules", "bdc", Portable.Hash16(Path.Combine(served, "BDC_Module.pkg")));
            Assert.Contains("BDC_TOOL_MODE=bdc", p.Lines);
            Assert.Contains("BDC_RESOURCE_DIR=" + module, p.Lines);
            Assert.Contains("BDC_RESOURCE_DIR file: " + Path.Combine(module, "module.json"), p.Lines);

            // With the server out of reach, the module already in the folder is used as it is.
            File.WriteAllText(Path.Combine(p.Dir, "update_url.txt"), "http://127.0.0.1:9/manifest.json");
            // kept.txt can only be listed if the existing module folder is used without being
            // unpacked again.
            File.WriteAllText(Path.Combine(module, "kept.txt"), "");
            p.Start();
            p.Choose(true);
            Assert.Equal(0, p.WaitExit());
            Assert.Contains("BDC_RESOURCE_DIR file: " + Path.Combine(module, "kept.txt"), p.Lines);
        }
    }

    [Fact]
    public void BadDownloadKeepsTheOldPackageAndMissingModuleEndsTheLauncher()
    {
        using (Portable p = new Portable(Portable.Packages("1"), "NDC_Required.pkg", "NDC_Update.pkg"))
        {
            string served = p.Folder("served", Portable.Packages("2"), "NDC_Update.pkg");
            p.Serve(served);
            // Same size, other bytes: the SHA-256 no longer matches the manifest.
            byte[] bytes = File.ReadAllBytes(Path.Combine(served, "NDC_Update.pkg"));
            // Flipping the lowest bit of the last byte keeps the file size but changes its hash.
            bytes[bytes.Length - 1] ^= 1;
            File.WriteAllBytes(Path.Combine(served, "NDC_Update.pkg"), bytes);
            byte[] old = File.ReadAllBytes(Path.Combine(p.Dir, "NDC_Update.pkg"));

            p.Start();
            p.Press("NDCアップデート", "Yes");
            // No BDC_Module.pkg is served, so choosing BDC leads to an OK box, and the launcher
            // exits 0 without starting the runtime.
            p.Choose(true);
            p.Press("BEMANI Data Counter", "OK");
            Assert.Equal(0, p.WaitExit());
            Assert.Equal(old, File.ReadAllBytes(Path.Combine(p.Dir, "NDC_Update.pkg")));
            // One log holds both the hash failure and the missing-module message.
            string log = File.ReadAllText(Path.Combine(p.Dir, "logs", "update_error.log"));
            Assert.Contains("SHA-256", log);
            Assert.Contains("選択したツールの追加データが更新サーバーにありません。", log);
            Assert.DoesNotContain("BDC_TOOL_MODE=bdc", p.Lines);
        }
    }

    [Fact]
    public void ServedLauncherReplacesNdcExeAndRestartsWithoutAskingAgain()
    {
        using (Portable p = new Portable(Portable.Packages("1"), "NDC_Required.pkg", "NDC_Update.pkg"))
        {
            string served = p.Folder("served", Portable.Packages("1"), "NDC_Required.pkg", "NDC_Update.pkg");
            // Three extra bytes make the served launcher differ from the running one, so an update
            // is offered.
            byte[] launcher = File.ReadAllBytes(Path.Combine(p.Dir, "NDC.exe")).Concat(new byte[] { 1, 2, 3 }).ToArray();
            File.WriteAllBytes(Path.Combine(served, "NDC.exe"), launcher);
            p.Serve(served);
            p.Start();
            p.Press("NDCアップデート", "Yes");
            // The first launcher process exits after replacing NDC.exe, and the restarted process
            // is not held in Launcher, so WaitExit is not used.
            Assert.True(p.Launcher.WaitForExit(60000));
            p.Choose(false);
            Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(p.Dir, "NDC.exe")));
            // A single manifest request shows the restarted launcher did not check for updates
            // again.
            Assert.Single(p.ServerLog.ToString().Split('\n'), line => line.Contains("GET /manifest.json"));
        }
    }
}
