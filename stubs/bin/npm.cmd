#!/bin/bash
# Stand-in for npm.cmd, the npm launcher in the Node.js folder for Windows that PatchTool's
# NodeJsCompiler runs (the web.config's NodeJs:NodeJsPath, or the Node.js archive the
# Configuration wizard carries). It hands the same arguments on to this machine's npm.
# NodeJsCompiler starts it with PATH = "<Node.js folder>;<PATH entries>;" (split and joined with
# the Windows ";", entries containing "nodejs" dropped), so this reads PATH with ";" as ":" and,
# as npm.cmd runs the node.exe beside itself, puts the folder of this machine's node first for
# npm and the scripts it runs. /bin/bash, not env: env would look bash up in that PATH.
PATH=${PATH//;/:}:/usr/local/bin:/usr/bin:/bin
npm=$(command -v npm) && node=$(command -v node) || {
    echo "npm.cmd stand-in: npm or node not found" >&2; exit 127; }
export PATH=$(dirname "$node"):$PATH
exec "$npm" "$@"
