# Stands in for the game's build script. Doctor lists the prerequisites it can see; Build and Rebuild
# import the disc files, build the game stand-in with CMake and lay out the OpenGL renderer's folder.
param([ValidateSet('Doctor', 'Build', 'Rebuild')][string]$Mode = 'Doctor', [string]$Disc)
$ErrorActionPreference = 'Stop'
Set-Location (Split-Path $PSScriptRoot)
New-Item -ItemType Directory -Force work-remix/logs | Out-Null
$log = "work-remix/logs/build-$($Mode.ToLowerInvariant()).log"
Set-Content $log "$Mode $(Get-Date -Format s)"
function Say([string]$text) { $text | Tee-Object -FilePath $log -Append }

if ($Mode -eq 'Doctor') {
    Say "PowerShell: $($PSVersionTable.PSVersion)"
    foreach ($tool in 'cmake', 'cc') { Say "${tool}: $(if (Get-Command $tool -ErrorAction Ignore) { 'found' } else { 'missing' })" }
    Say "Disc files imported: $(Test-Path game-remix/default.xbe)"
    foreach ($build in 'build-windows-x86_64', 'build-windows-vulkan-experimental') {
        Say "${build}: $(if (Test-Path work-remix/$build/dist/mcdub3remix.exe) { 'built' } else { 'not built' })"
    }
    exit 0
}
if ($Disc) {
    if (Test-Path $Disc -PathType Leaf) { Say "$Disc is a disc image, which this stand-in can't unpack: choose its extracted folder."; exit 1 }
    New-Item -ItemType Directory -Force game-remix | Out-Null
    Copy-Item (Join-Path $Disc '*') game-remix -Recurse -Force
    Say "Imported the disc files from $Disc."
}
if (-not (Test-Path game-remix/default.xbe)) { Say 'No disc files are imported: choose an extracted folder with default.xbe.'; exit 1 }
if ($Mode -eq 'Rebuild') { Remove-Item work-remix/cmake -Recurse -Force -ErrorAction Ignore }
cmake -S . -B work-remix/cmake 2>&1 | ForEach-Object { Say "$_" }
if (-not $LASTEXITCODE) { cmake --build work-remix/cmake 2>&1 | ForEach-Object { Say "$_" } }
if ($LASTEXITCODE) { Say 'The game build failed.'; exit 1 }
$dist = 'work-remix/build-windows-x86_64/dist'
New-Item -ItemType Directory -Force $dist | Out-Null
Copy-Item work-remix/cmake/mcdub3remix.exe $dist -Force
New-Item -ItemType File -Force $dist/SDL2.dll | Out-Null
if (-not (Test-Path $dist/mcdub3remix_env.txt)) { New-Item -ItemType File $dist/mcdub3remix_env.txt | Out-Null }
Say "The game is laid out in $dist."
