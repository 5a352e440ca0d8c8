using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

public class CyviVoPrerequisitesTests {
    // Runs the built program as its users do, with the given arguments.
    private static (int Code, string Output) Run(params string[] args) {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(typeof(CyviVoPrerequisites).Assembly.Location);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using (var process = Process.Start(info)) {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Trim());
        }
    }

    [Fact]
    public void ScriptSha256PrintsHashOfTheEmbeddedScript() {
        string source = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "001_part", "src", "VoiceRuntimePrerequisites.ps1");
        Assert.Equal((0, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(source)))), Run("--script-sha256"));
    }

    [Theory]
    [InlineData()]
    [InlineData("--install")]
    public void BadSwitchGives64(params string[] args) => Assert.Equal(64, Run(args).Code);

    [Fact]
    public void CheckVcGives69OffWindows() {
        if (!OperatingSystem.IsWindows()) Assert.Equal(69, Run("--check-vc").Code);
    }
}
