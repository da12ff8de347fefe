// Stand-in for the No Asteroids Demo live bridge that BellaRo runs with Node.js (NoAsteroidsSave.cs):
// it changes a slot in place in the stand-in layout of bridge.cjs, after a backup. Commands (argv,
// "-" holds an unused place), each answering JSON on stdout:
//   list <folder>                                           {"slots": [{key, label, day, credits, selected}]}
//   backups - <key> - - <backupRoot>                        [{folder, createdAt, reason}], newest first
//   apply <folder> <key> <control or max-all> <value> <backupRoot>       {"backup": <backup folder>}
//   restore <folder> <key> - - <backupRoot> <backup folder>  {"currentVersionBackup": <backup folder>}
// A backup is <backupRoot>/<key>/<time>/ holding slot.json and backup.json {createdAt, reason}.
'use strict';
const fs = require('fs'), path = require('path');
const { load, slot, store, set, run } = require('./bridge.cjs');

// The ceilings "max-all" raises every level and unlock to; credits stay as they are.
const MAX = { slotsOpen: 6 };
for (const [group, list] of Object.entries({
  skill: 'air 12 cargo 16 compact 6 jet 12 legs 10 tether 4 scan 6 lamp 3 phones 1 nav 1 hop 1 luck 20 yield 20 buyers 10',
  tool: 'hammer 1 drill 1 laser 1 plasma 1 swarm 1 lance 1 slicer 1',
  gear: 'shaped 6 rig 3 quake 4 singularity 3 beacon 3',
  chargeUp: 'blast 10 stock 3',
  toolUp: 'power 20 rate 20 radius 20',
  drone: 'digger 1 miner 1 oxygen 1 sapper 1',
  'droneUp:digger': 'power 8 rate 8 swarm 3',
  'droneUp:miner': 'power 8 range 6 swarm 3',
  'droneUp:oxygen': 'tank 4 reload 4',
  'droneUp:sapper': 'blast 8 reload 6 swarm 3',
  module: 'turret 1 autocannon 1 oxygen 1 seismic 1 tractor 1 railgun 1 driver 1 rockets 1 beam 1 strike 1 collapsar 1',
  gunUp: 'caliber 10 power 10 rate 10 hold 10',
})) for (let w = list.split(' '), i = 0; i < w.length; i += 2) MAX[`${group}:${w[i]}`] = Number(w[i + 1]);

function backup(root, key, save, reason) {
  const createdAt = new Date().toISOString();
  let folder = path.join(root, key, createdAt.replace(/[:.]/g, '-'));
  for (let n = 1; fs.existsSync(folder); n++) folder = folder.replace(/(-\d+)?$/, `-${n}`);
  fs.mkdirSync(folder, { recursive: true });
  fs.writeFileSync(path.join(folder, 'slot.json'), JSON.stringify(save));
  fs.writeFileSync(path.join(folder, 'backup.json'), JSON.stringify({ createdAt, reason }));
  return folder;
}

run((command, folder, key, control, value, root, from) => {
  if (command === 'list') {
    const saves = load(folder);
    return { slots: Object.entries(saves.slots).map(([k, s]) =>
      ({ key: k, label: s.label, day: s.day, credits: s.credits, selected: k === saves.selected })) };
  }
  if (command === 'backups') {
    const dir = path.join(root, key);
    return (fs.existsSync(dir) ? fs.readdirSync(dir) : []).sort().reverse().map(name =>
      ({ folder: path.join(dir, name), ...JSON.parse(fs.readFileSync(path.join(dir, name, 'backup.json'), 'utf8')) }));
  }
  const saves = load(folder), save = slot(saves, key);
  if (command === 'apply') {
    const made = backup(root, key, save, `before ${control} ${value}`);
    if (control === 'max-all') for (const id in MAX) set(save, id, MAX[id]); else set(save, control, Number(value));
    store(folder, saves);
    return { backup: made };
  }
  if (command !== 'restore') throw Error(`Unknown command "${command}".`);
  const made = backup(root, key, save, 'before restore');
  saves.slots[key] = JSON.parse(fs.readFileSync(path.join(from, 'slot.json'), 'utf8'));
  store(folder, saves);
  return { currentVersionBackup: made };
});
