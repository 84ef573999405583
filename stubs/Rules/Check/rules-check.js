// Stand-in for the rules bundle's golden battery (RulesCheck): the seeds, placements and the short
// build-out that 020 RulesCheck times and reports, run through the loaded PerimeterRules.
var RulesCheck = (function () {
  'use strict';
  var rules = PerimeterRules, client = PerimeterRules.client;
  var candidates = [], kept = null;
  var TYPES = [3, 5, 6, 7, 10, 11, 12, 2, 17, 16];

  function rng(seed) {
    var a = seed >>> 0;
    return function () { a = Math.imul(a ^ (a >>> 16), 0x45d9f3b) + 0x9e3779b9 | 0; return ((a ^ (a >>> 15)) >>> 0) / 4294967296; };
  }
  // A fresh session on the seed's map with the HQ standing at the map's centre.
  function session(seed, players) {
    client.init(seed, players, 'check');
    var map = rules.generate(seed, players);
    client.upsertStructure(0, 8, map.hq.x, map.hq.y, 0, 0, true, true, 'check');
    return map;
  }
  function prepare(seed, players, count) {
    var map = session(seed, players), rand = rng(seed);
    candidates = [];
    for (var i = 0; i < count; i++) {
      candidates.push([TYPES[Math.floor(rand() * TYPES.length)], map.hq.x - 40 + Math.floor(rand() * 80),
        map.hq.y - 40 + Math.floor(rand() * 80), Math.floor(rand() * 4)]);
    }
    return count;
  }
  // The verdict for candidate i; an allowed one is placed, so later verdicts see it.
  function placeAt(i) {
    var c = candidates[i], verdict = client.validate(c[0], c[1], c[2], c[3]);
    if (verdict < 0) client.upsertStructure(1 + i, c[0], c[1], c[2], c[3], c[3], true, true, 'check');
    return verdict;
  }

  var check = {
    seeds: [1, 12345, 987654321],
    playerCounts: [1, 4],
    placement: { seed: 12345, players: 2, count: 2000 },
    sim: { seed: 7, players: 2, ticks: 600 },
    grids: ['elevation', 'classification', 'water'],
    mapHash: function (seed, players) { return MapHash.ofMap(rules.generate(seed, players)); },
    preparePlacement: prepare,
    placeAt: placeAt,
    placeAll: function () {
      var p = check.placement, out = [];
      prepare(p.seed, p.players, p.count);
      for (var i = 0; i < p.count; i++) out.push(placeAt(i));
      return out.join(',');
    },
    // A short build-out: each tick tries one structure near the HQ; every 60 ticks the derived facts
    // (belts, conduits, power, machine states) fold into the digest.
    simHash: function (seed, players, ticks) {
      var map = session(seed, players), rand = rng(seed ^ 0x5eed), digest = '', built = [];
      for (var t = 1; t <= ticks; t++) {
        var type = TYPES[Math.floor(rand() * TYPES.length)], x = map.hq.x - 30 + Math.floor(rand() * 60), y = map.hq.y - 30 + Math.floor(rand() * 60), rot = Math.floor(rand() * 4);
        if (client.validate(type, x, y, rot) < 0) {
          client.upsertStructure(t, type, x, y, rot, rot, true, true, 'check');
          built.push([t, type, 0, 0, t % 3, 0, t % 12, 0, 0, 0, 0, 1, t % 5 ? 1 : 0, 0].join(','));
        }
        if (t % 60 === 0) digest = MapHash.sha256(new Uint8Array(Array.from(digest + client.beltFacts() + client.conduitFacts()
          + client.powerTrunk() + client.machineStates(built.join(';'), t * 50), function (ch) { return ch.charCodeAt(0) & 255; })));
      }
      return digest;
    },
    keepMap: function (seed, players) { kept = rules.generate(seed, players); return kept.size; },
    gridOf: function (name) { return kept[name]; },
    gridHash: function (name) { return MapHash.sha256(MapHash.bytesOf(kept[name])); }
  };
  return check;
})();
