# Stands in for the game's Vulkan start script: starts the Vulkan renderer's game in its own folder,
# handing the DLSS mode on, and returns.
param([string]$DlssMode = 'Off', [switch]$PresentScene)
$dist = Join-Path (Split-Path $PSScriptRoot) work-remix/build-windows-vulkan-experimental/dist
$arguments = @('-DlssMode', $DlssMode) + @(if ($PresentScene) { '-PresentScene' })
Start-Process (Join-Path $dist mcdub3remix.exe) -ArgumentList $arguments -WorkingDirectory $dist
