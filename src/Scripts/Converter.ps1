param([string]$BackupPath, [string]$TripId, [string]$OutputPath)
$ErrorActionPreference = 'Stop'
$trip = @((Get-Content -LiteralPath $BackupPath -Raw -Encoding UTF8 | ConvertFrom-Json).trips | Where-Object { $_.id -eq $TripId })[0]
if (-not $trip) { throw "Trip not found in the session backup: $TripId" }
$trip | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $OutputPath -Encoding UTF8
"$($trip.id),$($trip.name),$(@($trip.points).Count)"
