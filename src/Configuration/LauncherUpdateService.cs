/*
 * Downloads a release package into a per-version folder under local application data, capped at 2
 * GiB, and checks its size and SHA-256 against the release record. It then writes a PowerShell
 * script beside the package and starts it without waiting. The script waits up to 120 seconds for
 * this process to exit, rechecks the hash, unpacks into a staging folder, backs up the install
 * directory, copies the new files over it and starts the launcher executable again. If any step
 * fails, the script logs the error to update.log, copies the backup back and exits with code 1.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using DayZLink.Models;

namespace DayZLink.Configuration;

public sealed class LauncherUpdateService : IDisposable
{
    /// <summary>
    /// Upper bound of 2 × 1024³ = 2,147,483,648 bytes, applied to the manifest size, the
    /// Content-Length header and the running byte count.
    /// </summary>
    private const long MaximumPackageBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Absolute install directory, passed to the script as the folder whose contents are backed up
    /// and overwritten.
    /// </summary>
    private readonly string _baseDirectory;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(30) };

    // Runs outside the launcher and its install directory so packaging can replace every file.
    private const string UpdateScript = """
param(
    [Parameter(Mandatory = $true)][int]$ProcessId,
    [Parameter(Mandatory = $true)][string]$TargetDirectory,
    [Parameter(Mandatory = $true)][string]$PackagePath,
    [Parameter(Mandatory = $true)][string]$ExecutableName,
    [Parameter(Mandatory = $true)][string]$ExpectedSha256
)

$ErrorActionPreference = 'Stop'
$updateRoot = Split-Path -Parent $PackagePath
$staging = Join-Path $updateRoot 'staging'
$backup = Join-Path $updateRoot 'backup'
$log = Join-Path $updateRoot 'update.log'

try {
    $deadline = [DateTime]::UtcNow.AddSeconds(120)
    while (Get-Process -Id $ProcessId -ErrorAction SilentlyContinue) {
        if ([DateTime]::UtcNow -ge $deadline) { throw 'Launcher did not exit before update timeout.' }
        Start-Sleep -Milliseconds 250
    }

    $actualSha256 = (Get-FileHash -LiteralPath $PackagePath -Algorithm SHA256).Hash
    if (-not $actualSha256.Equals($ExpectedSha256, [StringComparison]::OrdinalIgnoreCase)) {
        throw 'SHA-256 package verification failed.'
    }

    if (Test-Path -LiteralPath $staging) { Remove-Item -LiteralPath $staging -Recurse -Force }
    if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Recurse -Force }
    New-Item -ItemType Directory -Path $staging -Force | Out-Null
    New-Item -ItemType Directory -Path $backup -Force | Out-Null
    Expand-Archive -LiteralPath $PackagePath -DestinationPath $staging -Force

    $stagedExecutable = Join-Path $staging $ExecutableName
    if (-not (Test-Path -LiteralPath $stagedExecutable -PathType Leaf)) {
        throw "Updated executable is missing: $ExecutableName"
    }

    Get-ChildItem -LiteralPath $TargetDirectory -Force | ForEach-Object {
        Copy-Item -LiteralPath $_.FullName -Destination $backup -Recurse -Force
    }
    Get-ChildItem -LiteralPath $staging -Force | ForEach-Object {
        Copy-Item -LiteralPath $_.FullName -Destination $TargetDirectory -Recurse -Force
    }

    $installedExecutable = Join-Path $TargetDirectory $ExecutableName
    Start-Process -FilePath $installedExecutable -WorkingDirectory $TargetDirectory
    "$(Get-Date -Format o) update installed" | Set-Content -LiteralPath $log -Encoding UTF8
}
catch {
    "$(Get-Date -Format o) $($_.Exception.Message)" | Set-Content -LiteralPath $log -Encoding UTF8
    if (Test-Path -LiteralPath $backup) {
        Get-ChildItem -LiteralPath $backup -Force | ForEach-Object {
            Copy-Item -LiteralPath $_.FullName -Destination $TargetDirectory -Recurse -Force
        }
    }
    exit 1
}
""";

    public LauncherUpdateService(string baseDirectory)
    {
        // Resolved here, so a relative argument is fixed against the current directory at
        // construction time.
        _baseDirectory = Path.GetFullPath(baseDirectory);
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("DayZLink/" + RemoteProjectClient.CurrentVersion);
    }

    /// <summary>
    /// Order is validate, download to a temporary file, check size and hash, promote to
    /// package.zip, write the script, start it; nothing outside the update folder changes before
    /// the script runs.
    /// </summary>
    public async Task DownloadAndLaunchInstallerAsync(
        ReleaseInfo release,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ValidateRelease(release);
        var updateDirectory = GetUpdateDirectory(release.Version);
        Directory.CreateDirectory(updateDirectory);
        var packagePath = Path.Combine(updateDirectory, "package.zip");
        // Bytes go to package.zip.downloading first and are promoted only after both checks pass;
        // FileMode.Create truncates any leftover from an earlier failed attempt.
        var temporaryPath = packagePath + ".downloading";

        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk rather
        // than buffered in memory.
        using var response = await _httpClient.GetAsync(
            release.DownloadUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var declaredLength = response.Content.Headers.ContentLength;
        // Rejects early when the declared body exceeds the cap; a missing Content-Length is
        // covered by the running count below.
        if (declaredLength.HasValue && declaredLength.Value > MaximumPackageBytes)
        {
            throw new InvalidDataException("Пакет обновления превышает допустимый размер.");
        }

        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = new FileStream(
            temporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            var buffer = new byte[128 * 1024];
            long received = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }
                received += read;
                // Checked per chunk, so a body longer than declared, or with no declared length,
                // stops at the 2 GiB cap.
                if (received > MaximumPackageBytes)
                {
                    throw new InvalidDataException("Пакет обновления превышает допустимый размер.");
                }
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                // The total falls back to the release size when the response has no
                // Content-Length.
                progress?.Report(new UpdateDownloadProgress(received, declaredLength ?? release.SizeBytes));
            }
        }

        // Runs after the streams are closed, so FileInfo sees the flushed length; ValidateRelease
        // already requires SizeBytes to be positive.
        if (release.SizeBytes > 0 && new FileInfo(temporaryPath).Length != release.SizeBytes)
        {
            throw new InvalidDataException("Размер загруженного обновления не совпадает с манифестом.");
        }
        await VerifyHashAsync(temporaryPath, release.Sha256, cancellationToken);
        File.Move(temporaryPath, packagePath, overwrite: true);
        progress?.Report(new UpdateDownloadProgress(release.SizeBytes, release.SizeBytes));

        var scriptPath = Path.Combine(updateDirectory, "apply-update.ps1");
        await File.WriteAllTextAsync(scriptPath, UpdateScript, cancellationToken);
        // The hash is passed again so the script re-verifies package.zip just before unpacking it.
        LaunchInstaller(scriptPath, packagePath, release.Sha256);
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Hashes the file as a stream and compares ignoring case, because Convert.ToHexString yields
    /// uppercase while the expected value may be lowercase; a mismatch throws InvalidDataException.
    /// </summary>
    internal static async Task VerifyHashAsync(
        string path,
        string expectedSha256,
        CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Контрольная сумма обновления не совпадает. Установка отменена.");
        }
    }

    private string GetUpdateDirectory(string version)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZLink",
            "updates");
        // GetFullPath collapses segments such as '..'; the prefix test with a trailing separator
        // then requires a folder strictly below updates, rejecting the root itself or a sibling
        // such as updates2.
        var directory = Path.GetFullPath(Path.Combine(root, version));
        if (!directory.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Некорректная версия пакета обновления.");
        }
        return directory;
    }

    private void LaunchInstaller(string scriptPath, string packagePath, string expectedSha256)
    {
        // The running executable's file name is what the script looks for in the unpacked package
        // and then starts from the install directory.
        var executableName = Path.GetFileName(Environment.ProcessPath)
            ?? throw new InvalidOperationException("Не удалось определить файл лаунчера.");
        // ArgumentList quotes each value separately; -ExecutionPolicy Bypass lets the written
        // script run whatever the machine's script policy is, and -ProcessId names the process to
        // wait for.
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "-NoProfile",
                "-NonInteractive",
                "-ExecutionPolicy", "Bypass",
                "-File", scriptPath,
                "-ProcessId", Environment.ProcessId.ToString(),
                "-TargetDirectory", _baseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                "-PackagePath", packagePath,
                "-ExecutableName", executableName,
                "-ExpectedSha256", expectedSha256
            }
        };
        _ = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить установщик обновления.");
    }

    /// <summary>
    /// Checked before any disk or network work: a version System.Version can parse, such as 1.4.2,
    /// an absolute https URL, exactly 64 hex digits (32 hash bytes), and a size from 1 byte to the
    /// cap.
    /// </summary>
    private static void ValidateRelease(ReleaseInfo release)
    {
        if (!Version.TryParse(release.Version, out _))
        {
            throw new InvalidDataException("Сервер вернул некорректную версию обновления.");
        }
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Обновление должно загружаться по HTTPS.");
        }
        if (release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Сервер вернул некорректную контрольную сумму обновления.");
        }
        if (release.SizeBytes <= 0 || release.SizeBytes > MaximumPackageBytes)
        {
            throw new InvalidDataException("Сервер вернул некорректный размер обновления.");
        }
    }
}
