/*
 * Downloads one fixed update archive to a temporary file beside the output path, then hashes it,
 * vets its entries and extracts it into a new directory. Main maps the outcome to an exit code.
 * Fetch streams the body to "<output>.zip.part" while enforcing the expected size, then calls
 * ExtractVerified. ExtractVerified validates every entry before writing any file and removes the
 * directory it created if any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
internal static class InstallerPayload {
  const string Url = "https://downloads.example/updates/packages/CyviVo-2.0.4-to-2.0.5-25a7a1efc48f.zip";
  const string ExpectedHash = "25a7a1efc48f94264869067a342e7a5ce467a1ac75305e7cab9ced29d5cfd5cc";
  const long ExpectedBytes = 18105400L;
  public static int Main(string[] args) {
    // Exit codes: 0 success, 100 wrong argument count, 21 InvalidDataException or short download,
    // 20 any other rejected response or failure.
    if(args.Length != 1) return 100;
    try { return Fetch(args[0]).GetAwaiter().GetResult(); }
    catch(InvalidDataException) { return 21; }
    catch(Exception) { return 20; }
  }
  static async Task<int> Fetch(string output) {
    string archive = output + ".zip.part";
    // Redirects are not followed, so a 3xx response arrives here as-is and the status check below
    // rejects it.
    var handler = new HttpClientHandler { AllowAutoRedirect = false };
    using(var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(20) })
    using(var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(20)))
    using(HttpResponseMessage response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
      if(response.StatusCode == System.Net.HttpStatusCode.Moved || response.StatusCode == System.Net.HttpStatusCode.Redirect || response.StatusCode == System.Net.HttpStatusCode.RedirectMethod || response.StatusCode == System.Net.HttpStatusCode.TemporaryRedirect || response.StatusCode == System.Net.HttpStatusCode.PermanentRedirect) return 20;
      // The response must come from the exact URL and declare the zip media type and the expected
      // length before any byte is written.
      if(response.RequestMessage.RequestUri.AbsoluteUri != Url || response.Content.Headers.ContentType == null || response.Content.Headers.ContentType.MediaType != "application/zip" || response.Content.Headers.ContentLength != ExpectedBytes) return 20;
      using(Stream stream = await response.Content.ReadAsStreamAsync())
      using(var file = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None)) {
        if(stream.CanSeek && stream.Length > ExpectedBytes) return 20;
        byte[] buffer = new byte[81920]; long total = 0;
        int read;
        // The running total is checked before each write, so the part file never grows past
        // ExpectedBytes.
        while((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
          total += read;
          if(total > ExpectedBytes) return 20;
          await file.WriteAsync(buffer, 0, read);
        }
        if(total != ExpectedBytes) return 21;
        await file.FlushAsync();
      }
      // The file is hashed again from disk, so what is extracted is exactly what was checked.
      ExtractVerified(archive, output, ExpectedHash, ExpectedBytes);
      File.Delete(archive);
      return 0;
    }
  }
  internal static void ExtractVerified(string archive, string output, string expectedHash, long expectedBytes) {
    string dest = Path.GetFullPath(output);
    // Requiring a fresh output path means the cleanup in the catch only ever deletes a directory
    // this method made.
    if(Directory.Exists(dest) || File.Exists(dest)) throw new InvalidDataException("Output exists");
    bool created = false;
    using(var file = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read)) {
      using(SHA256 sha = SHA256.Create()) {
        // Bytes 0x0A,0xFF become "0A-FF", then "0aff", matching the lowercase hex of the expected
        // hash.
        string hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty).ToLowerInvariant();
        if(file.Length != expectedBytes || hash != expectedHash) throw new InvalidDataException("Release hash mismatch");
      }
      // Hashing read the stream to its end, so it is rewound before the zip reader uses it.
      file.Position = 0;
      try {
        using(var archiveView = new ZipArchive(file, ZipArchiveMode.Read, true)) {
          if(archiveView.Entries.Count > 10000) throw new InvalidDataException("Too many release files");
          long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          foreach(ZipArchiveEntry entry in archiveView.Entries) {
            // Directory entries are skipped; folders are created from each file's path instead.
            if(entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
            string name = entry.FullName;
            string[] parts = name.Split('/');
            // Names are compared case-insensitively, so "a.txt" and "A.TXT" count as duplicates; a
            // Unix mode of 0xA000 in the high 16 bits marks a symbolic link.
            if(string.IsNullOrEmpty(name) || name.Length > 220 || name.IndexOfAny(new[] { '\\', ':', '<', '>', '"', '|', '?', '*' }) >= 0 || name.Any(c => c < ' ') || parts.Any(p => p == "" || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ")) || !names.Add(name) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Unsafe release path");
            string item = Path.GetFullPath(Path.Combine(dest, name));
            // Appending the separator stops a sibling such as "out2" from passing a prefix check
            // against "out".
            if(!item.StartsWith(dest + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Release outside staging");
            // The subtraction form avoids overflow; the limit is 512 MiB, so after 500 MiB one
            // more entry may add at most 12 MiB.
            if(entry.Length > 536870912L - total) throw new InvalidDataException("Release expanded size limit");
            total += entry.Length;
          }
          if(!names.Contains("Version.json") || !names.Contains("Package-Integrity.json")) throw new InvalidDataException("Release metadata missing");
          // Nothing is written until every entry passes, including the two required metadata
          // files.
          Directory.CreateDirectory(dest); created = true;
          foreach(ZipArchiveEntry entry in archiveView.Entries) {
            if(entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
            string item = Path.GetFullPath(Path.Combine(dest, entry.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(item));
            // CreateNew throws if the file already exists.
            using(Stream source = entry.Open(), target = new FileStream(item, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(target);
          }
        }
      } catch { if(created) Directory.Delete(dest, true); throw; }
    }
  }
}
