/*
 * Starts the app as a child process, by dotnet run on the built project or by a given apphost,
 * with extra environment entries, and gathers its stdout and stderr into one text that tests show
 * when they fail. Dispose kills the process tree and waits for it to end.
 */
using System.Diagnostics;
using System.Text;

namespace RenreRix.Tests;

/// <summary>The built app started as the README says, under the display that DISPLAY names.</summary>
internal sealed class AppProcess : IDisposable
{
    private readonly StringBuilder output = new();

    public AppProcess(params (string Name, string Value)[] environment) : this(null, environment) { }

    /// <param name="executable">An apphost to start in place of <c>dotnet run</c>.</param>
    public AppProcess(string? executable, params (string Name, string Value)[] environment)
    {
        // With --no-build the project must have been built before the tests run.
        var info = new ProcessStartInfo(executable ?? "dotnet",
            executable is null ? ["run", "--no-build", "--project", Path.Combine(Root, "001_JalneTecRenreRix")] : [])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (name, value) in environment) info.Environment[name] = value;
        Process = Process.Start(info)!;
        // Both streams raise their events on other threads, hence the lock around the shared
        // buffer.
        Process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    /// <summary>The folder that holds global.json.</summary>
    public static string Root
    {
        get
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "global.json"))) root = Path.GetDirectoryName(root)!;
            return root;
        }
    }

    public Process Process { get; }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Dispose()
    {
        // The whole tree is killed because dotnet run starts the app as its own child process.
        if (!Process.HasExited) Process.Kill(entireProcessTree: true);
        Process.WaitForExit();
    }
}
