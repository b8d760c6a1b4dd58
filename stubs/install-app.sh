#!/usr/bin/env bash
# STAND-IN for the Toolbox launcher's install step: builds the stand-in app (stubs/toolbox-app) and
# writes the entry for <id> into installed.json, in the folder AgentPaths reads
# ($XDG_DATA_HOME/Toolbox, else ~/.local/share/Toolbox), so that --autostart can launch it.
#
#   stubs/install-app.sh <id>
set -euo pipefail
id=${1:?usage: install-app.sh <id>}
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/toolbox-app/toolbox-app.csproj" -nologo -v q >&2
base=${XDG_DATA_HOME:-$HOME/.local/share}/Toolbox
mkdir -p "$base"
python3 - "$base/installed.json" "$id" "$here/toolbox-app/bin/Debug/net10.0" <<'PY'
import json, os, sys
path, tool, folder = sys.argv[1:]
registry = json.load(open(path)) if os.path.exists(path) else {}
registry.setdefault("tools", {})[tool] = {"id": tool, "version": "1.0.0", "path": folder, "exe": "toolbox-app", "args": ["--tool", tool]}
json.dump(registry, open(path, "w"), indent=2)
PY
echo "installed $id in $base/installed.json"
