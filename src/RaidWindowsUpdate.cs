/*
 * Installs a downloaded update archive on Windows. It writes an embedded PowerShell script beside
 * the archive, starts it with the game's install folder and process id, then quits the game. The
 * script extracts into a temporary staging folder, waits for the game to exit, copies the files
 * over the install and relaunches the game.
 */
using System; using System.Diagnostics; using System.IO; using UnityEngine;
namespace Gluttony.Raid { public static class RaidWindowsUpdate {
/// <summary>
/// Rejects entries and copies that resolve outside the staging or install folder, and stops once
/// declared entry sizes add up past 2 GiB. It requires GluttonyRaid.exe in both folders. Any
/// failure writes the error beside the archive and shows a message box instead of relaunching.
/// </summary>
public const string Script = @"
param([string]$Archive,[string]$Target,[int]$GamePid)
$ErrorActionPreference='Stop'
try {
  Add-Type -AssemblyName System.IO.Compression.FileSystem
  $root=[IO.Path]::GetFullPath($Target).TrimEnd('\')+'\'
  if($root -eq [IO.Path]::GetPathRoot($root)){throw 'Invalid installation path'}
  if(!(Test-Path -LiteralPath (Join-Path $root 'GluttonyRaid.exe'))){throw 'Game executable missing'}
  $stage=Join-Path ([IO.Path]::GetTempPath()) ('BlackRainUpdate-'+[Guid]::NewGuid().ToString('N'))
  [IO.Directory]::CreateDirectory($stage)|Out-Null
  $stageRoot=[IO.Path]::GetFullPath($stage)+'\'
  $zip=[IO.Compression.ZipFile]::OpenRead($Archive)
  try {
    $total=0L
    foreach($entry in $zip.Entries){
      $path=[IO.Path]::GetFullPath((Join-Path $stageRoot $entry.FullName))
      if(!$path.StartsWith($stageRoot,[StringComparison]::OrdinalIgnoreCase)){throw 'Invalid archive path'}
      $total+=$entry.Length
      if($total -gt 2147483648){throw 'Archive too large'}
      if($entry.Name){
        [IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($path))|Out-Null
        [IO.Compression.ZipFileExtensions]::ExtractToFile($entry,$path,$true)
      }
    }
  }finally{$zip.Dispose()}
  if(!(Test-Path -LiteralPath (Join-Path $stage 'GluttonyRaid.exe'))){throw 'Incomplete update'}
  $game=Get-Process -Id $GamePid -ErrorAction SilentlyContinue
  if($game){$game.WaitForExit()}
  Get-ChildItem -LiteralPath $stage -File -Recurse | ForEach-Object {
    $relative=$_.FullName.Substring($stageRoot.Length)
    $destination=[IO.Path]::GetFullPath((Join-Path $root $relative))
    if(!$destination.StartsWith($root,[StringComparison]::OrdinalIgnoreCase)){throw 'Invalid target'}
    [IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($destination))|Out-Null
    Copy-Item -LiteralPath $_.FullName -Destination $destination -Force
  }
  Start-Process -FilePath (Join-Path $root 'GluttonyRaid.exe') -WorkingDirectory $root
}catch{
  $_|Out-File -LiteralPath ($Archive+'.install-error.txt')
  Add-Type -AssemblyName PresentationFramework
  [System.Windows.MessageBox]::Show('Update failed. Restart the game or download it again.','Black Rain')|Out-Null
}
";
/// <summary>
/// The target is the folder above Application.dataPath. The game quits right after starting the
/// script, and the script waits on the passed process id before overwriting files.
/// </summary>
public static void Install(string archive) { if (Application.platform != RuntimePlatform.WindowsPlayer) throw new PlatformNotSupportedException(); string script=Path.Combine(Path.GetDirectoryName(archive),"install.ps1"); File.WriteAllText(script,Script); Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File "+Quote(script)+" -Archive "+Quote(archive)+" -Target "+Quote(Path.GetDirectoryName(Application.dataPath))+" -GamePid "+Process.GetCurrentProcess().Id){ UseShellExecute=false, CreateNoWindow=true }); Application.Quit(); }
/// <summary>
/// Wraps a value in double quotes so paths containing spaces reach PowerShell as single arguments.
/// </summary>
static string Quote(string value){ return "\"" + value + "\""; } } }
