// Stand-in for Castellan's installer, src/cli.ts (a host program: Castellan itself isn't rebuilt here).
// Plain JavaScript, so that Node runs it under its .ts name. Manor's setup runs it as
//   node.exe <stage>/src/cli.ts install [manor] [ids...] [--from zip]...
//     [--developer-options on|off] [--name N] [--use U] [--pace P] [--import-from X [--import-name Y]]
//     [--rehire-later] [--local-ai] [--no-browser] [--force] [--dry-run]
// (SetupPlan.InstallerArgs). It installs Castellan from the release it was unpacked from into
// <home>/app, and each staff member from its --from zip into <profile>/.<id>/app, with the folders
// that Manor's Places names: USERPROFILE, MANOR_HOME (default <profile>/.manor). It seeds
// settings.json, and registers and starts each one's sign-in task through schtasks.exe, Castellan's
// page (src/page.js) among them. With --dry-run it only says what it would do.
"use strict";
const fs = require("fs");
const os = require("os");
const path = require("path");
const zlib = require("zlib");
const { spawnSync } = require("child_process");

const stage = path.dirname(__dirname);
const profile = process.env.USERPROFILE || os.homedir();
const home = process.env.MANOR_HOME ? path.resolve(process.env.MANOR_HOME) : path.join(profile, ".manor");
const defaultPort = 18585;

function readJson(file) {
  try { return JSON.parse(fs.readFileSync(file, "utf8").replace(/^\uFEFF/, "")); } catch { return null; }
}

