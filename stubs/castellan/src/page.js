// Stand-in for Castellan's page server (a host program: Castellan itself isn't rebuilt here), run by
// the sign-in task that src/cli.ts registers: node page.js [--home DIR]. It serves on 127.0.0.1 at
// the port in <home>/settings.json (18585 by default) and writes <home>/server.json {port, token} for
// Manor (Page.cs). /api/ping says {app: "manor"}; POST /api/page-launch, only with that
// token in X-Manor-Token, answers {url} with a one-time launch code; the page itself opens with a
// launch code (then a session cookie) and refuses without one.
"use strict";
const crypto = require("crypto");
const fs = require("fs");
const http = require("http");
const os = require("os");
const path = require("path");

const at = process.argv.indexOf("--home");
const home = at > 0 ? process.argv[at + 1]
  : process.env.MANOR_HOME || path.join(process.env.USERPROFILE || os.homedir(), ".manor");
const read = (file) => { try { return JSON.parse(fs.readFileSync(path.join(home, file), "utf8").replace(/^\uFEFF/, "")); } catch { return {}; } };
const settings = read("settings.json");
const port = Number.isInteger(settings.port) && settings.port >= 1024 && settings.port <= 65535 ? settings.port : 18585;
const version = read(path.join("app", "release.json")).version || "";
const token = crypto.randomBytes(24).toString("base64url");
const launches = new Map();   // launch code -> when it stops working
const sessions = new Set();
const serverFile = path.join(home, "server.json");

function send(res, status, body, headers = {}) {
  const json = typeof body !== "string";
  res.writeHead(status, { "Content-Type": json ? "application/json" : "text/html; charset=utf-8", ...headers });
  res.end(json ? JSON.stringify(body) : body);
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, `http://127.0.0.1:${port}`);
  if (url.pathname === "/api/ping") return send(res, 200, { app: "manor" });
  if (url.pathname === "/api/page-launch") {
    if (req.method !== "POST") return send(res, 405, { error: "POST only" });
    if (req.headers["x-manor-token"] !== token) return send(res, 401, { error: "This page opens only for its own account's setup." });
    let body = "";
    req.on("data", (d) => { body += d; });
    return req.on("end", () => {
      let asked = "/";
      try { asked = JSON.parse(body || "{}").path || "/"; } catch { return send(res, 400, { error: "The body isn't JSON." }); }
      if (typeof asked !== "string" || !asked.startsWith("/")) return send(res, 400, { error: "path must start with /." });
      const code = crypto.randomBytes(18).toString("base64url");
      launches.set(code, Date.now() + 60_000);
      send(res, 200, { url: `http://castellan.localhost:${port}${asked}?launch=${code}` });
    });
  }
  const code = url.searchParams.get("launch");
  const cookie = /(?:^|;\s*)castellan=([\w-]+)/.exec(req.headers.cookie || "");
  if (code && (launches.get(code) || 0) > Date.now()) {
    launches.delete(code);
    const session = crypto.randomBytes(18).toString("base64url");
    sessions.add(session);
    return send(res, 200, page(), { "Set-Cookie": `castellan=${session}; HttpOnly; SameSite=Strict; Path=/` });
  }
  if (cookie && sessions.has(cookie[1])) return send(res, 200, page());
  send(res, 401, "<!doctype html><title>Castellan</title><p>Open Castellan from its shortcut or Manor's <code>open</code>.</p>");
});

function page() {
  const name = String(settings.name || "Castellan").replace(/[<>&"]/g, (c) => `&#${c.charCodeAt(0)};`);
  return `<!doctype html><title>${name}</title><h1>${name}</h1><p>Castellan ${version}: the page stand-in is up on port ${port}.</p>`;
}

server.listen(port, "127.0.0.1", () => {
  fs.writeFileSync(serverFile, JSON.stringify({ port, token, pid: process.pid }) + "\n");
  console.log(`Castellan's page (stand-in) on http://127.0.0.1:${port}/, home ${home}`);
});
server.on("error", (e) => { console.error(`Castellan's page couldn't listen on 127.0.0.1:${port}: ${e.message}`); process.exit(1); });
for (const signal of ["SIGTERM", "SIGINT"]) {
  process.on(signal, () => {
    if ((read("server.json").pid || 0) === process.pid) fs.rmSync(serverFile, { force: true });
    process.exit(0);
  });
}
