// Satisfactory save codec for BellaRo (SatisfactorySaves.cs, resource BellaRo.SatisfactoryCodec): it
// reads and writes the saves through the npm package @etothepii/satisfactory-file-parser.
//   load(absPath)              parses a save and keeps it: {header, sink: {unprinted} or null,
//                              players: [{id, name, slots: [{index, item, quantity, capacity, hasState}]}]}
//   exportSave(outPath, actions) applies the actions to the save load kept and writes it to outPath:
//                              {Action: "sinkTickets", Tickets} or {Action: "slot", Player, Index, Item, Quantity}
// A pioneer is a Char_Player entity, its id the entity's instance name, its slots those of its mInventory.
'use strict';
const fs = require('fs'), path = require('path');
const { Parser, Int32Property, StructProperty } = require('@etothepii/satisfactory-file-parser');

const PLAYER = '/Game/FactoryGame/Character/Player/Char_Player.Char_Player_C';
let save, objects;
const isSink = o => o.typePath.endsWith('.BP_ResourceSinkSubsystem_C');

// A property the save left out because it held its default is made when it is set.
const int32 = (name, value) => Object.assign(new Int32Property(value), { name });
const itemOf = (name, itemName) => Object.assign(new StructProperty('InventoryItem'), { name, value: { unk1: 0, itemName, hasItemState: 0 } });

function inventory(player) {
  const ref = player.properties.mInventory?.value?.pathName;
  const found = ref && objects.get(ref);
  if (!found) throw Error(`The pioneer ${player.instanceName} has no inventory.`);
  return found;
}
function slots(player) {
  const props = inventory(player).properties, sizes = props.mArbitrarySlotSizes?.values ?? [];
  return (props.mInventoryStacks?.values ?? []).map((stack, index) => {
    const p = stack.value.properties, item = p.Item?.value;
    return { index, item: item?.itemName ?? '', quantity: p.NumItems?.value ?? 0, capacity: sizes[index] ?? 0,
      hasState: (item?.hasItemState ?? 0) >= 1 };
  });
}

function load(absPath) {
  const bytes = fs.readFileSync(absPath);
  save = Parser.ParseSave(path.basename(absPath, '.sav'), bytes.buffer.slice(bytes.byteOffset, bytes.byteOffset + bytes.byteLength));
  objects = new Map(save.levels.flatMap(level => level.objects).map(o => [o.instanceName, o]));
  const sink = [...objects.values()].find(isSink);
  const players = [...objects.values()].filter(o => o.typePath === PLAYER);
  return {
    header: save.header,
    sink: sink ? { unprinted: sink.properties.mNumResourceSinkCoupons?.value ?? 0 } : null,
    players: players.map(p => ({ id: p.instanceName, name: p.properties.mCachedPlayerName?.value ?? p.instanceName, slots: slots(p) })),
  };
}

function exportSave(outPath, actions) {
  for (const action of actions) {
    if (action.Action === 'sinkTickets') {
      const sink = [...objects.values()].find(isSink);
      if (!sink) throw Error('This world has no AWESOME Sink.');
      sink.properties.mNumResourceSinkCoupons = int32('mNumResourceSinkCoupons', action.Tickets);
    } else if (action.Action === 'slot') {
      const player = objects.get(action.Player);
      if (player?.typePath !== PLAYER) throw Error(`No pioneer ${action.Player} in this world.`);
      const stack = inventory(player).properties.mInventoryStacks?.values?.[action.Index];
      if (!stack) throw Error(`The pioneer has no inventory slot ${action.Index}.`);
      const p = stack.value.properties;
      if (p.Item) p.Item.value.itemName = action.Item; else p.Item = itemOf('Item', action.Item);
      p.NumItems = int32('NumItems', action.Quantity);
    } else throw Error(`Unknown action ${action.Action}.`);
  }
  const parts = [];
  Parser.WriteSave(save, header => parts.push(header), chunk => parts.push(chunk));
  fs.writeFileSync(outPath, Buffer.concat(parts));
}

module.exports = { load, exportSave };
