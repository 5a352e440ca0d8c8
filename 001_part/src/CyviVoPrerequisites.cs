/*
 * Runs a PowerShell script embedded in the assembly through the system's Windows PowerShell, or
 * prints the script's SHA-256 instead of running it. The script is read from the resource before
 * the modes branch, so both the hash and the run use the same text. Running it prepends a
 * $CheckOnly assignment chosen by the flag and returns PowerShell's exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

internal static class CyviVoPrerequisites {
    private static int Main(string[] args) {
        // Exactly one of the three flags is accepted; anything else returns 64 before the resource
        // is read.
        if (args.Length != 1 || args[0] != "--check-vc" && args[0] != "--ensure-vc" && args[0] != "--script-sha256") return 64;
        string script;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyviVo.VoiceRuntimePrerequisites.ps1"))
        using (var reader = new StreamReader(stream, Encoding.UTF8)) script = reader.ReadToEnd();
        if (args[0] == "--script-sha256") {
            // Hashes only the script's UTF-8 bytes, without the $CheckOnly prefix, and prints them
            // as lowercase hex with no separators.
            using (var hash = SHA256.Create()) Console.WriteLine(BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(script))).Replace("-", string.Empty).ToLowerInvariant());
            return 0;
        }
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return 69;
        string prefix = args[0] == "--check-vc" ? "$CheckOnly=$true;\n" : "$CheckOnly=$false;\n";
        // -EncodedCommand takes Base64 of UTF-16LE text, so Encoding.Unicode is needed here; it
        // also spares quoting the script on the command line.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(prefix + script));
        string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        // If starting or waiting on the process throws, the method returns 20 instead of the
        // script's exit code.
        try {
            var info = new ProcessStartInfo(powerShell, "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(info)) { process.WaitForExit(); return process.ExitCode; }
        }
        catch { return 20; }
    }
}
