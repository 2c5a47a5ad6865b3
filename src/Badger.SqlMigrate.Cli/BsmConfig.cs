using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Badger.SqlMigrate.Core;
using Badger.SqlMigrate.Core.Configuration;
using Badger.SqlMigrate.Core.Preprocessing;
using Badger.SqlMigrate.Connectivity;

namespace Badger.SqlMigrate.Cli;

/// <summary>
/// The loaded <c>bsm.yaml</c> project file: shared <see cref="Variables"/> and the named deployment
/// environments they feed. The on-disk YAML is reduced to a uniform JSON tree; an environment is
/// overlaid on its <c>extends</c> chain — mappings merge, everything else replaces.
/// </summary>
public sealed class BsmConfig
{
    public const string FileName = "bsm.yaml";

    private sealed class EnvironmentDto
    {
        public string? Description { get; set; }
        public string? ConnectionString { get; set; }
        public string? Host { get; set; }
        public int? Port { get; set; }
        public string? Database { get; set; }
        public AuthenticationKind? Authentication { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
        public EntraOptions? Entra { get; set; }
        public TlsOptions? Tls { get; set; }
        public SshOptions? Ssh { get; set; }
        public Dictionary<string, JsonNode?>? ConnectionProperties { get; set; }
        public OrderingPolicy? Ordering { get; set; }
        public bool? Protected { get; set; }
        public bool? AllowRevert { get; set; }
        public string? StateSchema { get; set; }
        public int? CommandTimeoutSeconds { get; set; }
        public int? LockTimeoutSeconds { get; set; }
        public Dictionary<string, JsonNode?>? Variables { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ProviderSettings { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private static readonly HashSet<string> RootKeys = new(StringComparer.OrdinalIgnoreCase)
        { "provider", "defaultEnvironment", "variables", "environments", "preprocessor" };

    private BsmConfig(
        string provider,
        string? defaultEnvironment,
        Dictionary<string, string> variables,
        Dictionary<string, JsonObject> environments,
        PreprocessorOptions preprocessor)
    {
        Preprocessor = preprocessor;
        Provider = provider;
        DefaultEnvironment = defaultEnvironment;
        Variables = variables;
        Environments = environments;
    }

    public string Provider { get; }

    public PreprocessorOptions Preprocessor { get; }

    public string? DefaultEnvironment { get; }

    public IReadOnlyDictionary<string, string> Variables { get; }

    /// <summary>Named environments in file order; names beginning with <c>_</c> are templates.</summary>
    public IReadOnlyDictionary<string, JsonObject> Environments { get; }

    /// <summary>
    /// Environment names available for deployment: everything except <c>_</c>-prefixed templates.
    /// </summary>
    public IEnumerable<string> DeployableEnvironments =>
        Environments.Keys.Where(k => !IsTemplate(k)).Order(StringComparer.Ordinal);

    public static bool IsTemplate(string name) => name.StartsWith('_');

    public static BsmConfig Load(string projectDir)
    {
        var path = Path.Combine(projectDir, FileName);
        if (!File.Exists(path))
        {
            throw new MigrationException($"No {FileName} found in '{projectDir}'. Run 'bsm init' or pass --project <dir>.");
        }

        JsonObject root;
        try
        {
            root = YamlJson.Parse(File.ReadAllText(path)) as JsonObject ?? [];
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            // YamlException.ToString() prefixes the position but omits the cause; the scanner/
            // parser problem lives in InnerException. Put the cause first so it's not truncated.
            throw new MigrationException(
                $"{FileName} line {ex.Start.Line}: {ex.InnerException?.Message ?? ex.Message}", ex);
        }

        void Expect(bool condition, string message)
        {
            if (!condition)
            {
                throw new MigrationException($"{FileName}: {message}");
            }
        }

        // Checked before the unknown-key scan so the old key gets a rename hint instead of a
        // generic unknown-key error.
        if (root.ContainsKey("profiles"))
        {
            throw new MigrationException($"{FileName}: 'profiles' was renamed to 'environments' (and 'defaultProfile' to 'defaultEnvironment').");
        }

        // Throws on the first unknown key found; later unknown keys are reported only after this
        // one is fixed.
        foreach (var unknown in root.Select(kv => kv.Key).Where(k => !RootKeys.Contains(k)))
        {
            throw new MigrationException($"{FileName}: unknown top-level key '{unknown}'. Known: {string.Join(", ", RootKeys)}.");
        }

        var environments = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        if (root["environments"] is JsonObject envs)
        {
            foreach (var (name, node) in envs)
            {
                // Later duplicate names overwrite earlier ones; a non-mapping entry fails
                // immediately with the environment's name.
                environments[name] = node as JsonObject ?? throw new MigrationException($"{FileName}: environment '{name}' must be a mapping.");
            }
        }

        var variables = Flatten(root["variables"] as JsonObject);

        var preprocessor = new PreprocessorOptions();
        if (root["preprocessor"] is JsonObject preprocessorNode)
        {
            foreach (var (key, node) in preprocessorNode)
            {
                switch (key.ToLowerInvariant())
                {
                    case "unknown":
                        Expect(Enum.TryParse<UnknownVariablePolicy>(Scalar(node), true, out var policy),
                            "preprocessor.unknown must be 'error' or 'keep'.");
                        preprocessor = preprocessor with { Unknown = policy };
                        break;
                    case "sqlcmdsyntax":
                        // An explicit YAML null keeps the default of true.
                        Expect(node is null || node.GetValueKind() is JsonValueKind.True or JsonValueKind.False, "preprocessor.sqlCmdSyntax must be true or false.");
                        preprocessor = preprocessor with { SqlCmdSyntax = node?.GetValue<bool>() ?? true };
                        break;
                    default:
                        throw new MigrationException($"{FileName}: unknown preprocessor setting '{key}'. Known: unknown, sqlcmdSyntax.");
                }
            }
        }

        var provider = Scalar(root["provider"]);
        // An absent or empty provider defaults to sqlserver.
        return new BsmConfig(
            string.IsNullOrEmpty(provider) ? "sqlserver" : provider,
            root["defaultEnvironment"]?.ToString(),
            variables,
            environments,
            preprocessor);
    }

    /// <summary>
    /// The environment to deploy to: the requested one, else <c>BSM_ENV</c>, else the default, else the
    /// only deployable environment.
    /// </summary>
    public string SelectEnvironmentName(string? requested)
    {
        // Precedence: command-line request, then the BSM_ENV process variable, then
        // defaultEnvironment; a variable set to an empty string is taken as a name, not as absent.
        var name = requested ?? Environment.GetEnvironmentVariable("BSM_ENV") ?? DefaultEnvironment;
        if (name is null)
        {
            var deployable = DeployableEnvironments.ToList();
            // Without any choice, exactly one deployable environment must exist; zero or several
            // are refused and the available list is shown.
            if (deployable.Count != 1)
            {
                throw new MigrationException($"Choose an environment with --env. Available: {string.Join(", ", deployable)}.");
            }

            name = deployable[0];
        }

        if (!Environments.ContainsKey(name))
        {
            throw new MigrationException($"Environment '{name}' is not defined in {FileName}. Available: {string.Join(", ", DeployableEnvironments)}.");
        }

        // Templates are refused only after the existence check, so an undefined _name reports not
        // defined rather than template.
        if (IsTemplate(name))
        {
            throw new MigrationException($"'{name}' is a template (names starting with '_' are only for 'extends').");
        }

        return name;
    }

    public DeploymentEnvironment ResolveEnvironment(string? requested, string? connectionStringOverride)
    {
        var name = SelectEnvironmentName(requested);
        var merged = Merge(name);
        // An explicit connection string replaces the discrete host, port and database so the two
        // forms can't both reach the DTO and conflict.
        if (connectionStringOverride is not null)
        {
            merged["connectionString"] = connectionStringOverride;
            merged.Remove("host");
            merged.Remove("port");
            merged.Remove("database");
        }

        // Secrets are resolved after the override and merge so templates and the override are
        // resolved alike, and before deserialization so typed fields see the resolved text.
        ResolveSecrets(merged, name);

        EnvironmentDto dto;
        try
        {
            // A null result, such as from a JSON null, falls back to an all-default DTO rather
            // than failing.
            dto = merged.Deserialize<EnvironmentDto>(JsonOptions) ?? new EnvironmentDto();
        }
        catch (JsonException ex)
        {
            throw new MigrationException($"environment '{name}': {ex.Message}", ex);
        }

        var variables = new Dictionary<string, string>(Variables, StringComparer.OrdinalIgnoreCase);
        // Environment variables are re-wrapped in a fresh JsonObject with cloned values because
        // the nodes already belong to dto.Variables; they are flattened with dots and then
        // override shared variables of the same name, ignoring case.
        foreach (var (key, value) in Flatten(dto.Variables is null
            ? null
            : new JsonObject(dto.Variables.Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone())))))
        {
            variables[key] = value;
        }

        return new DeploymentEnvironment
        {
            Name = name,
            Description = dto.Description,
            ConnectionString = dto.ConnectionString,
            Host = dto.Host,
            Port = dto.Port,
            Database = dto.Database,
            Authentication = dto.Authentication ?? (dto.User is not null && dto.Password is not null ? AuthenticationKind.Password : null),
            User = dto.User,
            Password = dto.Password,
            Entra = dto.Entra ?? new EntraOptions(),
            Tls = dto.Tls ?? new TlsOptions(),
            Ssh = dto.Ssh,
            ConnectionProperties = (dto.ConnectionProperties ?? [])
                .ToDictionary(kv => kv.Key, kv => Scalar(kv.Value), StringComparer.OrdinalIgnoreCase),
            Ordering = dto.Ordering ?? default,
            Protected = dto.Protected ?? false,
            AllowRevert = dto.AllowRevert ?? true,
            StateSchema = dto.StateSchema ?? "bsm",
            CommandTimeoutSeconds = dto.CommandTimeoutSeconds,
            LockTimeoutSeconds = dto.LockTimeoutSeconds ?? 300,
            Variables = variables,
            // An empty object when absent (never null); otherwise a fresh copy of the extra settings.
            ProviderSettings = dto.ProviderSettings is null
                ? []
                : JsonSerializer.SerializeToNode(dto.ProviderSettings)!.AsObject(),
        };
    }

    /// <summary>The variable names an environment provides (bsm.yaml shared plus its own).</summary>
    public IReadOnlySet<string> VariableNames(string environment)
    {
        var names = new HashSet<string>(Variables.Keys, StringComparer.OrdinalIgnoreCase);
        // Merge is used so variables inherited through extends count too; like Merge, this throws
        // on a cycle or unknown parent.
        names.UnionWith(Flatten(Merge(environment)["variables"] as JsonObject).Keys);
        return names;
    }

    /// <summary>
    /// Nested groups become dotted names: {db: {name: x}} yields db.name = x. A key repeated with
    /// different case is overwritten by the later one.
    /// </summary>
    public static Dictionary<string, string> Flatten(JsonObject? node, string prefix = "")
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (node is null)
        {
            return result;
        }

        foreach (var (key, child) in node)
        {
            var path = prefix + key;
            if (child is JsonObject group)
            {
                foreach (var (k, v) in Flatten(group, path + "."))
                {
                    result[k] = v;
                }
            }
            else if (child is JsonArray)
            {
                // Lists are refused at any depth, with the full dotted path in the message.
                throw new MigrationException($"Variable '{path}' is a list; variables must be scalars or groups.");
            }
            else
            {
                result[path] = Scalar(child);
            }
        }

        return result;
    }

