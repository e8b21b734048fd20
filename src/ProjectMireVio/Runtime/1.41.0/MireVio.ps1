# Project MireVio runtime: records each start in Logs under the data root the launcher chose.
$logs = Join-Path $env:MIREVIO_DATA_ROOT 'Logs'
New-Item -ItemType Directory -Force -Path $logs | Out-Null
$start = '{0:o} version={1} mode={2} install={3}' -f (Get-Date), $env:MIREVIO_VERSION, $env:MIREVIO_DEPLOYMENT_MODE, $env:MIREVIO_INSTALL_ROOT
Add-Content -Path (Join-Path $logs 'starts.log') -Value $start
