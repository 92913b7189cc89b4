#!/usr/bin/env bash
# Starts Lua Mechanic here with its stand-ins: builds, copies the game stand-in (stubs/game) to a
# temporary folder so that the checkout stays as it is, starts the AI stand-in (stubs/AiStandIn)
# with Claude pointed at it, and stops the stand-in when the program closes. It writes no
# settings: the terms are agreed in their window, and the game folder is chosen with "Pick it myself".
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -c Release -v quiet
dotnet build stubs/AiStandIn -c Release -v quiet
game="$(mktemp -d)/game"
cp -r stubs/game "$game"
dotnet stubs/AiStandIn/bin/Release/net10.0/AiStandIn.dll --minutes 240 > "$(dirname "$game")/ai-stand-in.log" 2>&1 &
standin=$!
trap 'kill $standin 2>/dev/null || true' EXIT
export ANTHROPIC_BASE_URL=http://localhost:11434
echo "The game folder to choose with \"Pick it myself\": $game/_forever_"
MONO_IOMAP=all mono src/bin/Release/net48/LuaMechanic.exe
