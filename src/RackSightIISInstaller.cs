/*
 * Installs a bundled server application with administrator rights. Without elevation it relaunches
 * itself through the shell's "runas" verb and exits with that copy's exit code. With elevation it
 * writes an embedded zip resource to a temp file and runs a PowerShell script. The script extracts
 * the zip into Program Files and writes a launcher batch file, Start Menu shortcuts, an uninstall
 * batch file and an Add/Remove Programs registry entry. The script takes its inputs from
 * environment variables set on its process, and its exit code becomes the installer's.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;

internal class RackSightIISInstaller
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Any argument equal to /silent or /quiet, ignoring case, turns on silent mode. Other
        // arguments are dropped and are not passed to the relaunched copy.
        var silent = Array.Exists(args, a =>
            a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("/quiet", StringComparison.OrdinalIgnoreCase));
        var elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        if (!elevated)
        {
            var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, silent ? "/silent" : "")
            {
                Verb = "runas",
                UseShellExecute = true
            };
            Process elevatedProcess;
            try
            {
                elevatedProcess = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Declining the elevation prompt makes the start fail with ERROR_CANCELLED; its
                // code becomes the exit code, so callers see a failure instead of a crash.
                Environment.ExitCode = e.NativeErrorCode;
                return;
            }
            // The unelevated parent waits for the elevated copy so that its own exit code reports
            // the real install result.
            elevatedProcess.WaitForExit();
            Environment.ExitCode = elevatedProcess.ExitCode;
            return;
        }

        // A new GUID in the file name keeps separate runs from writing to the same temp file.
        var payload = Path.Combine(Path.GetTempPath(), "RackSight-IIS-" + Guid.NewGuid().ToString("N") + ".zip");
        // If the named resource is absent, GetManifestResourceStream returns null and CopyTo
        // throws, so setup stops before PowerShell runs.
        using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RackSightPayload"))
        using (var file = File.Create(payload))
            resource.CopyTo(file);

        // With ErrorActionPreference set to Stop, any failing cmdlet ends the script with a
        // nonzero exit code. The old install folder is deleted first so that ExtractToDirectory
        // does not fail on files that already exist, while the ProgramData folder is kept across
        // reinstalls. The uninstaller deletes the install folder from a detached cmd after a short
        // ping delay, because the batch file it runs from lives inside that folder.
        var script = @"$ErrorActionPreference = 'Stop'
$payload = $env:PELVOMEX_RACKSIGHT_PAYLOAD
if (-not (Test-Path $payload)) { throw 'The embedded RackSight IIS payload could not be opened.' }
$installRoot = Join-Path $env:ProgramFiles 'PelvoMex\RackSight-Web'
$dataRoot = Join-Path $env:ProgramData 'PelvoMex\RackSight'
if (Test-Path $installRoot) { Remove-Item $installRoot -Recurse -Force }
New-Item $installRoot,$dataRoot -ItemType Directory -Force | Out-Null
Add-Type -AssemblyName System.IO.Compression.FileSystem
[IO.Compression.ZipFile]::ExtractToDirectory($payload,$installRoot)

$launcher = @""
@echo off
set HOST=127.0.0.1
set PORT=3000
set RACKSIGHT_DATA_DIR=$dataRoot
cd /d ""$installRoot""
node.exe server.js
""@
Set-Content (Join-Path $installRoot 'Start-RackSight-IIS.cmd') $launcher -Encoding ASCII

$startMenu = Join-Path ([Environment]::GetFolderPath('CommonPrograms')) 'PelvoMex\RackSight IIS Server'
New-Item $startMenu -ItemType Directory -Force | Out-Null
$shell = New-Object -ComObject WScript.Shell
$docs = $shell.CreateShortcut((Join-Path $startMenu 'RackSight IIS Installation Guide.lnk'))
$docs.TargetPath = Join-Path $installRoot 'docs\INSTALL-IIS.md'
$docs.Save()
$server = $shell.CreateShortcut((Join-Path $startMenu 'Run RackSight Server.lnk'))
$server.TargetPath = Join-Path $installRoot 'Start-RackSight-IIS.cmd'
$server.WorkingDirectory = $installRoot
$server.Save()

$installedSetup = Join-Path $installRoot 'RackSight-IIS-Setup.exe'
Copy-Item $env:PELVOMEX_SETUP_SOURCE $installedSetup -Force
$uninstaller = Join-Path $installRoot 'Uninstall.cmd'
$uninstallScript = @""
@echo off
set ""INSTALL_ROOT=$installRoot""
set ""START_MENU=$startMenu""
if exist ""%START_MENU%"" rmdir /s /q ""%START_MENU%""
reg delete ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PelvoMex RackSight IIS Server"" /f >nul 2>&1
start """" /b cmd /c ""ping 127.0.0.1 -n 3 > nul & rmdir /s /q ""%INSTALL_ROOT%""""
""@
Set-Content $uninstaller $uninstallScript -Encoding ASCII
$uninstallKey = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PelvoMex RackSight IIS Server'
New-Item $uninstallKey -Force | Out-Null
Set-ItemProperty $uninstallKey DisplayName 'PelvoMex RackSight IIS Server'
Set-ItemProperty $uninstallKey DisplayVersion $env:PELVOMEX_SETUP_VERSION
Set-ItemProperty $uninstallKey Publisher 'PelvoMex Inc.'
Set-ItemProperty $uninstallKey InstallLocation $installRoot
Set-ItemProperty $uninstallKey UninstallString ('""' + $uninstaller + '""')
Set-ItemProperty $uninstallKey QuietUninstallString ('""' + $uninstaller + '"" /silent')
Set-ItemProperty $uninstallKey NoModify 1
Set-ItemProperty $uninstallKey NoRepair 1
Set-ItemProperty $uninstallKey EstimatedSize ([int]((Get-ChildItem $installRoot -Recurse -File | Measure-Object Length -Sum).Sum / 1KB))

if ($env:PELVOMEX_RACKSIGHT_SILENT -ne '1') { Start-Process (Join-Path $installRoot 'docs\INSTALL-IIS.md') }
";

        // EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        // This passes the multi-line script without any command-line quoting.
        var setupStartInfo = new ProcessStartInfo(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " +
            Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)))
        {
            // UseShellExecute must be false for EnvironmentVariables to reach the child. The
            // console window is hidden only in silent mode.
            UseShellExecute = false,
            CreateNoWindow = silent
        };
        setupStartInfo.EnvironmentVariables["PELVOMEX_RACKSIGHT_PAYLOAD"] = payload;
        setupStartInfo.EnvironmentVariables["PELVOMEX_RACKSIGHT_SILENT"] = silent ? "1" : "0";
        // The running executable is copied into the install folder by the script.
        setupStartInfo.EnvironmentVariables["PELVOMEX_SETUP_SOURCE"] = Assembly.GetExecutingAssembly().Location;
        setupStartInfo.EnvironmentVariables["PELVOMEX_SETUP_VERSION"] = "1.1.9";
        var setupProcess = Process.Start(setupStartInfo);
        setupProcess.WaitForExit();
        Environment.ExitCode = setupProcess.ExitCode;
        // The temp zip is removed once the script has exited, whether it succeeded or failed.
        if (File.Exists(payload)) File.Delete(payload);
    }
}
