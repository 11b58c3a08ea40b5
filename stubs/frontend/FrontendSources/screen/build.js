// Stand-in for the tenant build of the site's modern UI screens (FrontendSources/screen, `npm run
// build --- --env "tenant=T" screenIds="S1,S2"`, which npm hands on as: --env tenant=T
// screenIds=S1,S2). For each screen it bundles the tenant's sources of
// src/customizationScreens/T/screens/<first two letters>/<screen>/ into
// ../../Scripts/Screens/T/<screen>.bundle.js, each file under a comment with its customization
// level from src/customizationScreens/T/Levels/levels.json (which PatchTool writes before the
// build). It needs modules.json from `npm run getmodules`.
const fs = require("fs");
const path = require("path");

const env = Object.fromEntries(process.argv.slice(2).filter(a => a.includes("=")).map(a => a.split(/=(.*)/s).slice(0, 2)));
const fail = message => { console.error(`build: ${message}`); process.exit(1); };
if (!env.tenant || !env.screenIds) fail("tenant=… and screenIds=… are required");
if (!fs.existsSync(path.join(__dirname, "modules.json"))) fail("modules.json is missing: run `npm run getmodules` first");

const tenantDir = path.join(__dirname, "src", "customizationScreens", env.tenant);
const levelsFile = path.join(tenantDir, "Levels", "levels.json");
if (!fs.existsSync(levelsFile)) fail(`${levelsFile} is missing`);
const levels = JSON.parse(fs.readFileSync(levelsFile, "utf8"));
const outDir = path.join(__dirname, "..", "..", "Scripts", "Screens", env.tenant);
fs.mkdirSync(outDir, { recursive: true });

const files = dir => fs.readdirSync(dir, { withFileTypes: true })
    .flatMap(e => e.isDirectory() ? files(path.join(dir, e.name)) : [path.join(dir, e.name)]).sort();
for (const screen of env.screenIds.split(",")) {
    const screenDir = path.join(tenantDir, "screens", screen.slice(0, 2), screen);
    if (!fs.existsSync(screenDir)) fail(`no sources for screen ${screen} of tenant ${env.tenant}`);
    const bundle = files(screenDir).map(f => {
        const rel = path.relative(tenantDir, f).split(path.sep).join("/");
        return `// ${rel} (level ${levels[rel] ?? 0})\n${fs.readFileSync(f, "utf8")}`;
    }).join("\n");
    fs.writeFileSync(path.join(outDir, `${screen}.bundle.js`), bundle);
    console.log(`build: ${env.tenant}/${screen}.bundle.js`);
}
