/*
 * Builds the bsm command-line interface with System.CommandLine and runs it with the process
 * arguments. Options marked Recursive are attached to the root, so they can follow any subcommand.
 * Each command's action reads those options through the Global helper and hands them, together
 * with a lambda calling the matching Commands method, to Commands.Run. Parsing runs once at the
 * end, and the int that the chosen action returns becomes the process exit code.
 */
using System.CommandLine;
using Badger.SqlMigrate.Cli;
using Badger.SqlMigrate.Core.Configuration;

// Because the default is ".", the project directory is the current directory whenever -C is not
// given.
var projectOption = new Option<string>("--project", "-C") { Description = "Project directory containing bsm.yaml and bsm.plan.", Recursive = true, DefaultValueFactory = _ => "." };
// This option has no default, so it reads as null when absent and the choice of environment is
// left to the code that receives GlobalOptions.
var envOption = new Option<string>("--env", "-e") { Description = "Environment from bsm.yaml (or BSM_ENV; default: defaultEnvironment).", Recursive = true };
var connectionOption = new Option<string>("--connection-string") { Description = "Override the environment's connection string.", Recursive = true };
var claimOption = new Option<bool>("--claim-environment") { Description = "Allow a database recorded under another environment name (e.g. restored from prod) and record this one.", Recursive = true };
// A string array option reads as null, not as an empty array, when never given, which is why
// Global coalesces it with [].
var varsOption = new Option<string[]>("--var") { Description = "Script variable, name=value. Repeatable.", Recursive = true };
var jsonOption = new Option<bool>("--json") { Description = "Machine-readable output on stdout.", Recursive = true };
var verboseOption = new Option<bool>("--verbose", "-v") { Description = "Show server messages and details.", Recursive = true };
var noColorOption = new Option<bool>("--no-color") { Description = "Disable ANSI colors (also honors NO_COLOR).", Recursive = true };
var bundleOption = new Option<string>("--bundle") { Description = "Run from a verified bundle (bsm bundle create) instead of the project folder's scripts.", Recursive = true };

// Every recursive option must be added to the root here; Recursive only makes an option visible to
// subcommands of the command that holds it.
var root = new RootCommand("Badger SQL Migrate - hash-certified, plan-based database migrations with real up and down.") { projectOption, envOption, connectionOption, claimOption, varsOption, jsonOption, verboseOption, noColorOption, bundleOption };

// A local function rather than a value, because each action runs it against its own ParseResult
// after parsing. The arguments are positional, so their order must match GlobalOptions'
// constructor. A new ConsoleOutput is built from --json, --verbose and --no-color on every call.
GlobalOptions Global(ParseResult r) => new(r.GetValue(projectOption), r.GetValue(envOption), r.GetValue(connectionOption), r.GetValue(varsOption) ?? [], r.GetValue(claimOption), new ConsoleOutput(r.GetValue(jsonOption), r.GetValue(verboseOption), r.GetValue(noColorOption)), r.GetValue(bundleOption));

// The "sqlserver" default applies only to init; the import subcommands use a separate provider
// option.
var initProviderOption = new Option<string>("--provider") { Description = "Database provider: sqlserver or postgresql.", DefaultValueFactory = _ => "sqlserver" };
var initCommand = new Command("init", "Create bsm.yaml, bsm.plan and folders in the project directory.") { initProviderOption };
// Init ignores the cancellation token; only commands that talk to a database pass ct on.
initCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Init(g, r.GetValue(initProviderOption))));
root.Subcommands.Add(initCommand);

