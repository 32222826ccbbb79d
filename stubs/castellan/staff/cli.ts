// Stand-in for a staff member's own program, src/cli.ts (a host program: the staff aren't rebuilt
// here). Plain JavaScript, run by Node under its .ts name. It knows its release from ../release.json;
// `run` (its sign-in task) says so and ends; anything else is refused.
"use strict";
const fs = require("fs");
const path = require("path");

const release = JSON.parse(fs.readFileSync(path.join(__dirname, "..", "release.json"), "utf8"));
const asked = process.argv.slice(2).join(" ");
if (asked === "run") {
  console.log(`${release.name} ${release.version} (stand-in): ${asked}: it has no work of its own here, and ends.`);
} else {
  console.error(`${release.name} ${release.version} (stand-in): usage: cli.ts run`);
  process.exit(2);
}
