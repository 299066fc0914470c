param([string]$OutputPath, [string]$SessionBackupPath = "$([IO.Path]::GetTempPath())session-backup.json",
    [string]$GoogleClientSecret = (Join-Path "$env:GPS_PHOTO_TAGGER_APP_DIR" 'client_secret.json'), [string]$Language = 'zh-TW', [switch]$SelfCheck)
$ErrorActionPreference = 'Stop'
function Text([string]$zhTW, [string]$en) { if ($Language -eq 'en') { $en } else { $zhTW } }
$secret = if (Test-Path -LiteralPath $GoogleClientSecret) { (Get-Content -LiteralPath $GoogleClientSecret -Raw | ConvertFrom-Json).installed }
if (-not ($secret.client_id -and $secret.client_secret -and $secret.auth_uri -and $secret.token_uri)) {
    throw (Text 'Google 用戶端密鑰檔不存在或不完整：' 'Google client secret missing or incomplete: ') + $GoogleClientSecret
}
$drive = if ($env:GPS_PHOTO_TAGGER_DRIVE_API) { $env:GPS_PHOTO_TAGGER_DRIVE_API.TrimEnd('/') } else { 'https://www.googleapis.com' }
if ($SelfCheck) { return "client_id=$($secret.client_id)", "auth_uri=$($secret.auth_uri)", "token_uri=$($secret.token_uri)", "drive_api=$drive" }

$probe = [Net.Sockets.TcpListener]::new([Net.IPAddress]::Loopback, 0)
$probe.Start(); $redirectUri = "http://127.0.0.1:$($probe.LocalEndpoint.Port)/"; $probe.Stop()
$listener = [Net.HttpListener]::new()
$listener.Prefixes.Add($redirectUri)
$listener.Start()
$state = [guid]::NewGuid().ToString('N')
[GpsPhotoTagger.BrowserLauncher]::Open("$($secret.auth_uri)?client_id=$($secret.client_id)&redirect_uri=$([uri]::EscapeDataString($redirectUri))" +
    "&response_type=code&scope=https://www.googleapis.com/auth/drive.appdata&state=$state")
$context = $listener.GetContext()
$context.Response.Close()
$query = $context.Request.QueryString
if ($query['state'] -ne $state -or -not $query['code']) { throw (Text 'Google 登入失敗。' 'Google sign-in failed.') }

$token = Invoke-RestMethod $secret.token_uri -Method Post -Body @{
    code = $query['code']; client_id = $secret.client_id; client_secret = $secret.client_secret; redirect_uri = $redirectUri; grant_type = 'authorization_code' }
$headers = @{ Authorization = "Bearer $($token.access_token)" }
$file = @((Invoke-RestMethod "$drive/drive/v3/files?spaces=appDataFolder&orderBy=modifiedTime%20desc" -Headers $headers).files)[0]
if (-not $file) { throw (Text 'Google 雲端硬碟裡沒有備份。' 'There is no backup in Google Drive.') }
Invoke-WebRequest "$drive/drive/v3/files/$($file.id)?alt=media" -Headers $headers -OutFile $SessionBackupPath -UseBasicParsing

$trips = foreach ($trip in (Get-Content -LiteralPath $SessionBackupPath -Raw -Encoding UTF8 | ConvertFrom-Json).trips) {
    $points = @($trip.points)
    $first = if ($points) { ([datetime]$points[0].time).ToUniversalTime().ToString('s') + 'Z' }
    [pscustomobject]@{ id = $trip.id; name = $trip.name; firstPointTime = "$first"; pointCount = $points.Count }
}
if ($OutputPath) { ConvertTo-Json -InputObject @($trips) | Set-Content -LiteralPath $OutputPath -Encoding UTF8 }
$trips | ForEach-Object { $_.PSObject.Properties.Value -join ',' }
