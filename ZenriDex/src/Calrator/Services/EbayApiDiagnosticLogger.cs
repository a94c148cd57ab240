/*
 * Appends one pipe-delimited record per eBay GetItem call to a trace file under the local
 * application data folder. Each record holds a sequence number, local and UTC time, machine,
 * process ID, user and account, the item ID read from the request XML, the caller's reason and
 * source, and the executable path. LogGetItem builds the line with the private helpers and
 * serializes writes through one lock, and it swallows any exception raised along the way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Calrator.Services
{
    public static class EbayApiDiagnosticLogger
    {
        /// <summary>
        /// Shared by every call in the process so concurrent appends don't interleave; it has no
        /// effect on other processes writing the same file.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Interlocked.Increment starts numbering at 1 and keeps numbers unique across threads, but
        /// only within this process.
        /// </summary>
        private static long _sequence;

        public static string TraceFilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, "Calrator", "Diagnostics", "ebay-getitem-trace.log");
            }
        }

        public static void LogGetItem(ZenriDex.EbayAccountContext ctx, string xmlBody, string reason, string source)
        {
            try
            {
                string path = TraceFilePath;
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string itemId = ExtractItemId(xmlBody);
                long seq = Interlocked.Increment(ref _sequence);
                Process process = Process.GetCurrentProcess();
                string exe = GetExecutablePath();
                DateTimeOffset now = DateTimeOffset.Now;

                // Free-text fields go through Clean so no value can break the one-record-per-line,
                // pipe-separated layout; a null ctx shows as "?".
                string line =
                    $"seq={seq}"
                    + $" | time={now:O}"
                    + " | utc=" + now.UtcDateTime.ToString("O")
                    + " | machine=" + Clean(Environment.MachineName)
                    + " | pid=" + process.Id
                    + " | user=" + (ctx?.UserId.ToString() ?? "?")
                    + " | account=" + (ctx?.AccountId.ToString() ?? "?")
                    + " | item=" + Clean(itemId)
                    + " | reason=" + Clean(reason)
                    + " | source=" + Clean(source)
                    + " | exe=" + Clean(exe)
                    + Environment.NewLine;

                lock (FileLock)
                {
                    // Written as UTF-8 without a byte order mark, so creating the file puts no BOM
                    // before the first record.
                    File.AppendAllText(path, line, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                }
            }
            catch
            {
                // Diagnostic logging must never interrupt the caller.
            }
        }

        private static string ExtractItemId(string xmlBody)
        {
            if (string.IsNullOrWhiteSpace(xmlBody))
            {
                return "?";
            }

            try
            {
                var doc = XDocument.Parse(xmlBody);
                // Takes the first element named ItemID in any letter case and any namespace; empty
                // or unparsable bodies yield "?".
                var itemId = doc.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, "ItemID", StringComparison.OrdinalIgnoreCase));
                return string.IsNullOrWhiteSpace(itemId?.Value) ? "?" : itemId.Value.Trim();
            }
            catch
            {
                return "?";
            }
        }

        private static string GetExecutablePath()
        {
            try
            {
                // If MainModule is null or throws, the app base directory is used instead.
                return Process.GetCurrentProcess().MainModule?.FileName ?? AppDomain.CurrentDomain.BaseDirectory;
            }
            catch
            {
                return AppDomain.CurrentDomain.BaseDirectory ?? "?";
            }
        }

        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "?";
            }

            // Example: "a|b\r\n" becomes "a/b" after replacement and trimming.
            return value.Replace("\r", " ").Replace("\n", " ").Replace("|", "/").Trim();
        }
    }
}