var addFromDiffOption = new Option<bool>("--from-diff") { Description = "Generate deploy.sql and revert.sql from schema edits made in the environment's database (compared with a shadow database built from the plan)." };
var addNameArg = new Argument<string>("name") { Description = "Change name (letters, digits, '-', '_', '.')." };
// AllowMultipleArgumentsPerToken lets "-r a b" yield both names as well as "-r a -r b".
var addRequiresOption = new Option<string[]>("--requires", "-r") { Description = "Changes this one depends on.", AllowMultipleArgumentsPerToken = true };
var addNoteOption = new Option<string>("--note", "-n") { Description = "Note stored in the plan." };
var addNoTxOption = new Option<bool>("--notx") { Description = "Run outside a transaction." };
var addIrreversibleOption = new Option<bool>("--irreversible") { Description = "No revert script." };
var addShadowEnvOption = new Option<string>("--shadow-env") { Description = "Create the shadow database on this environment's server instead (it needs CREATE DATABASE rights)." };
var addKeepShadowOption = new Option<bool>("--keep-shadow") { Description = "Do not drop the shadow database afterwards." };
var addExcludeOption = new Option<string[]>("--exclude") { Description = "Objects to leave out, as schema.name globs (e.g. audit.*). Repeatable." };
// This is a separate --dry-run instance from the one shared by deploy and revert, so its
// description can mention --from-diff.
var addDryRunOption = new Option<bool>("--dry-run") { Description = "With --from-diff: print the generated deploy script; write nothing." };
var addNoRecordOption = new Option<bool>("--no-record") { Description = "With --from-diff: do not record the new change as applied in the database it came from." };
// All options are registered on add, but each handler reads only its own share of them, so an
// unused one is accepted by the parser and then ignored.
var addCommand = new Command("add", "Add a change: creates changes/<name>/ scripts and appends it to bsm.plan.") { addNameArg, addRequiresOption, addNoteOption, addNoTxOption, addIrreversibleOption, addFromDiffOption, addShadowEnvOption, addKeepShadowOption, addExcludeOption, addDryRunOption, addNoRecordOption };
// --from-diff picks the handler. --notx and --irreversible reach only Add, while shadow, exclude,
// dry-run and no-record reach only AddFromDiff. --no-record is inverted, so AddFromDiff receives
// true, meaning record, by default. Only the from-diff path receives the cancellation token.
addCommand.SetAction((r, ct) => r.GetValue(addFromDiffOption)
    ? Commands.Run(Global(r), g => Commands.AddFromDiff(g, r.GetValue(addNameArg), r.GetValue(addRequiresOption) ?? [], r.GetValue(addNoteOption), r.GetValue(addShadowEnvOption), r.GetValue(addKeepShadowOption), r.GetValue(addExcludeOption) ?? [], r.GetValue(addDryRunOption), !r.GetValue(addNoRecordOption), ct))
    : Commands.Run(Global(r), g => Commands.Add(g, r.GetValue(addNameArg), r.GetValue(addRequiresOption) ?? [], r.GetValue(addNoteOption), r.GetValue(addNoTxOption), r.GetValue(addIrreversibleOption))));
root.Subcommands.Add(addCommand);

var tagNameArg = new Argument<string>("name") { Description = "Tag name, e.g. release-1.4." };
// Takes only a name; the target is always the plan's last change, as the description says.
var tagCommand = new Command("tag", "Tag the last change in the plan (use as @name in --to).") { tagNameArg };
tagCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Tag(g, r.GetValue(tagNameArg))));
root.Subcommands.Add(tagCommand);

// A grouping command with no action of its own; its work is done by the check and show
// subcommands.
var planCommand = new Command("plan", "Plan file commands.");
var planCheckCommand = new Command("check", "Validate the plan, folders and scripts (no database needed). Use in CI and pre-commit hooks.");
planCheckCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.PlanCheck(g)));
planCommand.Subcommands.Add(planCheckCommand);
var planShowCommand = new Command("show", "List planned changes with script hashes and chain ids (no database needed).");
planShowCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.PlanShow(g)));
planCommand.Subcommands.Add(planShowCommand);
root.Subcommands.Add(planCommand);

// Status receives the flag and decides on exit code 3 itself.
var statusExitOption = new Option<bool>("--exit-code") { Description = "Exit with 3 when the database is not up to date." };
var statusCommand = new Command("status", "Compare the plan with the database.") { statusExitOption };
statusCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Status(g, r.GetValue(statusExitOption), ct)));
root.Subcommands.Add(statusCommand);

var deployToOption = new Option<string>("--to") { Description = "Deploy up to and including this change or @tag." };
// This single dry-run instance is added to deploy, revert, repair and env provision, so a change
// to it affects all four.
var dryRunOption = new Option<bool>("--dry-run") { Description = "Show what would run without changing anything." };
var deployScriptOption = new Option<string>("--script") { Description = "Write a reviewable SQL script of pending changes to this file instead of deploying." };
// Nullable enum, so null means the option was not given. System.CommandLine parses the text into
// an OrderingPolicy value and reports an error for a name it cannot match.
var orderingOption = new Option<OrderingPolicy?>("--ordering") { Description = "Override the environment's ordering policy (dependency|strict)." };
// Shared, like dryRunOption, by deploy, revert, rebase, repair, baseline and env provision.
var yesOption = new Option<bool>("--yes", "-y") { Description = "Do not ask for confirmation (required in non-interactive runs against protected environments)." };
// --to, --dry-run, --script and --ordering are all passed to Deploy unchecked; how they combine is
// decided there.
var deployCommand = new Command("deploy", "Provision environment resources, then deploy pending changes and repeatables.") { deployToOption, dryRunOption, deployScriptOption, orderingOption, yesOption };
deployCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Deploy(g, r.GetValue(deployToOption), r.GetValue(dryRunOption), r.GetValue(deployScriptOption), r.GetValue(orderingOption), r.GetValue(yesOption), ct)));
root.Subcommands.Add(deployCommand);

