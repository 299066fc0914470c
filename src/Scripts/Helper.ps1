param([string]$TripPackage, [string]$Gpx, [string]$Folder, [string]$PhotoTimezone, [double]$CameraTimeOffsetSeconds, [string]$ExifToolPath,
    [string]$GeneratedAtUnix, [switch]$UsePhotoTimeFixture, [switch]$WriteReport, [switch]$WriteGpsExif)
$ErrorActionPreference = 'Stop'
$invariant = [cultureinfo]::InvariantCulture
if (-not (Test-Path -LiteralPath $Folder -PathType Container)) { throw "Photo folder not found: $Folder" }
if (-not (Test-Path -LiteralPath "$Gpx$TripPackage" -PathType Leaf)) { throw "Track file not found: $Gpx$TripPackage" }
if (-not $ExifToolPath) { $ExifToolPath = Join-Path "$env:GPS_PHOTO_TAGGER_APP_DIR" 'exiftool.exe' }
if (-not (Test-Path -LiteralPath $ExifToolPath)) { $ExifToolPath = 'exiftool' }
$zone = if ($PhotoTimezone) { [TimeZoneInfo]::FindSystemTimeZoneById($PhotoTimezone) } else { [TimeZoneInfo]::Local }
$points = if ($Gpx) { ([xml](Get-Content -LiteralPath $Gpx -Raw)).GetElementsByTagName('trkpt') } else { (Get-Content -LiteralPath $TripPackage -Raw -Encoding UTF8 | ConvertFrom-Json).points }
$track = @($points | ForEach-Object { @{ Time = ([datetime]$_.time).ToUniversalTime(); Lat = [double]$_.lat; Lon = [double]$_.lon } } | Sort-Object { $_.Time })
$lines = if ($UsePhotoTimeFixture) { Get-Content -LiteralPath "$Folder/photo-times.csv" -Encoding UTF8 }
         else { & $ExifToolPath -q -q -d '%Y-%m-%d %H:%M:%S' -p '$FileName,$DateTimeOriginal' $Folder }
$times = @{}
foreach ($line in $lines) {
    $name, $text = $line.Split(',')
    $local = [datetime]0
    if ([datetime]::TryParseExact("$text".Trim(), 'yyyy-MM-dd HH:mm:ss', $invariant, 'None', [ref]$local)) {
        $times[$name] = [TimeZoneInfo]::ConvertTimeToUtc($local.AddSeconds(-$CameraTimeOffsetSeconds), $zone)
    }
}

$report = @()
foreach ($photo in Get-ChildItem -LiteralPath $Folder -File | Where-Object { $_.Extension -match '^\.jpe?g$' } | Sort-Object Name) {
    $time = $times[$photo.Name]; $lat = $lon = ''
    for ($i = 1; $time -and $i -lt $track.Count; $i++) {
        $a = $track[$i - 1]; $b = $track[$i]
        if ($time -ge $a.Time -and $time -le $b.Time) {
            $ratio = ($time - $a.Time).TotalSeconds / [Math]::Max(1, ($b.Time - $a.Time).TotalSeconds)
            $lat = ($a.Lat + ($b.Lat - $a.Lat) * $ratio).ToString('F6', $invariant)
            $lon = ($a.Lon + ($b.Lon - $a.Lon) * $ratio).ToString('F6', $invariant)
            break
        }
    }
    if ($WriteGpsExif -and $lat) {
        & $ExifToolPath -q -q -overwrite_original "-GPSLatitude=$lat" "-GPSLatitudeRef=$lat" "-GPSLongitude=$lon" "-GPSLongitudeRef=$lon" $photo.FullName
        if ($LASTEXITCODE) { throw "ExifTool could not write GPS to $($photo.Name)" }
    }
    $report += "$($photo.Name),$(if ($time) { $time.ToString('s') + 'Z' }),$lat,$lon"
    "$($photo.Name),$lat,$lon"
}
if ($WriteReport) {
    $generated = if ($GeneratedAtUnix) { [DateTimeOffset]::FromUnixTimeSeconds($GeneratedAtUnix).UtcDateTime } else { [datetime]::UtcNow }
    Set-Content -LiteralPath "$Folder/gps-report.csv" -Encoding UTF8 -Value (@("# generated $($generated.ToString('s'))Z", 'file,photo_time_utc,latitude,longitude') + $report)
}
