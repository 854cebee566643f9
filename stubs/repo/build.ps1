# Stands in for the source's game build: "build.ps1 relwithdebinfo" puts the game stand-in (game.sh)
# where the setup looks for the built game. A failed step ends with exit code 1.
param([string]$Config)
$ErrorActionPreference = 'Stop'
if ($Config -ne 'relwithdebinfo') { throw "Only the relwithdebinfo build is here." }
$out = Join-Path $PSScriptRoot 'out/build/win-amd64/RelWithDebInfo'
New-Item -ItemType Directory -Force $out | Out-Null
Copy-Item (Join-Path $PSScriptRoot 'game.sh') (Join-Path $out 'onechanbara.exe')
"Game built in $out"