var revertToOption = new Option<string>("--to") { Description = "Revert everything deployed after this change or @tag." };
// An int? keeps "not given" (null) apart from an explicit 0.
var revertLastOption = new Option<int?>("--last") { Description = "Revert the last N deployed changes." };
var revertAllOption = new Option<bool>("--all") { Description = "Revert every deployed change." };
// Shared between revert and rebase, since both run stored revert scripts.
var allowDriftOption = new Option<bool>("--allow-variable-drift") { Description = "Revert even if the revert script renders differently than at deploy time." };
var revertRepeatableOption = new Option<string[]>("--repeatable") { Description = "Restore a repeatable (e.g. views/vCustomer.sql) to its definition before the last apply. Repeatable." };
// --to, --last, --all and --repeatable all reach Revert. The parser does not stop them being
// combined, so Revert must handle the mix.
var revertCommand = new Command("revert", "Revert changes using the revert scripts stored in the database at deploy time.") { revertToOption, revertLastOption, revertAllOption, revertRepeatableOption, dryRunOption, yesOption, allowDriftOption };
revertCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Revert(g, r.GetValue(revertToOption), r.GetValue(revertLastOption), r.GetValue(revertAllOption), r.GetValue(revertRepeatableOption) ?? [], r.GetValue(dryRunOption), r.GetValue(yesOption), r.GetValue(allowDriftOption), ct)));
root.Subcommands.Add(revertCommand);

// Required makes the parser reject rebase without --to, so the action never runs with a null
// target.
var rebaseToOption = new Option<string>("--to") { Description = "Revert to this change or @tag, then deploy to the plan head.", Required = true };
var rebaseCommand = new Command("rebase", "Revert to a change, then redeploy to head (handy while iterating on a change).") { rebaseToOption, yesOption, allowDriftOption };
rebaseCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Rebase(g, r.GetValue(rebaseToOption), r.GetValue(yesOption), r.GetValue(allowDriftOption), ct)));
root.Subcommands.Add(rebaseCommand);

// ZeroOrMore lets "repair --all" parse with no names. The array then reads as null and is
// coalesced to [] in the action.
var repairChangesArg = new Argument<string[]>("changes") { Description = "Deployed changes whose edited scripts should be accepted.", Arity = ArgumentArity.ZeroOrMore };
var repairAllOption = new Option<bool>("--all") { Description = "Repair every deployed change whose hash no longer matches." };
var repairReasonOption = new Option<string>("--reason") { Description = "Why the scripts were edited; recorded in the log." };
var repairCommand = new Command("repair", "Accept edits to deployed changes (e.g. a fixed revert.sql) without running anything; re-certifies the journal.") { repairChangesArg, repairAllOption, repairReasonOption, dryRunOption, yesOption };
repairCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Repair(g, r.GetValue(repairChangesArg) ?? [], r.GetValue(repairAllOption), r.GetValue(repairReasonOption), r.GetValue(dryRunOption), r.GetValue(yesOption), ct)));
root.Subcommands.Add(repairCommand);

var reworkNameArg = new Argument<string>("change") { Description = "The deployed change to supersede." };
var reworkAsOption = new Option<string>("--as") { Description = "Name of the new change (default: <change>-v2, -v3, ...)." };
// Reuses add's --note instance, so the option keeps the same name and description on both
// commands.
var reworkCommand = new Command("rework", "Add a change that supersedes a deployed one: copies its deploy script to edit, with a revert that restores it.") { reworkNameArg, reworkAsOption, addNoteOption };
reworkCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Rework(g, r.GetValue(reworkNameArg), r.GetValue(reworkAsOption), r.GetValue(addNoteOption))));
root.Subcommands.Add(reworkCommand);

