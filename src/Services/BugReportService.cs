/*
 * Export writes a zip archive to the destination path. The archive holds a JSON environment
 * summary, a blank reproduction template, and the tail of each existing log file with user folder
 * paths masked. It returns the generated report id. Every entry goes through the local Entry
 * helper into the one zip that stays open for the whole method.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace Harbor.Services;

/// <summary>Builds a local support archive for bug reports.</summary>
public static class BugReportService
{
    public static string Export(string destination)
    {
        // The id joins a UTC timestamp to the second with the first 8 hex characters of a new
        // GUID, so two exports in the same second are unlikely to collide.
        string reportId = $"HD-{DateTime.UtcNow:yyyyMMdd-HHmmss}-" +
                          Guid.NewGuid().ToString("N")[..8];
        // FileMode.CreateNew throws if the destination already exists, so an existing file is
        // never overwritten. That exception is not caught here.
        using var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        // RenderCapability.Tier keeps the rendering tier in its high word, so shifting right by 16
        // gives the plain tier number.
        Entry("report.json", JsonSerializer.Serialize(new
        {
            report_id = reportId,
            status = "Open",
            product = Product.Name,
            version = Product.Version,
            created_utc = DateTime.UtcNow,
            windows = Environment.OSVersion.VersionString,
            dotnet = Environment.Version.ToString(),
            safe_mode = Program.SafeMode,
            software_rendering = Program.SoftwareRendering,
            fallback_shell = Program.NoShell,
            wpf_tier = System.Windows.Media.RenderCapability.Tier >> 16,
            processors = Environment.ProcessorCount,
            process_64_bit = Environment.Is64BitProcess
        }, new JsonSerializerOptions { WriteIndented = true }));
        Entry("REPRODUCTION.txt",
              "Report: " + reportId + "\nStatus: Open\n\n" +
              "Computer / GPU / driver:\nSteps to reproduce:\nExpected result:\n" +
              "Actual result:\nDoes safe mode work?\n\n" +
              "Review this archive before sharing with " + Product.SupportEmail + ".\n" +
              "No report has been uploaded. Settings, license data and screenshots are excluded.\n");

        foreach (var name in new[] { "harbor.log", "harbor.old.log" })
        {
            var path = Path.Combine(SettingsService.DataDirectory, name);
            if (!File.Exists(path)) continue;
            // FileShare.ReadWrite so this never fails while Harbor is logging.
            try
            {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // A corrupted huge log is evidence, but exporting the tail keeps
                // support attachments small and still covers the failure.
                if (file.Length > 1_100_000) file.Seek(-1_100_000, SeekOrigin.End);
                // The reader starts at the seek position, so a 5,000,000-byte log yields only its
                // last 1,100,000 bytes, and the first line may be cut off.
                using var reader = new StreamReader(file);
                string text = reader.ReadToEnd();
                // Empty roots are skipped because string.Replace throws on an empty search value.
                foreach (string root in new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                })
                    if (!string.IsNullOrEmpty(root))
                        text = text.Replace(root, "[USER-FOLDER]", StringComparison.OrdinalIgnoreCase);
                Entry(name, text);
            }
            catch (IOException)
            {
                // Only an IOException becomes this placeholder entry. Any other failure ends the
                // export.
                Entry(name + ".unavailable.txt", "Log was unavailable during export.");
            }
        }

        // Returning disposes the zip before the file stream, which writes out the archive's
        // central directory.
        return reportId;

        // The writer is disposed after each entry because a ZipArchive in Create mode allows only
        // one open entry at a time.
        void Entry(string entryName, string content)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entryName).Open());
            writer.Write(content);
        }
    }
}
