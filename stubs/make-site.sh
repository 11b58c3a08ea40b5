#!/usr/bin/env bash
# Stand-in for an installed site of the web ERP, as PatchTool reads it: SITE/web.config (appSettings
# BackupFolder, Version, NodeJs:*; px.core pxdatabase provider; connectionStrings) and
# SITE/Bin/PX.Data.dll built from stubs/PxData (file version + the patch server's public key as the
# embedded resource PX.Data.Resources.public.pem), optionally SITE/Bin/patch.json and PX.Data.pdb, the
# modern UI sources and npm projects of stubs/frontend, and the customization engine's
# Bin/PX.Web.Customization.dll (stubs/PxWebCustomization) and Bin/PX.CommandLine.exe (stubs/PxCommandLine).
#
# usage: make-site.sh SITE --dbms mysql|pgsql|mssql --conn CONNECTIONSTRING (--key FILE | --public-key FILE) [options]
#   --key FILE         the PatchServer's --key (created if missing); its public half is embedded
#   --public-key FILE  an RSA CSP public-key blob to embed instead
#   --version V        PX.Data file version and web.config Version (default 26.200.0001)
#   --backup DIR       BackupFolder (default SITE.backup, created)
#   --node DIR         NodeJs:NodeJsPath (default empty: npm.cmd is looked up on PATH)
#   --patch-json FILE  copied to Bin/patch.json (the installed patch's meta file)
#   --pdb              also copies PX.Data.pdb to Bin (turns on the symbols download)
#   --frontend         copies stubs/frontend (FrontendSources, App_Data/HtmlMerger, App_Data/TsGeneration)
#   --engine           installs Bin/PX.Web.Customization.dll and Bin/PX.CommandLine.exe
#   --npm-cache DIR    NodeJs:NpmCachePath (default empty: npm's own)
#   --npm-registry URL NodeJs:NpmRegistry (default empty: npm's own)
set -euo pipefail
[ $# -ge 1 ] || { sed -n '9,20p' "$0"; exit 2; }
stubs=$(cd "$(dirname "$0")" && pwd)
site=$1; shift
dbms="" conn="" key="" pub="" version=26.200.0001 backup="" node="" patchjson="" pdb=false frontend=false engine=false npmcache="" npmregistry=""
while [ $# -gt 0 ]; do
    case $1 in
        --dbms) dbms=$2; shift 2 ;;
        --conn) conn=$2; shift 2 ;;
        --key) key=$2; shift 2 ;;
        --public-key) pub=$2; shift 2 ;;
        --version) version=$2; shift 2 ;;
        --backup) backup=$2; shift 2 ;;
        --node) node=$2; shift 2 ;;
        --patch-json) patchjson=$2; shift 2 ;;
        --pdb) pdb=true; shift ;;
        --frontend) frontend=true; shift ;;
        --engine) engine=true; shift ;;
        --npm-cache) npmcache=$2; shift 2 ;;
        --npm-registry) npmregistry=$2; shift 2 ;;
        *) echo "make-site.sh: unexpected argument $1" >&2; exit 2 ;;
    esac
done
case $dbms in
    mysql) provider="PX.MySql.MySqlDatabaseProvider, PX.MySql" client=MySql.Data.MySqlClient ;;
    pgsql) provider="PX.PgSql.PgSqlDatabaseProvider, PX.PgSql" client=Npgsql ;;
    mssql) provider="PX.Data.PXSqlDatabaseProvider, PX.Data" client=System.Data.SqlClient ;;
    *) echo "make-site.sh: --dbms must be mysql, pgsql or mssql" >&2; exit 2 ;;
esac
[ -n "$conn" ] || { echo "make-site.sh: --conn is required" >&2; exit 2; }
mkdir -p "$site/Bin" "$site/App_Data"
site=$(cd "$site" && pwd)
backup=${backup:-$site.backup}
mkdir -p "$backup"
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT

if [ -z "$pub" ]; then
    [ -n "$key" ] || { echo "make-site.sh: give --key or --public-key" >&2; exit 2; }
    pub=$tmp/public.blob
    dotnet run --project "$stubs/PatchServer" -c Release -- --key "$key" --public-key-out "$pub" >/dev/null
fi
dotnet build "$stubs/PxData" -c Release -o "$tmp/out" -nologo -v q \
    -p:PxDataVersion="$version" -p:PublicKeyFile="$(cd "$(dirname "$pub")" && pwd)/$(basename "$pub")" >/dev/null
cp "$tmp/out/PX.Data.dll" "$site/Bin/"
$pdb && cp "$tmp/out/PX.Data.pdb" "$site/Bin/"
[ -z "$patchjson" ] || cp "$patchjson" "$site/Bin/patch.json"
$frontend && cp -R "$stubs/frontend/." "$site/"
if $engine; then
    dotnet build "$stubs/PxWebCustomization" -c Release -o "$tmp/engine" -nologo -v q >/dev/null
    cp "$tmp/engine/PX.Web.Customization.dll" "$site/Bin/"
    install -m 755 "$stubs/PxCommandLine/PX.CommandLine.exe" "$site/Bin/"
fi

shopt -u patsub_replacement 2>/dev/null || true  # bash 5.2: "&" in a replacement is literal
xml() { local s=${1//&/&amp;}; s=${s//</&lt;}; s=${s//>/&gt;}; s=${s//\"/&quot;}; printf %s "$s"; }
cat > "$site/web.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="Version" value="$(xml "$version")" />
    <add key="BackupFolder" value="$(xml "$backup")" />
    <add key="NodeJs:NodeJsPath" value="$(xml "$node")" />
    <add key="NodeJs:NpmCachePath" value="$(xml "$npmcache")" />
    <add key="NodeJs:NpmRegistry" value="$(xml "$npmregistry")" />
    <add key="NodeJs:NodeTempPath" value="" />
  </appSettings>
  <connectionStrings>
    <add name="ProjectX" connectionString="$(xml "$conn")" providerName="$client" />
  </connectionStrings>
  <px.core>
    <pxdatabase defaultProvider="PXSqlDatabaseProvider">
      <providers>
        <add name="PXSqlDatabaseProvider" type="$provider" connectionStringName="ProjectX" secureCompanyID="false" companyID="" />
      </providers>
    </pxdatabase>
  </px.core>
</configuration>
XML
echo "make-site.sh: $site ($dbms, PX.Data $version, backups in $backup)"
