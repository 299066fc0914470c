param([string]$InitialFolder, [string]$VisibleSmokeFolder, [string]$ScreenshotPath, [string]$SmokeFolder, [string]$Language = 'zh-TW',
    [switch]$SelfCheck, [switch]$WindowSelfCheck)
$ErrorActionPreference = 'Stop'
function Text([string]$zhTW, [string]$en) { if ($Language -eq 'en') { $en } else { $zhTW } }
function Invoke-App([string]$mode, [string[]]$arguments) {
    $result = [GpsPhotoTagger.EmbeddedScriptBridge]::Run($mode, $arguments)
    if ($result.ExitCode) { throw $result.Error }
    $result.Output
}
if ($SelfCheck) {
    $exifTool = Join-Path "$env:GPS_PHOTO_TAGGER_APP_DIR" 'exiftool.exe'
    if (-not (Test-Path -LiteralPath $exifTool)) { $exifTool = 'exiftool' }
    return "ExifTool: $(& $exifTool -ver)", "Google: $((Invoke-App 'cloud' @('-SelfCheck', '-Language', $Language)) -join '; ')"
}

Add-Type -AssemblyName System.Windows.Forms, System.Drawing
$form = [Windows.Forms.Form]@{ Text = 'Nature Photo GPS Tracker Desktop'; ClientSize = '760, 520' }
$panel = [Windows.Forms.FlowLayoutPanel]@{ Dock = 'Top'; Height = 120 }
$list = [Windows.Forms.ListView]@{ Dock = 'Fill'; View = 'Details' }
$status = [Windows.Forms.Label]@{ Dock = 'Bottom' }
$form.Controls.AddRange(@($list, $panel, $status))
function Add-Control([string]$type, [string]$text, [int]$width = 120, [bool]$break, [string]$label) {
    if ($label) { $panel.Controls.Add([Windows.Forms.Label]@{ Text = $label }) }
    $control = New-Object "Windows.Forms.$type" -Property @{ Text = $text; Width = $width }
    $panel.Controls.Add($control)
    $panel.SetFlowBreak($control, $break)
    $control
}
$folderBox = Add-Control TextBox $InitialFolder 500 -label (Text '相片資料夾' 'Photo folder')
$folderButton = Add-Control Button (Text '瀏覽…' 'Browse…') 100 $true
$trackBox = Add-Control TextBox '' 500 -label (Text '軌跡檔' 'Track file')
$trackButton = Add-Control Button (Text '瀏覽…' 'Browse…') 100 $true
$zoneBox = Add-Control ComboBox '' 330 -label (Text '相片時區' 'Time zone')
$offsetBox = Add-Control NumericUpDown '' 90 $true (Text '相機快了（秒）' 'Camera ahead (s)')
$driveButton = Add-Control Button 'Google Drive'
$tripBox = Add-Control ComboBox '' 330 $true
$matchButton = Add-Control Button (Text '比對' 'Match')
$writeButton = Add-Control Button (Text '寫入 GPS' 'Write GPS')
$zoneBox.DropDownStyle = $tripBox.DropDownStyle = 'DropDownList'
$zoneBox.Items.AddRange([TimeZoneInfo]::GetSystemTimeZones())
$zoneBox.SelectedItem = [TimeZoneInfo]::Local
$offsetBox.Minimum = -86400; $offsetBox.Maximum = 86400
(Text '檔案' 'File'), (Text '緯度' 'Latitude'), (Text '經度' 'Longitude') | ForEach-Object { $null = $list.Columns.Add($_, 200) }

function Invoke-Helper([string[]]$switches) {
    $track = if ($trackBox.Text -match '\.gpx$') { '-Gpx' } else { '-TripPackage' }
    $rows = Invoke-App 'helper' (@('-Folder', $folderBox.Text, $track, $trackBox.Text, '-PhotoTimezone', $zoneBox.SelectedItem.Id,
        '-CameraTimeOffsetSeconds', [string]$offsetBox.Value) + $switches)
    $list.Items.Clear()
    foreach ($row in $rows) { $null = $list.Items.Add([Windows.Forms.ListViewItem]$row.Split(',')) }
}
function Invoke-Action([scriptblock]$action) {
    try { & $action; $status.Text = 'OK' } catch { $status.Text = $_.Exception.Message; $null = [Windows.Forms.MessageBox]::Show($status.Text, $form.Text, 'OK', 'Error') }
}
$folderButton.Add_Click({ $dialog = New-Object Windows.Forms.FolderBrowserDialog; if ($dialog.ShowDialog() -eq 'OK') { $folderBox.Text = $dialog.SelectedPath } })
$trackButton.Add_Click({ $dialog = New-Object Windows.Forms.OpenFileDialog; if ($dialog.ShowDialog() -eq 'OK') { $trackBox.Text = $dialog.FileName } })
$matchButton.Add_Click({ Invoke-Action { Invoke-Helper } })
$writeButton.Add_Click({ Invoke-Action { Invoke-Helper '-WriteGpsExif', '-WriteReport' } })
$backup = Join-Path ([IO.Path]::GetTempPath()) 'session-backup.json'
$driveButton.Add_Click({ Invoke-Action { $tripBox.DataSource = @(Invoke-App 'cloud' @('-SessionBackupPath', $backup, '-Language', $Language)) } })
$tripBox.Add_SelectionChangeCommitted({ Invoke-Action {
    $trackBox.Text = "$backup.trip.json"
    $null = Invoke-App 'convert' @('-BackupPath', $backup, '-TripId', $tripBox.SelectedItem.Split(',')[0], '-OutputPath', $trackBox.Text)
} })

if ($WindowSelfCheck) { return @($form.Text) + (@($panel.Controls) + $list + $status | ForEach-Object { "$($_.GetType().Name): $($_.Text)" }) }
$smokeFolder = if ($VisibleSmokeFolder) { $VisibleSmokeFolder } else { $SmokeFolder }
if (-not $smokeFolder) { $null = $form.ShowDialog(); return }
$folderBox.Text = $smokeFolder
$trackBox.Text = @(Get-ChildItem -LiteralPath $smokeFolder -Filter '*.gpx')[0].FullName
$form.Visible = [bool]$VisibleSmokeFolder
Invoke-Helper '-UsePhotoTimeFixture'
if ($ScreenshotPath) { $bitmap = New-Object Drawing.Bitmap $form.Width, $form.Height; $form.DrawToBitmap($bitmap, $form.ClientRectangle); $bitmap.Save($ScreenshotPath) }
$list.Items | ForEach-Object { ($_.SubItems | ForEach-Object Text) -join ',' }
$form.Close()
