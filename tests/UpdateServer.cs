/*
 * The launcher tests' harness: the stand-in update server, started once for the "launcher"
 * collection, and the runs of stand-in builds as processes whose output is collected.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

[CollectionDefinition("launcher")]
public class LauncherCollection : ICollectionFixture<UpdateServer> { }

/// <summary>stubs/UpdateServer on https://localhost:8443, serving Releases; Log holds what it printed.</summary>
public sealed class UpdateServer : IDisposable
{
    public readonly string Releases, Certificate;
    readonly StringBuilder log = new();
    readonly Process process;

    public UpdateServer()
    {
        var folder = Signing.Folder();
        (Releases, Certificate) = (Path.Combine(folder, "releases"), Path.Combine(folder, "server.pem"));
        process = Start(Exe("UpdateServer"), null, log, "serve", Releases, Certificate);
        Until(() => Log.Contains("Application started") || process.HasExited);
        Assert.False(process.HasExited, "The update server did not start: " + Log);
    }

    public string Log { get { lock (log) return log.ToString(); } }
    /// <summary>Makes folder the signed release version on this server.</summary>
    public void Publish(string folder, string version)
    {
        using var publish = Start(Exe("UpdateServer"), null, new(), "publish", folder, version, Releases);
        publish.WaitForExit();
    }
    public void Dispose() { process.Kill(true); process.Dispose(); }

    /// <summary>A stand-in's build output, of the same configuration as these tests.</summary>
    public static string Build(string project) => AppContext.BaseDirectory.Replace("/tests/bin/", "/stubs/" + project + "/bin/");
    static string Exe(string project) => Path.Combine(Build(project), project);

    /// <summary>Starts file with stdin open; with home, as that user and trusting this server.</summary>
    public Process Start(string file, string? home, StringBuilder output, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        if (home is not null)
        {
            info.Environment["HOME"] = home; info.Environment["SSL_CERT_FILE"] = Certificate;
            info.Environment.Remove("XDG_DATA_HOME"); info.Environment.Remove("XDG_CONFIG_HOME");
        }
        var started = Process.Start(info)!;
        DataReceivedEventHandler collect = (_, e) => { lock (output) output.AppendLine(e.Data); };
        started.OutputDataReceived += collect; started.ErrorDataReceived += collect;
        started.BeginOutputReadLine(); started.BeginErrorReadLine();
        return started;
    }

    public static void Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !condition(); Thread.Sleep(100))
            Assert.True(DateTime.UtcNow < deadline, "Timed out");
    }
}
