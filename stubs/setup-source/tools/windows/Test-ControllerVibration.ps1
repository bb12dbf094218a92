# Stands in for the controller test, a device: no controller is connected here, so it prints the
# rumble strength it would send, as the Controls page saved it.
$settings = Join-Path (Split-Path (Split-Path $PSScriptRoot)) work-remix/build-windows-x86_64/dist/mcdub3remix_env.txt
$strength = '100'
if (Test-Path $settings) {
    $line = Get-Content $settings | Where-Object { $_ -match '^\s*MC3_RUMBLE_STRENGTH=' } | Select-Object -First 1
    if ($line) { $strength = $line.Split('=', 2)[1].Trim() }
}
"No controller is connected here. The test would rumble at $strength%."
