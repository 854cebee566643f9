# Stands in for the source's SDK build: puts the SDK stand-in (sdk.sh) where the setup looks for the
# SDK, under tools in the folder above this one. A failed step ends with exit code 1.
$ErrorActionPreference = 'Stop'
$bin = Join-Path (Split-Path $PSScriptRoot) 'tools/rexglue-src/out/install/win-amd64/bin'
New-Item -ItemType Directory -Force $bin | Out-Null
Copy-Item (Join-Path $PSScriptRoot 'sdk.sh') (Join-Path $bin 'rexglue.exe')
"SDK built in $bin"
