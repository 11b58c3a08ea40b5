#!/usr/bin/env bash
# Stand-in for the vendor's patch build: lays out one patch folder for stubs/PatchServer
# (PATCHDIR/patch.json, PATCHDIR/files/<inner archive content>, PATCHDIR/symbols/<symbols zip content>).
#
# usage: make-patch.sh PATCHDIR DISPLAYVERSION [options] SRC=REL...
#   DISPLAYVERSION   e.g. 26.200.0001-2 (the PX.Data file version, "-", the patch number)
#   SRC=REL          copies file SRC to files/REL (REL relative to the site, with "/").
#                    sql/patch.sql (+ sql/rollback.sql) sets HasDatabasePatch; cs/… or xml/… sets
#                    HasSourceFiles; every REL outside sql/, BaseFiles/, cs/, xml/ goes into Files.
#   --compatible V   CompatibleVersion (default: DISPLAYVERSION before "-")
#   --number N       PatchNumber (default: DISPLAYVERSION after "-")
#   --archive NAME   ArchiveName of the inner zip (default: files.zip)
#   --checksum X     CheckSum (default: empty; the server then uses the SHA-512 of the inner zip)
#   --base SITE      OldChecksum of each file = SHA-512 of SITE/REL where that exists, so the server
#                    answers 409 to a download whose site copies match no known version
#   --unchanged REL  HasChangedSinceLastPatch=false for REL (repeatable)
#   --symbol FILE    copies FILE into symbols/ (repeatable)
set -euo pipefail
[ $# -ge 2 ] || { sed -n '5,17p' "$0"; exit 2; }
dir=$1 display=$2; shift 2
compatible=${display%%-*} number=${display#*-} archive=files.zip checksum="" base="" unchanged=" " specs=()
while [ $# -gt 0 ]; do
    case $1 in
        --compatible) compatible=$2; shift 2 ;;
        --number) number=$2; shift 2 ;;
        --archive) archive=$2; shift 2 ;;
        --checksum) checksum=$2; shift 2 ;;
        --base) base=$2; shift 2 ;;
        --unchanged) unchanged+="$2 "; shift 2 ;;
        --symbol) mkdir -p "$dir/symbols"; cp "$2" "$dir/symbols/"; shift 2 ;;
        *=*) specs+=("$1"); shift ;;
        *) echo "make-patch.sh: unexpected argument $1" >&2; exit 2 ;;
    esac
done

mkdir -p "$dir/files"
db=false sources=false files='[]'
for spec in "${specs[@]}"; do
    src=${spec%%=*} rel=${spec#*=}
    mkdir -p "$(dirname "$dir/files/$rel")"
    cp "$src" "$dir/files/$rel"
    case $rel in
        sql/patch.sql) db=true ;;
        cs/*|xml/*) sources=true ;;
    esac
    case $rel in sql/*|BaseFiles/*|cs/*|xml/*) continue ;; esac
    changed=true; [[ $unchanged == *" $rel "* ]] && changed=false
    old=""; [ -n "$base" ] && [ -f "$base/$rel" ] && old=$(sha512sum "$base/$rel" | cut -d' ' -f1 | tr a-f A-F)
    files=$(jq -c --arg n "$(basename "$rel")" --arg r "$rel" --argjson c "$changed" --arg o "$old" \
        '. + [{Name:$n, RelativePath:$r, HasChangedSinceLastPatch:$c} + (if $o == "" then {} else {OldChecksum:$o} end)]' <<<"$files")
done

jq -n --arg dv "$display" --arg cv "$compatible" --arg pn "$number" --arg an "$archive" --arg cs "$checksum" \
    --argjson db "$db" --argjson src "$sources" --argjson files "$files" \
    '{DisplayVersion:$dv, CompatibleVersion:$cv, PatchNumber:$pn, ArchiveName:$an, CheckSum:$cs,
      HasDatabasePatch:$db, HasSourceFiles:$src, Active:true, Files:$files}' > "$dir/patch.json"
echo "make-patch.sh: $dir/patch.json ($display, ${#specs[@]} file(s))"
