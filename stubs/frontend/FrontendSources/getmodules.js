// Stand-in for the `getmodules` step of the site's modern UI sources (FrontendSources/package.json),
// which PatchTool's fallback UI build runs once before the tenant builds. It lists the screen
// modules (the folders of screen/src) into screen/modules.json, which screen/build.js requires.
const fs = require("fs");
const path = require("path");

const src = path.join(__dirname, "screen", "src");
const modules = fs.readdirSync(src, { withFileTypes: true }).filter(e => e.isDirectory()).map(e => e.name).sort();
fs.writeFileSync(path.join(__dirname, "screen", "modules.json"), JSON.stringify(modules, null, 2));
console.log(`getmodules: ${modules.length} module(s): ${modules.join(", ")}`);
