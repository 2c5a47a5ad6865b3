using System.IO.Compression;
using Badger.SqlMigrate.Cli;

namespace Badger.SqlMigrate.Tests;

public sealed class BundleTests
{
    [Fact]
    public void Bundle_create_verify_and_render_from_it_and_a_changed_bundle_is_refused()
    {
        var dir = Bsm.TempDir();
        Bsm.Run(Bsm.Options(dir), g => Commands.Init(g, "postgresql"));
        Bsm.Change(dir, "one", "create table t(id int);", "drop table t;");
        var bundle = Path.Combine(Bsm.TempDir(), "b.zip");

        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), g => Commands.BundleCreate(g, bundle, false)).Code);
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), g => Commands.BundleVerify(g, bundle)).Code);
        Environment.SetEnvironmentVariable("BSM_LOCAL_PASSWORD", "x");
        var rendered = Bsm.Run(Bsm.Options(Bsm.TempDir()) with { Bundle = bundle }, g => Commands.Render(g, "one", "revert"));
        Assert.Contains("drop table t;", rendered.Out);

        using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Update))
        {
            zip.GetEntry("changes/one/deploy.sql")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("changes/one/deploy.sql").Open());
            writer.Write("drop table important;");
        }
        var (code, _, err) = Bsm.Run(Bsm.Options(dir), g => Commands.BundleVerify(g, bundle));
        Assert.Equal(1, code);
        Assert.Contains("changes/one/deploy.sql does not match its hash", err);
    }
}