// The account's name as Manor's TaskNames.Account forms it, for the tasks' folder.
function account() {
  const name = path.basename(profile.replace(/[\\/]+$/, "")) || os.userInfo().username || "user";
  return name.replace(/[\\/:*?"<>|]/g, "_");
}

// The entries of a zip file, unpacked into a folder (stored and deflated entries, as zips are made).
function unzip(file, into) {
  const zip = fs.readFileSync(file);
  let end = zip.length - 22;
  while (end >= 0 && zip.readUInt32LE(end) !== 0x06054b50) end--;
  if (end < 0) throw new Error(`${file} isn't a zip`);
  let at = zip.readUInt32LE(end + 16);
  for (let n = zip.readUInt16LE(end + 10); n > 0; n--) {
    if (zip.readUInt32LE(at) !== 0x02014b50) throw new Error(`${file}: its directory is damaged`);
    const method = zip.readUInt16LE(at + 10), size = zip.readUInt32LE(at + 20);
    const nameLength = zip.readUInt16LE(at + 28), extra = zip.readUInt16LE(at + 30), comment = zip.readUInt16LE(at + 32);
    const local = zip.readUInt32LE(at + 42);
    const name = zip.toString("utf8", at + 46, at + 46 + nameLength).replace(/\\/g, "/");
    at += 46 + nameLength + extra + comment;
    const target = path.resolve(into, name);
    if (!target.startsWith(path.resolve(into) + path.sep)) throw new Error(`${file}: ${name} points outside the folder`);
    if (name.endsWith("/")) { fs.mkdirSync(target, { recursive: true }); continue; }
    const start = local + 30 + zip.readUInt16LE(local + 26) + zip.readUInt16LE(local + 28);
    const data = zip.subarray(start, start + size);
    if (method !== 0 && method !== 8) throw new Error(`${file}: ${name} is packed in a way this can't read (${method})`);
    fs.mkdirSync(path.dirname(target), { recursive: true });
    fs.writeFileSync(target, method === 8 ? zlib.inflateRawSync(data) : data);
  }
}

function readArgs(argv) {
  const a = { ids: [], from: [], dry: false, force: false };
  const valued = { "--from": "from", "--developer-options": "developer", "--name": "name", "--use": "use",
    "--pace": "pace", "--import-from": "importFrom", "--import-name": "importName" };
  for (let i = 0; i < argv.length; i++) {
    const arg = argv[i];
    if (valued[arg]) {
      if (i + 1 >= argv.length) throw new Error(`${arg} needs a value`);
      if (arg === "--from") a.from.push(argv[++i]); else a[valued[arg]] = argv[++i];
    } else if (arg === "--dry-run") a.dry = true;
    else if (arg === "--force") a.force = true;
    else if (["--local-ai", "--no-browser", "--rehire-later"].includes(arg)) a[arg.slice(2)] = true;
    else if (arg.startsWith("-")) throw new Error(`unknown option ${arg}`);
    else a.ids.push(arg);
  }
  if (a.developer && !["on", "off"].includes(a.developer)) throw new Error("--developer-options takes on or off");
  return a;
}

// Registers the sign-in task that runs a program on the Node this installer runs on (the setup's
// <home>/node/node.exe, which here hands on to this machine's node), and starts it.
function task(name, script, args, dry) {
  const node = process.execPath;
  const command = [node, script, ...args].map((w) => `"${w}"`).join(" ");
  const tn = `\\${name} (${account()})\\Home page`;
  if (dry) { console.log(`Would register ${tn} to run ${command} at sign-in, and start it.`); return true; }
  for (const ask of [["/Create", "/TN", tn, "/SC", "ONLOGON", "/TR", command, "/F"], ["/Run", "/TN", tn]]) {
    const r = spawnSync("schtasks.exe", ask, { encoding: "utf8" });
    if (r.status !== 0) {
      console.log(`Task Scheduler didn't take ${tn}: ${(r.error ? r.error.message : r.stdout + r.stderr).trim()}`);
      return false;
    }
  }
  console.log(`Registered ${tn} and started it.`);
  return true;
}

function installManor(a) {
  const ours = readJson(path.join(stage, "release.json"));
  if (!ours) throw new Error(`${stage} has no release.json: it isn't a Castellan release`);
  const app = path.join(home, "app");
  const here = readJson(path.join(app, "release.json"));
  console.log(`Castellan: ${ours.version} from ${stage}${here ? `, over ${here.version}` : ""}${a.force ? " (--force)" : ""}`);
  const settingsFile = path.join(home, "settings.json");
  const settings = readJson(settingsFile) || {};
  const fresh = !fs.existsSync(settingsFile);
  if (a.name) settings.name = a.name;
  if (a.developer) settings.developerOptions = a.developer === "on";
  if (fresh) Object.assign(settings, { port: defaultPort }, a.use ? { use: a.use.split(",") } : {}, a.pace ? { pace: a.pace } : {});
  if (a.dry) {
    console.log(`Would copy it into ${app}, ${fresh ? "write" : "update"} ${settingsFile} as ${JSON.stringify(settings)}.`);
  } else {
    if (path.resolve(stage) !== path.resolve(app)) {
      fs.rmSync(app, { recursive: true, force: true });
      fs.mkdirSync(home, { recursive: true });
      fs.cpSync(stage, app, { recursive: true });
    }
    fs.writeFileSync(settingsFile, JSON.stringify(settings, null, 2) + "\n");
    console.log(`Installed in ${app}; settings in ${settingsFile}.`);
  }
  return task("Manor", path.join(app, "src", "page.js"), ["--home", home], a.dry);
}

// One staff member from its release zip, into <profile>/.<id>/app; null when it went, else why not.
function installStaff(id, name, zip, a) {
  const app = path.join(profile, "." + id, "app");
  if (!zip) {
    console.log(`${name}: its latest release, to download`);
    return "this installer downloads nothing here, and the setup gave no file for it.";
  }
  console.log(`${name}: from ${zip}`);
  if (!fs.existsSync(zip)) return `${zip} isn't there.`;
  if (a.dry) { console.log(`Would unpack it into ${app}.`); task(name, path.join(app, "src", "cli.ts"), ["run"], true); return null; }
  const unpacked = app + ".new";
  fs.rmSync(unpacked, { recursive: true, force: true });
  unzip(zip, unpacked);
  const ours = readJson(path.join(unpacked, "release.json"));
  if (!ours || ours.id !== id) { fs.rmSync(unpacked, { recursive: true, force: true }); return `${zip} isn't ${name}'s release.`; }
  fs.rmSync(app, { recursive: true, force: true });
  fs.renameSync(unpacked, app);
  if (!task(name, path.join(app, "src", "cli.ts"), ["run"], false)) return "its sign-in task couldn't be registered.";
  console.log(`Employed in ${app} (${ours.version}).`);
  return null;
}

function install(a) {
  const listed = (readJson(path.join(stage, "staff.json")) || {}).agents || [];
  const named = (id) => (listed.find((s) => s.id === id) || {}).name || id;
  const staff = a.ids.filter((id) => id !== "manor");
  if (a.from.length > staff.length) throw new Error("more --from files than staff named");
  if (a.dry) console.log("Dry run: nothing is changed.");
  const results = [];
  if (a.ids.includes("manor")) results.push(["Castellan", installManor(a) ? null : "its page's sign-in task couldn't be registered."]);
  // The --from files go with the staff ids in order; the ids after them have no file here.
  staff.forEach((id, i) => {
    if (!/^[a-z][a-z0-9-]{0,39}$/.test(id)) { results.push([id, "that isn't a staff member's id."]); return; }
    const why = installStaff(id, named(id), a.from[i], a);
    if (why) console.log(`${named(id)} wasn't installed: ${why}`);
    results.push([named(id), why]);
  });
  console.log("Summary:");
  for (const [who, why] of results) console.log(`${who}  ${why ? "not installed: " + why : a.dry ? "would be installed" : "installed"}`);
  return results.every(([, why]) => !why) ? 0 : 1;
}

try {
  const [verb, ...rest] = process.argv.slice(2);
  if (verb !== "install") {
    console.error("usage: cli.ts install [manor] [ids...] [--from zip]... [options] (this stand-in installs only)");
    process.exit(2);
  }
  process.exit(install(readArgs(rest)));
} catch (e) {
  console.error(`Castellan's installer: ${e.message}`);
  process.exit(1);
}
