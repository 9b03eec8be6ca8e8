# Stand-in for the install's sync runner, written from the agent's call. The remote it pushes to
# can't be had here: it only reads the credential file, exits 0 when that holds a JSON object and
# 1 otherwise.
param(
    [string]$ProjectRoot,
    [string]$CredentialPath,
    [switch]$Quiet
)

try {
    $credential = Get-Content -LiteralPath $CredentialPath -Raw | ConvertFrom-Json -AsHashtable
} catch {
    $credential = $null
}
if ($credential -is [System.Collections.IDictionary]) {
    exit 0
}
if (-not $Quiet) {
    [Console]::Error.WriteLine("Credential file is not a JSON object: $CredentialPath")
}
exit 1
