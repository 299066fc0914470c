# Stand-in for Google sign-in and Drive: serves -Folder's files, to the token it issued, at the 127.0.0.1 port it prints.
param([string]$Folder)
$probe = [Net.Sockets.TcpListener]::new([Net.IPAddress]::Loopback, 0)
$probe.Start(); $base = "http://127.0.0.1:$($probe.LocalEndpoint.Port)/"; $probe.Stop()
$listener = [Net.HttpListener]::new()
$listener.Prefixes.Add($base)
$listener.Start()
$base
$codes = @{}; $tokens = @{}
while ($context = $listener.GetContext()) {
    $request = $context.Request; $response = $context.Response; $path = $request.Url.AbsolutePath; $body = ''
    if ($path -eq '/auth') {
        $code = [guid]::NewGuid().ToString('N'); $codes[$code] = $request.QueryString['redirect_uri']
        $response.Redirect("$($request.QueryString['redirect_uri'])?code=$code&state=$($request.QueryString['state'])")
    }
    elseif ($path -eq '/token') {
        $form = [Web.HttpUtility]::ParseQueryString([IO.StreamReader]::new($request.InputStream).ReadToEnd())
        if (-not $form['code'] -or $codes[$form['code']] -ne $form['redirect_uri']) { $response.StatusCode = 400 }
        else { $token = [guid]::NewGuid().ToString('N'); $tokens["Bearer $token"] = 1; $body = "{`"access_token`":`"$token`"}" }
    }
    elseif (-not $tokens["$($request.Headers['Authorization'])"]) { $response.StatusCode = 401 }
    elseif ($request.QueryString['alt'] -eq 'media') { $body = Get-Content -Raw (Join-Path $Folder (Split-Path -Leaf $request.Url.LocalPath)) }
    else { $body = ConvertTo-Json @{ files = @(Get-ChildItem -LiteralPath $Folder | Sort-Object LastWriteTime -Descending | ForEach-Object { @{ id = $_.Name } }) } }
    $response.Close([Text.Encoding]::UTF8.GetBytes($body), $false)
}
