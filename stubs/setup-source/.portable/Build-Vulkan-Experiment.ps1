# Stands in for the game's Vulkan build script: builds the game stand-in and lays it out as the Vulkan
# renderer, with placeholders of the DLSS libraries when -WithDLSS is given.
param([switch]$WithDLSS)
$ErrorActionPreference = 'Stop'
Set-Location (Split-Path $PSScriptRoot)
cmake -S . -B work-remix/cmake
if (-not $LASTEXITCODE) { cmake --build work-remix/cmake }
if ($LASTEXITCODE) { exit 1 }
$dist = 'work-remix/build-windows-vulkan-experimental/dist'
New-Item -ItemType Directory -Force $dist | Out-Null
Copy-Item work-remix/cmake/mcdub3remix.exe $dist -Force
foreach ($file in @('SDL2.dll') + @(if ($WithDLSS) { 'redub_dlss.dll', 'nvngx_dlss.dll' })) {
    New-Item -ItemType File -Force (Join-Path $dist $file) | Out-Null
}
"The Vulkan game is laid out in $dist."
