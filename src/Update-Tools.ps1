# Downloads the Windows builds of the tools into the tools folder beside this source folder:
# yt-dlp.exe, and unless -EngineOnly also ffmpeg.exe, ffprobe.exe and deno.exe out of their zips.
# POCKET_RELEASE_BASE, when set, replaces the release host with another laid out the same way.
param([switch]$EngineOnly)
$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
$base = if ($env:POCKET_RELEASE_BASE) { $env:POCKET_RELEASE_BASE } else { 'https://github.com' }
$tools = Join-Path (Split-Path $PSScriptRoot -Parent) 'tools'
New-Item -ItemType Directory -Force -Path $tools | Out-Null
$failed = $false
function Get-Tool([string]$path, [string[]]$names) {
    try {
        if (-not $path.EndsWith('.zip')) { Invoke-WebRequest "$base/$path" -OutFile (Join-Path $tools $names[0]) -UseBasicParsing }
        else {
            $temp = Join-Path ([IO.Path]::GetTempPath()) ([Guid]::NewGuid().ToString('N'))
            Invoke-WebRequest "$base/$path" -OutFile "$temp.zip" -UseBasicParsing; Expand-Archive "$temp.zip" $temp
            foreach ($name in $names) { Copy-Item (Get-ChildItem $temp -Recurse -Filter $name)[0].FullName $tools -Force }
            Remove-Item "$temp.zip", $temp -Recurse -Force
        }
        foreach ($name in $names) { "$name を取得しました。" }
    } catch { "$($names -join '、') を取得できませんでした：$_"; $script:failed = $true }
}
Get-Tool 'yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe' 'yt-dlp.exe'
if (-not $EngineOnly) {
    Get-Tool 'BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip' 'ffmpeg.exe', 'ffprobe.exe'
    Get-Tool 'denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip' 'deno.exe'
}
if ($failed) { exit 1 }
