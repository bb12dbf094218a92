# Stands in for the game's launcher build script: with -ShortcutsOnly, as the launcher calls it, it
# writes the command file that reopens the launcher and prints its path.
param([switch]$ShortcutsOnly)
$shortcut = Join-Path (Split-Path $PSScriptRoot) 'Open ReDUB Launcher.cmd'
Set-Content $shortcut "@echo off`r`nstart `"`" `"%~dp0Launcher.exe`" --launcher"
"Shortcut written: $shortcut"