var bundleCommand = new Command("bundle", "Package the project into a hash-verified file to deploy with --bundle.");
// When -o is omitted, BundleCreate receives null and picks the file name itself.
var bundleOutputOption = new Option<string>("--output", "-o") { Description = "Bundle file to write (default: bsm-bundle-<plan head>.zip)." };
var bundleNoConfigOption = new Option<bool>("--no-config") { Description = "Leave bsm.yaml out; deploys then read it from --project." };
var bundleCreateCommand = new Command("create", "Write a bundle of the plan, changes, repeatables, environment scripts and bsm.yaml.") { bundleOutputOption, bundleNoConfigOption };
bundleCreateCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.BundleCreate(g, r.GetValue(bundleOutputOption), r.GetValue(bundleNoConfigOption))));
bundleCommand.Subcommands.Add(bundleCreateCommand);
// The bundle file here is a positional argument of verify, separate from the recursive --bundle
// option used to deploy from a bundle.
var bundlePathArg = new Argument<string>("file") { Description = "Bundle file." };
var bundleVerifyCommand = new Command("verify", "Check every file in a bundle against its manifest hashes.") { bundlePathArg };
bundleVerifyCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.BundleVerify(g, r.GetValue(bundlePathArg))));
bundleCommand.Subcommands.Add(bundleVerifyCommand);
root.Subcommands.Add(bundleCommand);

// Null when absent, which makes DiffSchema compare against the schema recorded after the last
// deploy instead of another environment.
var diffAgainstOption = new Option<string>("--against") { Description = "Compare with this environment's live database (default: this database's schema as recorded after its last deploy)." };
var diffExitOption = new Option<bool>("--exit-code") { Description = "Exit with 3 when the schemas differ." };
// Only meaningful together with --against, as the description says; the pairing is not enforced by
// the parser.
var diffScriptOption = new Option<string>("--script") { Description = "With --against: write SQL that turns this database into that one, to this file." };
var diffSchemaCommand = new Command("diff-schema", "Show schema differences: live vs. last recorded (what drifted), or between two environments.") { diffAgainstOption, diffExitOption, diffScriptOption };
diffSchemaCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.DiffSchema(g, r.GetValue(diffAgainstOption), r.GetValue(diffExitOption), r.GetValue(diffScriptOption), ct)));
root.Subcommands.Add(diffSchemaCommand);

var verifyCommand = new Command("verify", "Check deployed hashes against the working copy, run verify scripts, and detect schema drift.");
verifyCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Verify(g, ct)));
root.Subcommands.Add(verifyCommand);

// Defaults to 50 events. The value is an int, so a non-numeric value fails at parse time.
var logLimitOption = new Option<int>("--limit", "-n") { Description = "Number of events.", DefaultValueFactory = _ => 50 };
var logCommand = new Command("log", "Show the deploy/revert/failure history recorded in the database.") { logLimitOption };
logCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Log(g, r.GetValue(logLimitOption), ct)));
root.Subcommands.Add(logCommand);

var baselineToOption = new Option<string>("--to") { Description = "Mark changes up to this one as already applied." };
var baselineFromOption = new Option<string>("--from") { Description = "flyway | dbup | grate | roundhouse | sqitch: read what the database already has from that tool's journal (for projects made with 'bsm import')." };
// The parser rejects any value outside these five names before Baseline runs. With no --from at
// all, Baseline receives null.
baselineFromOption.AcceptOnlyFromAmong("flyway", "dbup", "grate", "roundhouse", "sqitch");
var baselineJournalOption = new Option<string>("--journal") { Description = "The tool's journal table, [schema.]table (default: flyway_schema_history or SchemaVersions in dbo/public, grate.ScriptsRun, RoundhousE.ScriptsRun, sqitch.changes)." };
var baselineSkipChecksumsOption = new Option<bool>("--skip-checksums") { Description = "Do not compare Flyway's checksums, grate's hashes or Sqitch's script hashes with the imported scripts." };
// Baseline is built here but added to the root only after import, so it follows import in the
// subcommand list.
var baselineCommand = new Command("baseline", "Adopt an existing database: record changes as applied without running them.") { baselineToOption, baselineFromOption, baselineJournalOption, baselineSkipChecksumsOption, yesOption };
baselineCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Baseline(g, r.GetValue(baselineToOption), r.GetValue(baselineFromOption), r.GetValue(baselineJournalOption), r.GetValue(baselineSkipChecksumsOption), r.GetValue(yesOption), ct)));

