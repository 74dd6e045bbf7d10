/*
 * Runs the process supervisor against real /bin/sh children: start with a readiness check that
 * reads stdout, restart after an unexpected exit, stop on an exit code marked permanent, report a
 * missing program or a readiness timeout, cancel during readiness, and kill a child that fails its
 * liveness probes. State is polled through Until rather than awaited through events, and the
 * children need a Unix shell.
 */
using System.Diagnostics;
using DesktopHost.Processes;

namespace DesktopHost.Tests;

public sealed class ProcessSupervisorTests
{
    // A child that says "ready" on stdout, then exits with the code it reads from stdin.
    private static SupervisedCommand Shell(string script) =>
        new("/bin/sh", ["-c", script], SupervisedCommand.SafeEnvironment());

    /// <summary>
    /// Readiness throws unless the first stdout line is exactly ready.
    /// </summary>
    private static async Task ReadyLine(Process process, CancellationToken ct)
    {
        var line = await process.StandardOutput.ReadLineAsync(ct);
        if (line != "ready") throw new InvalidOperationException("said " + line);
    }

    /// <summary>
    /// Polls up to 200 times at 25 ms, about 5 s, then asserts so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task Starts_a_real_child_restarts_it_after_it_dies_and_stops_it()
    {
        // The handler locks the list because it may be called from another thread.
        var exits = new List<(int Code, bool Restart)>();
        await using var supervisor = new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "test-child",
            Command = () => Shell("echo ready; echo oops >&2; read code; exit $code"),
            Ready = ReadyLine,
            Restart = new RestartPolicy { Delays = [TimeSpan.FromMilliseconds(50)] },
        });
        supervisor.Exited += (code, restart) => { lock (exits) exits.Add((code, restart)); };

        // StartAsync returns once the ready line is read, so the state is already Running.
        await supervisor.StartAsync(CancellationToken.None);
        Assert.Equal(ProcessState.Running, supervisor.State);
        var pid = supervisor.Pid!.Value;
        // A kill from outside is an unexpected exit; after the 50 ms delay a new child runs, and a
        // different pid shows it is not the old one.
        Process.GetProcessById(pid).Kill();
        await Until(() => supervisor.State == ProcessState.Running && supervisor.Pid != pid);
        Assert.Equal(1, supervisor.Restarts);
        Assert.Equal(1, supervisor.UnexpectedExits);
        Assert.Single(exits);
        Assert.True(exits[0].Restart);
        // The stderr tail keeps the oops line written by the first child.
        Assert.Contains("oops", supervisor.StderrTail);

        // The second child is held as a Process so the test can see it really exit after
        // StopAsync, and a requested stop does not add to UnexpectedExits.
        var second = Process.GetProcessById(supervisor.Pid!.Value);
        await supervisor.StopAsync(CancellationToken.None);
        Assert.Equal(ProcessState.Stopped, supervisor.State);
        Assert.Null(supervisor.Pid);
        Assert.True(second.WaitForExit(5000));
        Assert.Equal(1, supervisor.UnexpectedExits);
    }

    [Fact]
    public async Task A_permanent_exit_stops_and_a_failed_start_or_readiness_is_reported()
    {
        // Exit code 7 is marked permanent, so the supervisor stops instead of restarting and
        // records the code in LastError.
        await using (var permanent = new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "permanent",
            Command = () => Shell("echo ready; sleep 0.2; exit 7"),
            Ready = ReadyLine,
            Restart = new RestartPolicy { Delays = [TimeSpan.Zero], IsPermanentExit = code => code == 7 },
        }))
        {
            await permanent.StartAsync(CancellationToken.None);
            await Until(() => permanent.State == ProcessState.Stopped);
            Assert.Equal(0, permanent.Restarts);
            Assert.Equal("exited with code 7", permanent.LastError);
        }

        // A program path that does not exist leaves the supervisor Failed with an error, without
        // StartAsync throwing.
        await using (var missing = new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "missing",
            Command = () => new SupervisedCommand("/no/such/program", [], new Dictionary<string, string>()),
        }))
        {
            await missing.StartAsync(CancellationToken.None);
            Assert.Equal(ProcessState.Failed, missing.State);
            Assert.NotNull(missing.LastError);
        }

        // The child never prints ready, so readiness times out after 200 ms; the one-minute
        // restart delay holds it in Restarting, and StopAsync still ends in Stopped.
        await using var silent = new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "silent",
            Command = () => Shell("sleep 30"),
            Ready = ReadyLine,
            ReadyTimeout = TimeSpan.FromMilliseconds(200),
            Restart = new RestartPolicy { Delays = [TimeSpan.FromMinutes(1)] },
        });
        await silent.StartAsync(CancellationToken.None);
        Assert.Equal(ProcessState.Restarting, silent.State);
        Assert.StartsWith("not ready within", silent.LastError);
        await silent.StopAsync(CancellationToken.None);
        Assert.Equal(ProcessState.Stopped, silent.State);
    }

    [Fact]
    public async Task A_start_cancelled_during_readiness_stops_the_child_and_a_later_start_runs_it()
    {
        // ReadyTimeout is null so only the token can end the wait; it fires at 100 ms, before the
        // ready line at 0.5 s.
        await using var supervisor = new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "slow",
            Command = () => Shell("sleep 0.5; echo ready; sleep 30"),
            Ready = ReadyLine,
            ReadyTimeout = null,
        });
        // The cancelled start stops the child and leaves no pid, and a later start on the same
        // supervisor still runs it.
        using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => supervisor.StartAsync(cancel.Token));
        Assert.Equal(ProcessState.Stopped, supervisor.State);
        Assert.Null(supervisor.Pid);

        await supervisor.StartAsync(CancellationToken.None);
        Assert.Equal(ProcessState.Running, supervisor.State);
    }

    [Fact]
    public async Task A_child_that_misses_its_liveness_probes_is_killed_and_restarted()
    {
        // The probe returns this flag, so the child counts as dead until the test sets it.
        var alive = false;
        // Two failed probes 20 ms apart with no startup grace are enough to kill the child; once
        // alive is true the restarted child stays Running.
        await using var supervisor = new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "wedged",
            Command = () => Shell("echo ready; sleep 30"),
            Ready = ReadyLine,
            Restart = new RestartPolicy { Delays = [TimeSpan.FromMilliseconds(20)] },
            Liveness = new LivenessPolicy
            {
                Probe = (_, _) => Task.FromResult(alive),
                Period = TimeSpan.FromMilliseconds(20),
                StartupGrace = TimeSpan.Zero,
                FailureThreshold = 2,
            },
        });
        await supervisor.StartAsync(CancellationToken.None);
        await Until(() => supervisor.Restarts >= 1);
        alive = true;
        await Until(() => supervisor.State == ProcessState.Running);
        Assert.True(supervisor.UnexpectedExits >= 1);
    }

    [Fact]
    public void Options_are_validated_when_the_supervisor_is_built()
    {
        // Building fails without a Name, and also when the child should outlive the supervisor
        // while a guardian is set.
        Assert.Throws<ArgumentException>(() => new ProcessSupervisor(new ProcessSupervisorOptions { Command = () => Shell("true") }));
        Assert.Throws<ArgumentException>(() => new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "x",
            Command = () => Shell("true"),
            ChildOutlivesSupervisor = true,
            Guardian = new ChildProcessGuard.ProcessGuardian(new ChildProcessGuard.ProcessGuardianOptions()),
        }));
        // Quoted spaces are kept, runs of spaces collapse, and a backslash before a plain letter
        // stays as it is.
        Assert.Equal(["a b", "c", "d\\e"], SupervisedCommand.SplitCommandLine("\"a b\"  c d\\e"));
    }
}