    /// <summary>
    /// The environment's fully merged node: its <c>extends</c> chain (bottom-up, cycle-checked),
    /// then its own entries.
    /// </summary>
    public JsonObject Merge(string name)
    {
        var chain = new List<string>();
        string? cursor = name;
        while (cursor is not null)
        {
            if (chain.Contains(cursor, StringComparer.Ordinal))
            {
                throw new MigrationException($"environment '{name}': 'extends' cycle: {string.Join(" -> ", chain)} -> {cursor}.");
            }

            chain.Add(cursor);
            if (!Environments.TryGetValue(cursor, out var current))
            {
                throw new MigrationException($"environment '{chain[^2]}' extends unknown environment '{cursor}'.");
            }

            cursor = current["extends"]?.ToString();
        }

        var merged = new JsonObject();
        // Walk from the root template down to the requested environment so later (more specific)
        // entries overwrite earlier ones; a chain prod -> _base applies _base first, then prod.
        foreach (var environment in chain.AsEnumerable().Reverse().Select(n => Environments[n]))
        {
            DeepMerge(merged, environment);
        }

        // extends only steers the chain walk; removing it keeps the key out of the deserialized
        // DTO, where Disallow would reject it as unmapped.
        merged.Remove("extends");
        return merged;
    }

    private static void DeepMerge(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source)
        {
            // Only mapping-on-mapping merges recursively; a scalar or list in the extension
            // replaces the base value wholesale, and a null value overwrites rather than deletes.
            if (value is JsonObject childExtension && target[key] is JsonObject childBase)
            {
                DeepMerge(childBase, childExtension);
            }
            else
            {
                // Clone so the merged tree never shares nodes with Environments; a JsonNode can
                // have only one parent, and later edits to merged must not touch the loaded file.
                target[key] = value?.DeepClone();
            }
        }
    }

