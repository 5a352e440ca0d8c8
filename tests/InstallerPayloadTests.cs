using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

public class InstallerPayloadTests : IDisposable {
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private string Output => Path.Combine(folder, "out");

    public void Dispose() => Directory.Delete(folder, true);

    // Writes a zip holding the named entries, each with its own name as content.
    private string Zip(params string[] names) {
        string archive = Path.Combine(folder, "package.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (string name in names)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
        return archive;
    }

    private static string Hash(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));

    [Fact]
    public void MainWithoutOutputGives100() => Assert.Equal(100, InstallerPayload.Main(new string[0]));

    [Fact]
    public void ExtractVerifiedExtractsEveryFile() {
        string archive = Zip("Version.json", "Package-Integrity.json", "bin/", "bin/Voice.dll");
        InstallerPayload.ExtractVerified(archive, Output, Hash(archive), new FileInfo(archive).Length);
        foreach (string name in new[] { "Version.json", "Package-Integrity.json", "bin/Voice.dll" })
            Assert.Equal(name, File.ReadAllText(Path.Combine(Output, name)));
    }

    [Theory]
    [InlineData("Version.json", "Package-Integrity.json", "../x")]
    [InlineData("Version.json", "Package-Integrity.json", "a:b")]
    [InlineData("Version.json", "Package-Integrity.json", "version.json")]
    [InlineData("Package-Integrity.json", "a.txt")]
    public void UnsafeOrIncompletePackageIsRefusedWithoutAFolder(params string[] names) {
        string archive = Zip(names);
        Assert.Throws<InvalidDataException>(() => InstallerPayload.ExtractVerified(archive, Output, Hash(archive), new FileInfo(archive).Length));
        Assert.False(Directory.Exists(Output));
    }

    [Fact]
    public void WrongHashOrSizeOrExistingOutputIsRefused() {
        string archive = Zip("Version.json", "Package-Integrity.json");
        string hash = Hash(archive);
        long size = new FileInfo(archive).Length;
        Assert.Throws<InvalidDataException>(() => InstallerPayload.ExtractVerified(archive, Output, new string('0', 64), size));
        Assert.Throws<InvalidDataException>(() => InstallerPayload.ExtractVerified(archive, Output, hash, size + 1));
        Assert.False(Directory.Exists(Output));
        Directory.CreateDirectory(Output);
        Assert.Throws<InvalidDataException>(() => InstallerPayload.ExtractVerified(archive, Output, hash, size));
        Assert.Empty(Directory.GetFileSystemEntries(Output));
    }
}
