/*
 * Reads text from photos through Windows OCR by running a generated PowerShell script in a
 * separate process for each image. Large images are first downscaled to a temporary JPEG. The
 * temporary script and image are deleted afterwards, and the process is killed on cancellation or
 * after 20 seconds. The batch method runs the single-image method in sequence and joins the
 * results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenriDex
{
    internal static class SmartListOcrService
    {
        /// <summary>
        /// Processes at most the first three non-blank paths, one after another. Photos that yield
        /// no text are skipped. Labels are added when the input list has more than one entry, blank
        /// entries included. For example, with paths [a, b], where a yields "X" and b yields
        /// nothing, the result is "PHOTO 1:\r\nX". Blocks are separated by a blank line.
        /// </summary>
        public static async Task<string> RecognizeManyAsync(IReadOnlyList<string> photoPaths, CancellationToken cancellationToken)
        {
            if (photoPaths == null || photoPaths.Count == 0)
                return "";

            var blocks = new List<string>();
            var index = 0;

            foreach (var path in photoPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Take(3))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Incremented before recognition, so a photo without text still uses up its
                // number. Labels follow each photo's position among the non-blank paths.
                index++;
                var text = await RecognizeAsync(path, cancellationToken);

                if (!string.IsNullOrWhiteSpace(text))
                    blocks.Add(photoPaths.Count > 1 ? "PHOTO " + index + ":\r\n" + text.Trim() : text.Trim());
            }

            return string.Join("\r\n\r\n", blocks);
        }

        public static async Task<string> RecognizeAsync(string imagePath, CancellationToken cancellationToken)
        {
            // A missing file is treated as having no text and does not cause an error.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                return "";

            // A unique temporary name, so concurrent calls do not overwrite each other's script.
            var scriptPath = Path.Combine(Path.GetTempPath(), "Calrator-OCR-" + Guid.NewGuid().ToString("N") + ".ps1");
            var effectiveImagePath = imagePath;
            string resizedPath = null;

            try
            {
                // Returns null when no copy is needed or resizing fails, and the original image is
                // then used.
                resizedPath = CreateOcrSizedCopy(imagePath);
                if (!string.IsNullOrWhiteSpace(resizedPath))
                    effectiveImagePath = resizedPath;

                // The script is written as UTF-8 without a byte-order mark.
                File.WriteAllText(scriptPath, BuildPowerShellScript(), new UTF8Encoding(false));

                // Double quotes inside the image path are doubled before the path is placed in the
                // quoted argument.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\" -ImagePath \"" + effectiveImagePath.Replace("\"", "\"\"") + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var process = new Process { StartInfo = startInfo })
                {
                    if (!process.Start())
                        return "";

                    // Both streams are read asynchronously before waiting. A child process that
                    // fills an unread pipe would otherwise block and never exit.
                    var stdoutTask = process.StandardOutput.ReadToEndAsync();
                    var stderrTask = process.StandardError.ReadToEndAsync();
                    var started = DateTime.UtcNow;

                    // Polls every 100 ms, so cancellation and the 20-second limit take effect
                    // within about that interval. Both kill the process before throwing.
                    while (!process.WaitForExit(100))
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            TryKill(process);
                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        if (DateTime.UtcNow - started > TimeSpan.FromSeconds(20))
                        {
                            TryKill(process);
                            throw new TimeoutException("Windows OCR took longer than 20 seconds.");
                        }
                    }

                    var output = await stdoutTask;
                    var error = await stderrTask;

                    // A script failure, such as no OCR language being available, shows up as a
                    // non-zero exit, and its stderr text is added to the message.
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException("Windows OCR could not read this photo." + (string.IsNullOrWhiteSpace(error) ? "" : " " + error.Trim()));

                    return (output ?? "").Trim();
                }
            }
            finally
            {
                // Cleanup errors are ignored so that they do not hide the result or the original
                // exception.
                try { if (File.Exists(scriptPath)) File.Delete(scriptPath); } catch { }
                try { if (!string.IsNullOrWhiteSpace(resizedPath) && File.Exists(resizedPath)) File.Delete(resizedPath); } catch { }
            }
        }

        /// <summary>
        /// Returns the path of a temporary JPEG scaled to fit within 2000×2000 with the aspect
        /// ratio kept, or null when the image already fits or cannot be loaded. For example,
        /// 4000×3000 gives scale min(0.5, 0.667) = 0.5, so the result is 2000×1500.
        /// </summary>
        private static string CreateOcrSizedCopy(string sourcePath)
        {
            try
            {
                using (var image = System.Drawing.Image.FromFile(sourcePath))
                {
                    if (image.Width <= 2000 && image.Height <= 2000)
                        return null;

                    var scale = Math.Min(2000d / image.Width, 2000d / image.Height);
                    // Math.Max keeps at least one pixel for extreme shapes. For example, 100000×10
                    // scales the height to 0.2, which rounds to 0 and becomes 1.
                    var newWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
                    var newHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
                    var tempPath = Path.Combine(Path.GetTempPath(), "Calrator-OCR-Image-" + Guid.NewGuid().ToString("N") + ".jpg");

                    using (var resized = new System.Drawing.Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    using (var graphics = System.Drawing.Graphics.FromImage(resized))
                    {
                        // Filled with white first, so transparent areas become white in the 24-bit
                        // JPEG.
                        graphics.Clear(System.Drawing.Color.White);
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        graphics.DrawImage(image, 0, 0, newWidth, newHeight);
                        resized.Save(tempPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }

                    return tempPath;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Exceptions are ignored, because the process can exit between the HasExited check and
        /// Kill.
        /// </summary>
        private static void TryKill(Process process)
        {
            try
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The script blocks on each WinRT async call by calling the generic AsTask overload for
        /// IAsyncOperation`1, found by reflection. It loads the file, decodes it to a
        /// SoftwareBitmap, creates an engine from the user's profile languages, and prints the
        /// recognised text to stdout. A missing engine is thrown as an error, which gives a
        /// non-zero exit.
        /// </summary>
        private static string BuildPowerShellScript()
        {
            return @"
param([Parameter(Mandatory=$true)][string]$ImagePath)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Runtime.WindowsRuntime
[Windows.Storage.StorageFile, Windows.Storage, ContentType=WindowsRuntime] | Out-Null
[Windows.Storage.Streams.IRandomAccessStream, Windows.Storage.Streams, ContentType=WindowsRuntime] | Out-Null
[Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics.Imaging, ContentType=WindowsRuntime] | Out-Null
[Windows.Graphics.Imaging.SoftwareBitmap, Windows.Graphics.Imaging, ContentType=WindowsRuntime] | Out-Null
[Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType=WindowsRuntime] | Out-Null
[Windows.Media.Ocr.OcrResult, Windows.Foundation, ContentType=WindowsRuntime] | Out-Null

$asTaskGeneric = [System.WindowsRuntimeSystemExtensions].GetMethods() |
    Where-Object { $_.Name -eq 'AsTask' -and $_.IsGenericMethod -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } |
    Select-Object -First 1

function Await-WinRT($operation, [Type]$resultType) {
    $task = $asTaskGeneric.MakeGenericMethod($resultType).Invoke($null, @($operation))
    $task.Wait()
    return $task.Result
}

$file = Await-WinRT ([Windows.Storage.StorageFile]::GetFileFromPathAsync($ImagePath)) ([Windows.Storage.StorageFile])
$stream = Await-WinRT ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
$decoder = Await-WinRT ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
$bitmap = Await-WinRT ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
$engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
if ($null -eq $engine) { throw 'Windows OCR is not available for the installed Windows language.' }
$result = Await-WinRT ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
$result.Text
";
        }
    }
}