    private static void ResolveSecrets(JsonNode? node, string environment)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied to a list first because assigning obj[key] during enumeration of
                // the object would invalidate the enumerator.
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                {
                    // Only string scalars pass through the secret resolver; numbers and booleans
                    // are left untouched and containers are searched recursively.
                    if (obj[key] is JsonValue { } sv && sv.TryGetValue<string>(out var text))
                    {
                        obj[key] = Resolve(text, environment);
                    }
                    else
                    {
                        ResolveSecrets(obj[key], environment);
                    }
                }

                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is JsonValue { } av && av.TryGetValue<string>(out var text))
                    {
                        arr[i] = Resolve(text, environment);
                    }
                    else
                    {
                        ResolveSecrets(arr[i], environment);
                    }
                }

                break;
        }
    }

    private static string Resolve(string text, string environment)
    {
        try
        {
            return SecretResolver.Resolve(text);
        }
        catch (MigrationException ex)
        {
            // Adds the environment name so the failure can be traced to its environment.
            throw new MigrationException($"environment '{environment}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Canonical string form of a variable value: scalars via their invariant text, anything else as
    /// one-line JSON (stored verbatim).
    /// </summary>
    private static string Scalar(JsonNode? node) => node is JsonValue v
        ? v.TryGetValue<string>(out var s) ? s
        : v.TryGetValue<bool>(out var b) ? (b ? "true" : "false")
        : v.TryGetValue<long>(out var l) ? l.ToString(CultureInfo.InvariantCulture)
        : v.TryGetValue<double>(out var d) ? d.ToString(CultureInfo.InvariantCulture)
        : node.ToJsonString()
        : node is null ? string.Empty : node.ToJsonString();
}