var importCommand = new Command("import", "Convert another tool's migrations (Flyway, DbUp, grate, Sqitch) into a new bsm project (written to --project).");
// This one argument instance, with importProviderOption and importDryRunOption, is shared by all
// four import subcommands.
var importPathArg = new Argument<string>("path") { Description = "The folder to import from." };
var importDryRunOption = new Option<bool>("--dry-run") { Description = "Show what would be written without writing anything." };
// No default is set on the option itself; each subcommand's action supplies its own fallback.
var importProviderOption = new Option<string>("--provider") { Description = "The database the project targets: sqlserver (default) or postgresql. Sqitch projects for pg default to postgresql." };
var flywayConfigOption = new Option<string>("--config") { Description = "flyway.conf or flyway.toml (default: found in the folder or its conf/ folder)." };
var flywayLocationOption = new Option<string[]>("--location") { Description = "Migration folder; overrides flyway.locations. Repeatable." };
var flywayCommand = new Command("flyway", "Import a Flyway project: V/U/R scripts, placeholders, script config and environments.") { importPathArg, flywayConfigOption, flywayLocationOption, importProviderOption, importDryRunOption };
// Null provider becomes "sqlserver" here, and the same fallback is used by dbup and grate.
flywayCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.ImportFlyway(g, r.GetValue(importPathArg), r.GetValue(flywayConfigOption), r.GetValue(flywayLocationOption) ?? [], r.GetValue(importDryRunOption), r.GetValue(importProviderOption) ?? "sqlserver")));
importCommand.Subcommands.Add(flywayCommand);
var dbupFileNamesOption = new Option<bool>("--file-names") { Description = "DbUp script names are file names only (WithScriptsFromFileSystem); default: folder.path.names like embedded resources." };
var dbupRunAlwaysOption = new Option<string[]>("--run-always") { Description = "Glob of scripts DbUp runs every time (imported as repeatables). Repeatable." };
var dbupNoVariablesOption = new Option<bool>("--no-variables") { Description = "The project disabled DbUp variables: leave $name$ text alone." };
var dbupCommand = new Command("dbup", "Import DbUp scripts: one change per script in DbUp's order; $variables$ become {variables} (values via --var).") { importPathArg, dbupFileNamesOption, dbupRunAlwaysOption, dbupNoVariablesOption, importProviderOption, importDryRunOption };
dbupCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.ImportDbUp(g, r.GetValue(importPathArg), r.GetValue(dbupFileNamesOption), r.GetValue(dbupRunAlwaysOption) ?? [], r.GetValue(dbupNoVariablesOption), r.GetValue(importDryRunOption), r.GetValue(importProviderOption) ?? "sqlserver")));
importCommand.Subcommands.Add(dbupCommand);
// Values are raw key=name strings handed to ImportGrate, which parses them.
var grateFolderOption = new Option<string[]>("--folder") { Description = "A renamed grate folder, key=name (e.g. up=ddl). Repeatable." };
// Passed through as given; splitting comma-separated entries is left to ImportGrate.
var grateEnvironmentOption = new Option<string[]>("--environment") { Description = "Environment names used in *.ENV.* file names (default: the upper-case parts of those names). Repeatable or comma-separated." };
var grateIgnoreDirsOption = new Option<bool>("--ignore-directory-names") { Description = "grate ran with --ignoredirectorynames: script names are file names only." };
var grateNoTokensOption = new Option<bool>("--no-tokens") { Description = "grate ran with --disabletokenreplacement: leave {{Token}} text alone." };
var grateCommand = new Command("grate", "Import a grate or RoundhousE scripts folder: up/ as changes, anytime and everytime folders as repeatables, *.ENV.* scripts, {{Tokens}} (values via --var).") { importPathArg, grateFolderOption, grateEnvironmentOption, grateIgnoreDirsOption, grateNoTokensOption, importProviderOption, importDryRunOption };
grateCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.ImportGrate(g, r.GetValue(importPathArg), r.GetValue(grateFolderOption) ?? [], r.GetValue(grateEnvironmentOption) ?? [], r.GetValue(grateIgnoreDirsOption), r.GetValue(grateNoTokensOption), r.GetValue(importDryRunOption), r.GetValue(importProviderOption) ?? "sqlserver")));
importCommand.Subcommands.Add(grateCommand);
var sqitchEngineOption = new Option<string>("--engine") { Description = "Which engine's settings to use from sqitch.conf (default: core.engine)." };
var sqitchCommand = new Command("sqitch", "Import a Sqitch project: plan order, dependencies, tags, reworks and deploy/revert/verify scripts.") { importPathArg, sqitchEngineOption, importProviderOption, importDryRunOption };
// Unlike the other importers, the provider is passed on as null when absent, which leaves
// ImportSqitch free to pick postgresql for pg projects.
sqitchCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.ImportSqitch(g, r.GetValue(importPathArg), r.GetValue(sqitchEngineOption), r.GetValue(importDryRunOption), r.GetValue(importProviderOption))));
importCommand.Subcommands.Add(sqitchCommand);
root.Subcommands.Add(importCommand);
// Import is added first and baseline right after it, which fixes their order among the root's
// subcommands.
root.Subcommands.Add(baselineCommand);

