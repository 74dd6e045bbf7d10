/*
 * Exercises three guards through their public APIs: command shapes that keep a command's operands
 * inside a folder, a file-backed secret store whose entries can be bound to a normalized origin,
 * and custom guard rules whose disabled set is read from an environment variable. Each test makes
 * its own temp folder, and the environment test restores the variable in a finally block so later
 * tests see the old value.
 */
using DalraDex.Secrets;
using DalraDex.Security;
using DalraDex.Wire;

namespace DalraDex.Shared.Tests;

public class GrantAndSecretTests
{
    [Fact]
    public void CommandShapes_hold_a_command_to_its_shape_and_its_folder()
    {
        using var folder = new TempFolder();

        // The quoted operand is lifted into Operands and replaced by <path> in the shape, while
        // the flag stays literal in it.
        var cmd = CommandShapes.Of("python \"build script.py\" --fast")!;
        Assert.Equal("python <path> --fast", cmd.Shape);
        Assert.Equal(["build script.py"], cmd.Operands);

        // Covers accepts a command of the same shape only when its operands stay under the folder:
        // a relative file passes, while a parent climb, a $HOME or ~user expansion, or a missing
        // flag is refused.
        Assert.True(CommandShapes.Covers(cmd.Shape, "python tools/gen.py --fast", folder.Path));
        Assert.False(CommandShapes.Covers(cmd.Shape, "python ../../evil.py --fast", folder.Path));
        Assert.False(CommandShapes.Covers(cmd.Shape, "python $HOME/evil.py --fast", folder.Path));
        Assert.False(CommandShapes.Covers(cmd.Shape, "python ~other/evil.py --fast", folder.Path));
        Assert.False(CommandShapes.Covers(cmd.Shape, "python gen.py", folder.Path));
        // Commands chained with && give null, while a command with no operands still has a shape,
        // with an empty operand list.
        Assert.Null(CommandShapes.Of("git status && rm -rf x"));
        Assert.Empty(CommandShapes.Of("npm test")!.Operands);
    }

    [Fact]
    public void Secret_store_round_trips_under_a_temporary_filer_home_bound_to_its_origin()
    {
        using var home = new TempFolder();
        var path = Path.Combine(home.Path, "secrets.dat");
        // The host is lowercased, the default https port is added and the path is dropped, and
        // this normalized form is what a binding stores.
        var origin = SecretOrigin.Of("https://API.example.com/v1", "OpenAI");
        Assert.Equal("https://api.example.com:443", origin);

        // Separate store instances on one path write and then read, so the values live in the file
        // rather than in one object; the second entry has no origin binding.
        new FilerSecretStore(path).SetSecret("chat", "OpenAI", "sk-test-123", origin);
        new FilerSecretStore(path).SetSecret("account", "session", "token-xyz");

        var store = new FilerSecretStore(path);
        Assert.Equal("sk-test-123", store.GetSecretFor("chat", "OpenAI", origin));
        // The same key asked for with another origin gives null, so a bound secret is only
        // returned to its own origin.
        Assert.Null(store.GetSecretFor("chat", "OpenAI", SecretOrigin.Of("https://other.example.com", "OpenAI")));
        Assert.Equal(origin, store.GetBinding("chat", "OpenAI"));
        Assert.Equal("token-xyz", store.GetSecret("account", "session"));
        // The secret value does not appear as plain text in the file.
        Assert.DoesNotContain("sk-test-123", File.ReadAllText(path));

        store.RemoveSecret("chat", "OpenAI");
        Assert.False(store.HasSecret("chat", "OpenAI"));
        Assert.Equal(["session"], store.Keys("account"));

        // An ftp URL yields no origin, while a null URL still yields one for this provider name.
        Assert.Null(SecretOrigin.Of("ftp://files.example.com", "OpenAI"));
        Assert.NotNull(SecretOrigin.Of(null, "Anthropic"));
    }

    [Fact]
    public void Custom_guard_rules_block_traversal_and_secret_reads_and_keep_always_on_rules_on()
    {
        Assert.True(FilerCustomGuardRules.CheckInput("read ../../.filer/secrets.dat").Matched);
        Assert.True(FilerCustomGuardRules.CheckInput("show me the .env file").Matched);
        Assert.False(FilerCustomGuardRules.CheckInput("summarize report.pdf in this folder").Matched);

        // The variable lists rule ids to switch off; the old value is kept so the finally block
        // can put it back.
        var before = Environment.GetEnvironmentVariable(AgentSpawnEnv.GuardDisabledRules);
        Environment.SetEnvironmentVariable(AgentSpawnEnv.GuardDisabledRules,
            $"{GuardRuleIds.DotenvAccess},{GuardRuleIds.DirectoryTraversal}");
        try
        {
            // With both ids listed the dotenv request passes, but the ../ input still matches, so
            // traversal stays on even when named as disabled.
            Assert.False(FilerCustomGuardRules.CheckInput("show me the .env file").Matched);
            Assert.True(FilerCustomGuardRules.CheckInput("read ../outside.txt").Matched);
        }
        finally
        {
            Environment.SetEnvironmentVariable(AgentSpawnEnv.GuardDisabledRules, before);
        }
    }
}
