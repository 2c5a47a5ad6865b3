using System.Text.Json.Nodes;
using Badger.SqlMigrate.Cli;

namespace Badger.SqlMigrate.Tests;

public sealed class ConfigurationTests
{
    private const string Project = """
        provider: postgresql
        defaultEnvironment: dev
        variables:
          app: { name: shop, schema: app }
        environments:
          _base:
            database: shop
            tls: { mode: disable, trustServerCertificate: true }
          dev:
            extends: _base
            host: localhost
            port: 5432
            user: ${file:USERFILE}
            password: ${env:BSM_TEST_SECRET}
            tls: { mode: optional }
            variables:
              app: { schema: dev }
              token: ${env:BSM_TEST_SECRET}
          prod:
            extends: _base
            connectionString: Host=prod;Username=u;Password=${env:BSM_TEST_SECRET}
            protected: true
        """;

    private static string Write(string yaml)
    {
        var dir = Bsm.TempDir();
        File.WriteAllText(Path.Combine(dir, "user.txt"), " deployer\n");
        File.WriteAllText(Path.Combine(dir, "bsm.yaml"), yaml.Replace("USERFILE", Path.Combine(dir, "user.txt")));
        return dir;
    }

    [Fact]
    public void Init_creates_the_project_and_a_second_init_keeps_its_files()
    {
        var dir = Bsm.TempDir();
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), g => Commands.Init(g, "postgresql")).Code);
        foreach (var path in new[] { "bsm.yaml", "bsm.plan", ".gitattributes", "changes", "repeatable", "environments" })
            Assert.True(Path.Exists(Path.Combine(dir, path)), path);
        File.WriteAllText(Path.Combine(dir, "bsm.yaml"), "provider: postgresql\n");
        Assert.Equal(0, Bsm.Run(Bsm.Options(dir), g => Commands.Init(g, "postgresql")).Code);
        Assert.Equal("provider: postgresql\n", File.ReadAllText(Path.Combine(dir, "bsm.yaml")));
        Assert.Single(File.ReadAllLines(Path.Combine(dir, ".gitattributes")), l => l.Contains("merge=union"));
    }

    [Fact]
    public void EnvList_shows_default_template_protected_and_extends()
    {
        var dir = Write(Project);
        var (code, text, _) = Bsm.Run(Bsm.Options(dir), Commands.EnvList);
        Assert.Equal(0, code);
        Assert.Contains("default extends _base", text);
        Assert.Contains("protected extends _base", text);

        var json = JsonNode.Parse(Bsm.Run(Bsm.Options(dir, json: true), Commands.EnvList).Out)!.AsArray();
        Assert.Equal(new[] { "_base", "dev", "prod" }, json.Select(e => (string)e!["name"]!));
        Assert.True((bool)json[0]!["template"]!);
        Assert.True((bool)json[1]!["isDefault"]!);
        Assert.True((bool)json[2]!["protected"]!);
    }

    [Fact]
    public void EnvShow_merges_extends_resolves_secrets_flattens_variables_and_masks_passwords()
    {
        var dir = Write(Project);
        Environment.SetEnvironmentVariable("BSM_TEST_SECRET", "s3cret");
        var (code, text, err) = Bsm.Run(Bsm.Options(dir, json: true), Commands.EnvShow);
        Assert.True(code == 0, err);
        var env = JsonNode.Parse(text)!;
        Assert.Equal("shop", (string)env["database"]!);
        Assert.Equal("optional", (string)env["tls"]!["mode"]!);
        Assert.True((bool)env["tls"]!["trustServerCertificate"]!);
        Assert.Equal("deployer", (string)env["user"]!);
        Assert.Equal("********", (string)env["password"]!);
        Assert.Equal("""{"app.name":"shop","app.schema":"dev","token":"s3cret"}""", env["variables"]!.ToJsonString());

        text = Bsm.Run(Bsm.Options(dir, "prod"), Commands.EnvShow).Out;
        Assert.Contains("Host=prod;Username=u;Password=********", text);
        Assert.DoesNotContain("s3cret", text);
    }

    [Theory]
    [InlineData("enviroments: {}", "unknown top-level key 'enviroments'")]
    [InlineData("profiles: {}", "'profiles' was renamed")]
    [InlineData("environments: {a: {host: x}", "bsm.yaml line")]
    [InlineData("defaultEnvironment: a\nenvironments: {a: {extends: b}, b: {extends: a}}", "'extends' cycle")]
    [InlineData("defaultEnvironment: nope\nenvironments: {a: {}}", "'nope' is not defined")]
    [InlineData("defaultEnvironment: _t\nenvironments: {_t: {}}", "'_t' is a template")]
    [InlineData("environments: {a: {password: '${env:BSM_TEST_UNSET}'}}", "environment variable 'BSM_TEST_UNSET' is not set")]
    [InlineData("environments: {a: {port: '5432'}}", "port")]
    [InlineData("environments: {a: {protected: yes}}", "protected")]
    [InlineData("environments: {a: {variables: {x: [1]}}}", "'x' is a list")]
    [InlineData("provider: oracle\nenvironments: {a: {}}", "Unknown provider 'oracle'")]
    public void Mistakes_in_bsm_yaml_fail_with_one_message(string yaml, string message)
    {
        var dir = Write(yaml.StartsWith("provider") ? yaml : "provider: postgresql\n" + yaml);
        var (code, text, err) = Bsm.Run(Bsm.Options(dir), Commands.EnvShow);
        Assert.Equal(1, code);
        Assert.Equal("", text);
        Assert.StartsWith("error: ", err);
        Assert.Contains(message, err);
        Assert.Single(err.Trim().Split('\n'));
    }

    [Fact]
    public void Environment_is_chosen_by_env_then_BSM_ENV_then_default_then_the_only_one()
    {
        var config = BsmConfig.Load(Write("environments: {_t: {}, a: {}, b: {}}\ndefaultEnvironment: b"));
        var single = BsmConfig.Load(Write("environments: {_t: {}, a: {}}"));
        Assert.Equal("b", config.SelectEnvironmentName(null));
        Assert.Equal("a", single.SelectEnvironmentName(null));
        Environment.SetEnvironmentVariable("BSM_ENV", "a");
        try
        {
            Assert.Equal("a", config.SelectEnvironmentName(null));
            Assert.Equal("b", config.SelectEnvironmentName("b"));
        }
        finally { Environment.SetEnvironmentVariable("BSM_ENV", null); }
    }
}
