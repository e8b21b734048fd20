#!/usr/bin/env bash
# Builds MireVio.Agent.exe and MireVio-ControlSettings.exe into out/ and the MireVio.exe launcher into out-launcher/,
# then runs the tests under Mono in Xvfb. Off Windows the launcher's runtime script runs in pwsh (the PowerShell dotnet tool).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build build/agent/MireVio.Agent.csproj -nologo -v q
dotnet build build/settings/MireVio-ControlSettings.csproj -nologo -v q
dotnet build build/launcher/MireVio.csproj -nologo -v q
dotnet build tests/MireVio.Tests.csproj -nologo -v q
command -v pwsh >/dev/null || [ -x "$HOME/.dotnet/tools/pwsh" ] || dotnet tool install --global PowerShell --version 7.6.10
export PATH="$PATH:$HOME/.dotnet/tools"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# The agent's data folder (LocalApplicationData under Mono) is a fresh one for each run.
export XDG_DATA_HOME="$(mktemp -d)"
log="$XDG_DATA_HOME/xunit.log"
status=0
xvfb-run -a mono "$runner" tests/bin/MireVio.Tests.dll -noshadow 2>&1 | tee "$log" || status=$?
awk -F'[:,] *' '/Total: /{for(i=1;i<=NF;i++){if($i~/Total$/)t=$(i+1);if($i=="Errors")e=$(i+1);if($i=="Failed")f=$(i+1);if($i=="Skipped")s=$(i+1)}}
  END{if(t=="")t=0; print t-e-f-s " passed, " f+e " failed, " s+0 " skipped"}' "$log"
exit $status
