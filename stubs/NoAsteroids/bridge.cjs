// Stand-in for the No Asteroids Demo save bridge that BellaRo runs with Node.js (NoAsteroidsSave.cs);
// it does not read the game's own saves. Its stand-in save folder holds saves.json:
//   {"selected": "<key>", "slots": {"<key>": {"version": 1, "rev": 7, "label": "Run 1", "day": 3,
//    "credits": 120, "levels": {"skill:air": 2, "tool:drill": 1}}}}
// Commands (argv): read <folder> <key>; export <folder> <key> <control> <value> <destination>, which
// writes the slot with the edit as the only slot of <destination>/saves.json.
// The answer goes to stdout as JSON; a failure exits with 1 and the message on stderr.
'use strict';
const fs = require('fs'), path = require('path');

const file = folder => path.join(folder, 'saves.json');
const load = folder => JSON.parse(fs.readFileSync(file(folder), 'utf8'));
function slot(saves, key) {
  if (!Object.hasOwn(saves.slots, key)) throw Error(`No save "${key}" in this folder.`);
  return saves.slots[key];
}
// Written beside and renamed over, so a save is never left half written.
function store(folder, saves) {
  fs.writeFileSync(file(folder) + '.tmp', JSON.stringify(saves, null, 2));
  fs.renameSync(file(folder) + '.tmp', file(folder));
}
// "credits" is the money; every other control id is a level or an unlock.
function set(save, control, value) {
  if (control === 'credits') save.credits = value; else save.levels[control] = value;
}
function run(command) {
  try { process.stdout.write(JSON.stringify(command(...process.argv.slice(2)))); }
  catch (e) { process.stderr.write(e.message); process.exitCode = 1; }
}
module.exports = { load, slot, store, set, run };

if (require.main === module) run((command, folder, key, control, value, destination) => {
  const save = slot(load(folder), key);
  if (command === 'read') return { version: save.version, rev: save.rev, day: save.day, credits: save.credits };
  if (command !== 'export') throw Error(`Unknown command "${command}".`);
  set(save, control, Number(value));
  fs.mkdirSync(destination, { recursive: true });
  store(destination, { selected: key, slots: { [key]: save } });
  return { folder: path.resolve(destination) };
});
