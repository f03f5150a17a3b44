/*
 * These tests start the built update helper as a separate mono process and check its exit code and
 * the files it leaves behind. Run finds the helper executable, passes the arguments through and
 * waits up to a minute.
 */
using System.Diagnostics;

namespace TgArchive.Tests;

/// <summary>The update helper, built for net48 and run under Mono as the README runs it.</summary>
public sealed class UpdateHelperTests
{
    /// <summary>
    /// Searches every folder below bin and takes the first match, so a build must exist; First
    /// throws otherwise.
    /// </summary>
    private static string HelperPath() =>
        Directory.GetFiles(Path.Combine(ServerProcess.RepositoryRoot(), "UpdateHelper", "bin"), "build-update-helper.exe", SearchOption.AllDirectories).First();

    private static int Run(params string[] arguments)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(HelperPath());
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.WaitForExit(60_000);
        return process.ExitCode;
    }

    [Fact]
    public void WrongArgumentsExitWithTwo() => Assert.Equal(2, Run("install", "/tmp", "1"));

    [Fact]
    public void AWorkFolderItDoesNotOwnIsRefusedAndNothingIsWrittenOutsideIt()
    {
        var root = Directory.CreateTempSubdirectory("update-helper-").FullName;
        try
        {
            var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            // The owner file names a different product.
            File.WriteAllText(Path.Combine(work, "owner.json"),
                """{"product":"other","install":"/tmp/install","kind":"portable","target":"production"}""");
            // Exit code 1 marks the refusal.
            Assert.Equal(1, Run("apply", work, "1"));
            // The root and work folders must each still hold only the entries created above.
            Assert.Equal([Path.Combine(root, "work")], Directory.GetFileSystemEntries(root));
            Assert.Equal([Path.Combine(work, "owner.json")], Directory.GetFileSystemEntries(work));
        }
        finally { Directory.Delete(root, true); }
    }
}
