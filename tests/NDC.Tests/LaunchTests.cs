/*
 * Two launch tests, each run in its own portable folder, read the NAME=value and file lines that
 * the started runtime prints. The first unpacks the split NDC_Required.pkg and NDC_Update.pkg
 * packages, then checks that a second start reuses the cache. The second starts the runtime from
 * the older single NDC_Data.pkg, then deletes that package to check that the launcher fails.
 */
using System.IO;
using Xunit;

public class LaunchTests
{
    [Fact]
    public void NdcToolUnpacksTheSplitPackagesOnceAndStartsTheRuntime()
    {
        using (Portable p = new Portable(Portable.Packages("1"), "NDC_Required.pkg", "NDC_Update.pkg"))
        {
            string runtime = Path.Combine(p.Data, "NDC", "runtime-v2");
            // Each cache folder is keyed on the first 16 hex digits of its package's SHA-256, so a
            // changed package gets a new folder, for example runtime-v2/updates/<16
            // digits>/Resources.
            string resources = Path.Combine(runtime, "updates", Portable.Hash16(Path.Combine(p.Dir, "NDC_Update.pkg")), "Resources");
            p.Start();
            p.Choose(false);
            Assert.Equal(0, p.WaitExit());
            Assert.Contains("BDC_TOOL_MODE=ndc", p.Lines);
            Assert.Contains("NDC_PORTABLE_DIR=" + p.Dir, p.Lines);
            Assert.Contains("NDC_RESOURCE_DIR=" + resources, p.Lines);
            Assert.True(Directory.Exists(Path.Combine(runtime, "required", Portable.Hash16(Path.Combine(p.Dir, "NDC_Required.pkg")), "Runtime_Data")));

            // A second start finds the packages unpacked already and leaves the cache as it is.
            File.WriteAllText(Path.Combine(resources, "kept.txt"), "");
            p.Start();
            p.Choose(false);
            Assert.Equal(0, p.WaitExit());
            Assert.Contains("NDC_RESOURCE_DIR file: " + Path.Combine(resources, "kept.txt"), p.Lines);
        }
    }

    [Fact]
    public void OlderSinglePackageStartsItsRuntimeAndNoPackageIsAnError()
    {
        using (Portable p = new Portable(Portable.Packages("1"), "NDC_Data.pkg"))
        {
            p.Start();
            p.Choose(true);
            Assert.Equal(0, p.WaitExit());
            Assert.Contains("BDC_TOOL_MODE=bdc", p.Lines);
            // The single package unpacks under NDC/runtime rather than runtime-v2.
            Assert.True(File.Exists(Path.Combine(p.Data, "NDC", "runtime", Portable.Hash16(Path.Combine(p.Dir, "NDC_Data.pkg")), "NDC_Runtime.exe")));

            File.Delete(Path.Combine(p.Dir, "NDC_Data.pkg"));
            p.Start();
            p.Choose(false);
            // With no package left, the launcher shows this error box after the chooser, and
            // clicking OK makes it exit with code 1.
            p.Press("BEMANI Data Counter 起動エラー", "OK");
            Assert.Equal(1, p.WaitExit());
        }
    }
}
