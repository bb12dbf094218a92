# Stands in for the game's launcher build script: it only writes the shortcuts, here the command file
# that reopens the launcher, and prints its path.
param([switch]$ShortcutsOnly)
if (-not $ShortcutsOnly) { 'This stand-in only writes the shortcuts: use -ShortcutsOnly.'; exit 1 }
$shortcut = Join-Path (Split-Path $PSScriptRoot) 'Open ReDUB Launcher.cmd'
Set-Content $shortcut "@echo off`r`nstart `"`" `"%~dp0Launcher.exe`" --launcher"
"Shortcut written: $shortcut"
