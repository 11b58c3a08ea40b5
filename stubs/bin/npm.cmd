#!/usr/bin/env bash
# Stand-in for npm.cmd, the npm launcher in the Node.js folder for Windows that PatchTool's
# NodeJsCompiler runs (the web.config's NodeJs:NodeJsPath, or the Node.js archive the
# Configuration wizard carries). It hands the same arguments on to this machine's npm.
npm=$(PATH=$(printf %s "$PATH" | tr ';' ':'):/usr/local/bin:/usr/bin command -v npm) || {
    echo "npm.cmd stand-in: npm not found" >&2; exit 127; }
exec "$npm" "$@"