var varsCommand = new Command("vars", "List built-in and user variables for an environment, resolved ({name} and $(name) in scripts).");
varsCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Vars(g)));
root.Subcommands.Add(varsCommand);

// A name containing a path, or starting with @, selects a repeatable instead of a change, per the
// description. Response files are turned off at parse time so that @ text reaches Render
// unchanged.
var renderNameArg = new Argument<string>("name") { Description = "Change name, or repeatable path (views/v.sql, @dev/seed.sql)." };
// Defaults to "deploy". Any other string is passed to Render unchecked.
var renderKindOption = new Option<string>("--kind", "-k") { Description = "deploy | revert | verify (changes only).", DefaultValueFactory = _ => "deploy" };
var renderCommand = new Command("render", "Print a script exactly as it would be sent to the database for an environment.") { renderNameArg, renderKindOption };
renderCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Render(g, r.GetValue(renderNameArg), r.GetValue(renderKindOption))));
root.Subcommands.Add(renderCommand);

var envCommand = new Command("env", "Environment commands.");
var envListCommand = new Command("list", "List environments (templates start with '_').");
envListCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.EnvList(g)));
envCommand.Subcommands.Add(envListCommand);
// Takes only the recursive options; the environment comes from --env through Global.
var envShowCommand = new Command("show", "Show the fully resolved environment (extends merged, secrets masked).");
envShowCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.EnvShow(g)));
envCommand.Subcommands.Add(envShowCommand);
var envStatusCommand = new Command("status", "Compare per-environment resources (e.g. Always Encrypted keys) with the database.");
envStatusCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.EnvStatus(g, ct)));
envCommand.Subcommands.Add(envStatusCommand);
// Only env provision registers this flag; deploy, which also provisions resources, does not take
// it.
var allowDestructiveOption = new Option<bool>("--allow-destructive") { Description = "Also apply destructive steps, e.g. drop a column encryption key value protected by a retired master key." };
var envProvisionCommand = new Command("provision", "Create or rotate per-environment resources without deploying changes.") { dryRunOption, allowDestructiveOption, yesOption };
envProvisionCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.EnvProvision(g, r.GetValue(dryRunOption), r.GetValue(allowDestructiveOption), r.GetValue(yesOption), ct)));
envCommand.Subcommands.Add(envProvisionCommand);
root.Subcommands.Add(envCommand);

var authCommand = new Command("auth", "Entra ID sign-in commands.");
// Takes no database connection and no cancellation token.
var authClearCommand = new Command("clear", "Forget saved interactive/device-code sign-ins so the next run signs in again.");
authClearCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.AuthClear(g)));
authCommand.Subcommands.Add(authClearCommand);
root.Subcommands.Add(authCommand);

// Doctor receives ct because it tries to reach the environment's server.
var doctorCommand = new Command("doctor", "Check configuration, sign-in and connectivity for an environment and explain problems.");
doctorCommand.SetAction((r, ct) => Commands.Run(Global(r), g => Commands.Doctor(g, ct)));
root.Subcommands.Add(doctorCommand);

// ResponseFileTokenReplacer = null turns off response-file expansion, so a token such as
// @release-1.4 in --to or @dev/seed.sql stays literal instead of being read as a file of
// arguments.
var parseResult = root.Parse(args, new ParserConfiguration { ResponseFileTokenReplacer = null });
// The int returned by the action, or the parser's error code, becomes the process exit code, which
// is how status and diff-schema can exit with 3.
return await parseResult.InvokeAsync();
