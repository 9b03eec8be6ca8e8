# Stand-in for the install's updater, written from the agent's two calls. The update server can't
# be had here: the latest version is read from DIR/deploy/latest-release.json ({"version":"x.y.z"}),
# and an install only records itself in DIR/logs/update-install.log.
param(
    [switch]$CheckOnly,
    [switch]$InstallAvailable,
    [switch]$Quiet,
    [string]$InstallDir,
    [int]$WaitForProcessId
)

$releasePath = Join-Path $InstallDir 'deploy/latest-release.json'
try {
    $latest = [version](Get-Content -LiteralPath $releasePath -Raw -ErrorAction Stop | ConvertFrom-Json).version
} catch {
    $latest = $null
}

if ($InstallAvailable) {
    $process = Get-Process -Id $WaitForProcessId -ErrorAction SilentlyContinue
    if ($process) { $process.WaitForExit() }
    $logs = Join-Path $InstallDir 'logs'
    New-Item -ItemType Directory -Force -Path $logs | Out-Null
    Add-Content -LiteralPath (Join-Path $logs 'update-install.log') `
        -Value "$((Get-Date).ToUniversalTime().ToString('o')) installed version $latest"
    exit 0
}

try {
    $installed = [version](Get-Content -LiteralPath (Join-Path $InstallDir 'data/agent-status.json') -Raw -ErrorAction Stop |
        ConvertFrom-Json).version
} catch {
    $installed = $null
}
$ok = $null -ne $latest -and $null -ne $installed
$status = [ordered]@{
    checkedAt       = (Get-Date).ToUniversalTime().ToString('o')
    ok              = $ok
    updateAvailable = $ok -and $latest -gt $installed
    latestVersion   = if ($null -ne $latest) { $latest.ToString() } else { '' }
}
$status | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $InstallDir 'data/update-status.json') -Encoding utf8NoBOM
if ($ok) { exit 0 }
if (-not $Quiet) { [Console]::Error.WriteLine("Release file or installed version unreadable: $releasePath") }
exit 1
