// Stand-in for the rules bundle that the client loads (PerimeterRules): map generation, the type
// tables, the protocol rules and the client facade, and the prop scatter (PerimeterProps), in plain
// JavaScript for the host's engine.
var PerimeterRules = (function () {
  'use strict';

  // ---- type tables (as 006 Sim/Generated.cs and TypeTables) ----
  var StructureType = { Placeable: 1, Mine: 2, Smelter: 3, MunitionsPlant: 4, Belt: 5, Depot: 6, GunTurret: 7, HQ: 8,
    Splitter: 9, SolarGeneratorT1: 10, Pylon: 11, Wall: 12, ReinforcedWall: 14, MassFabricator: 15, LightTurret: 16,
    CrystalExtractor: 17, Refinery: 18, BeamTurret: 20, Mortar: 21, Radar: 22, HeavyLaserTurret: 34, SolarGeneratorT2: 23,
    FactoryT1: 24, FactoryT2: 25, ResearchLab: 26, ExcavationHub: 27, DigHead: 28, AlloyFoundry: 29, Assembler: 30,
    FieldTap: 31, Conduit: 32, IsotopeCondenser: 33, MediumDepot: 37, Press: 38, LatticePress: 39, MassFabricatorT2: 40,
    EnergyStorageT1: 41, EnergyStorageT2: 42, MassStorageT1: 43, MassStorageT2: 44, MissileTower: 45,
    AutocannonBattery: 46, ShieldGeneratorT2: 47, ShieldGeneratorT3: 48, FactoryT3: 49, SuperMortar: 50, Railgun: 51,
    StrategicMissileLauncher: 52, NuclearMissileLauncher: 53, AntiMissileBattery: 54, BeltDive: 55, BeltRise: 56,
    BeltT2: 57, Watchtower: 58, LongRangePylon: 59, Barrier: 60, SplitterT2: 61, GeothermalPlantT1: 62,
    GeothermalPlantT2: 63, SupplyDronePad: 64, FusionReactorT2: 65, FusionReactorT3: 66, BastionSite: 67,
    SubstrateCollector: 68, SubstrateCollectorT2: 69, SubstrateCollectorT3: 70, SubstrateSubstation: 71,
    HarvesterGarage: 72, TitaniumRefinery: 73, PlasmaT1: 74, PlasmaT2: 75, PlasmaT3: 76 };
  var UnitType = { Commander: 150, EngineerT1: 151, EngineerT2: 152, Picket: 153, EngineerT3: 154, Dragoon: 155,
    Ranger: 156, Warden: 157, CargoDrone: 158, Skyguard: 159, Lancer: 160, Aegis: 161, Bastion: 162, Harvester: 163 };
  var bodies = ['Runner', 'Brute', 'Spitter', 'Burster', 'ColossusPyre', 'SpiderExperimental', 'Stinger', 'Lancer',
    'ColossusHail', 'ColossusReaper'];
  var foundry = ['Ironclad', 'Howitzer', 'Salvo', 'Citadel', 'Outrider', 'Detonator', 'Harrier', 'CitadelPyre',
    'CitadelHail', 'CitadelReaper', 'Dreadnought', 'Rivet', 'Bulwark', 'Razor', 'Anvil', 'Crucible'];
  function numbered(base) {
    var e = {};
    bodies.forEach(function (name, i) { e[name] = base + i; });
    foundry.forEach(function (name, i) { e[name] = base + 20 + i; });
    return e;
  }
  var EnemyType = numbered(200), CorpseType = numbered(300);
  function valueSet(e) { var s = {}; Object.keys(e).forEach(function (k) { s[e[k]] = true; }); return s; }
  function listSet(list) { var s = {}; list.forEach(function (t) { s[t] = true; }); return s; }
  var isUnit = valueSet(UnitType), isEnemy = valueSet(EnemyType), isCorpse = valueSet(CorpseType);
  var isTower = listSet([7, 16, 20, 21, 34, 45, 46, 50, 51, 74, 75, 76]);
  var isPlaceable = listSet([1, 2, 3, 4, 5, 6, 7, 9, 10, 11, 12, 14, 15, 16, 17, 18, 20, 21, 22, 34, 23, 24, 25, 26, 29, 30,
    31, 32, 33, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63,
    64, 65, 66, 67, 68, 71, 72, 73, 74, 75, 76]);
  var isBeltTile = listSet([5, 55, 56, 57]), isWall = listSet([12, 14, 60]), isDepot = listSet([6, 8, 37]);
  var isPowerNode = listSet([8, 10, 11, 23, 59, 62, 63, 65, 66]);
  var isMachine = listSet([2, 3, 4, 17, 18, 27, 29, 30, 33, 38, 39, 73]);
  var powerCoverage = { 8: 21, 11: 15, 59: 15 }, longReach = { 59: 30 };
  var powerDraw = { 3: 2, 15: 50, 18: 4, 20: 4, 22: 3, 34: 9, 24: 5, 25: 8, 26: 3, 27: 4, 28: 1, 29: 3, 30: 3, 31: 2, 33: 4,
    38: 3, 39: 5, 40: 200, 47: 12, 48: 25, 49: 16, 51: 20, 52: 12, 53: 25, 54: 8, 64: 4, 68: 2, 69: 4, 70: 8, 72: 12, 73: 8 };
  // Footprint rects at rot 0 as [type, minX, maxX, minY, maxY]; odd rots swap the axes, and a type
  // without a row is the single anchor cell.
  var RECTS = [2, -1, 1, 0, 0, 3, 0, 1, 0, 1, 4, 0, 1, 0, 1, 6, 0, 0, 0, 1, 8, -1, 1, 0, 3, 10, 0, 0, 0, 1, 15, 0, 1, 0, 1,
    17, 0, 1, 0, 1, 18, 0, 1, 0, 1, 20, 0, 0, 0, 1, 21, 0, 1, 0, 0, 23, 0, 1, 0, 1, 24, -1, 1, -1, 1, 25, -1, 1, 0, 3,
    26, 0, 1, 0, 1, 27, -1, 1, -1, 1, 29, 0, 1, -1, 1, 30, 0, 1, 0, 1, 31, 0, 0, -1, 1, 33, 0, 1, -1, 1, 37, 0, 1, 0, 1,
    38, 0, 1, 0, 1, 39, -1, 1, -1, 1, 40, -1, 1, -1, 1, 41, 0, 1, 0, 1, 42, -1, 1, -1, 1, 43, 0, 3, 0, 1, 44, 0, 3, -1, 1,
    47, 0, 1, 0, 1, 48, 0, 3, -1, 1, 49, 0, 3, 0, 3, 50, 0, 1, 0, 1, 51, 0, 1, 0, 1, 52, 0, 1, 0, 1, 53, -1, 1, -1, 1,
    54, 0, 1, 0, 1, 59, 0, 1, 0, 1, 62, 0, 1, 0, 1, 63, 0, 1, 0, 1, 64, 0, 1, 0, 1, 65, 0, 1, 0, 1, 66, -1, 1, -1, 1,
    67, 0, 3, -1, 1, 68, -1, 1, -1, 1, 69, -1, 1, -1, 1, 70, -1, 1, -1, 1, 71, -1, 1, 0, 0, 72, -2, 2, -1, 1,
    73, -2, 2, -2, 2, 75, 0, 0, 0, 1, 76, 0, 1, 0, 1];
  var rectOf = {};
  for (var ri = 0; ri < RECTS.length; ri += 5) rectOf[RECTS[ri]] = RECTS.slice(ri + 1, ri + 5);
  // Depot I/O ports as [type, rot, dx, dy, side, input].
  var PORTS = [6, 0, 0, 1, 1, 1, 6, 0, 0, 0, 3, 0, 6, 1, 0, 0, 2, 1, 6, 1, 1, 0, 0, 0, 6, 2, 0, 0, 3, 1, 6, 2, 0, 1, 1, 0,
    6, 3, 1, 0, 0, 1, 6, 3, 0, 0, 2, 0, 8, 0, -1, 1, 2, 1, 8, 0, -1, 2, 2, 1, 8, 0, 1, 1, 0, 1, 8, 0, 1, 2, 0, 1, 8, 0, -1, 0,
    3, 0, 8, 0, -1, 3, 1, 0, 8, 0, 1, 0, 3, 0, 8, 0, 1, 3, 1, 0, 8, 1, 2, -1, 3, 1, 8, 1, 1, -1, 3, 1, 8, 1, 2, 1, 1, 1, 8, 1,
    1, 1, 1, 1, 8, 1, 3, -1, 0, 0, 8, 1, 0, -1, 2, 0, 8, 1, 3, 1, 0, 0, 8, 1, 0, 1, 2, 0, 8, 2, 1, 2, 0, 1, 8, 2, 1, 1, 0, 1,
    8, 2, -1, 2, 2, 1, 8, 2, -1, 1, 2, 1, 8, 2, 1, 3, 1, 0, 8, 2, 1, 0, 3, 0, 8, 2, -1, 3, 1, 0, 8, 2, -1, 0, 3, 0, 8, 3, 1,
    1, 1, 1, 8, 3, 2, 1, 1, 1, 8, 3, 1, -1, 3, 1, 8, 3, 2, -1, 3, 1, 8, 3, 0, 1, 2, 0, 8, 3, 3, 1, 0, 0, 8, 3, 0, -1, 2, 0,
    8, 3, 3, -1, 0, 0, 37, 0, 0, 1, 1, 1, 37, 0, 1, 1, 1, 1, 37, 0, 0, 0, 3, 0, 37, 0, 1, 0, 3, 0, 37, 1, 0, 0, 2, 1, 37, 1,
    0, 1, 2, 1, 37, 1, 1, 0, 0, 0, 37, 1, 1, 1, 0, 0, 37, 2, 1, 0, 3, 1, 37, 2, 0, 0, 3, 1, 37, 2, 1, 1, 1, 0, 37, 2, 0, 1,
    1, 0, 37, 3, 1, 1, 0, 1, 37, 3, 1, 0, 0, 1, 37, 3, 0, 1, 2, 0, 37, 3, 0, 0, 2, 0];
  // Rot r faces DIR[r]: 0 east (+x), 1 north (+y), 2 west, 3 south.
  var DIR = [[1, 0], [0, 1], [-1, 0], [0, -1]];

  function normRot(rot) {
    rot = Number(rot);
    return isFinite(rot) ? ((Math.floor(rot + 0.5) % 4) + 4) % 4 : 0;
  }
  function footprintRect(type, x, y, rot) {
    var r = rectOf[type] || [0, 0, 0, 0];
    if (normRot(rot) & 1) r = [r[2], r[3], r[0], r[1]];
    return { minX: x + r[0], maxX: x + r[1], minY: y + r[2], maxY: y + r[3] };
  }

  var sim = {
    StructureType: StructureType, UnitType: UnitType, EnemyType: EnemyType, CorpseType: CorpseType,
    isCorpseType: function (t) { return isCorpse[t] === true; },
    isEnemyType: function (t) { return isEnemy[t] === true; },
    isUnitType: function (t) { return isUnit[t] === true; },
    isTowerType: function (t) { return isTower[t] === true; },
    footprintRect: footprintRect
  };

  // ---- protocol ----
  var protocol = {
    PROTOCOL_VERSION: 74,
    // Control, format and whitespace runs become one space; the ends trim; at most 16 characters.
    sanitisePlayerName: function (raw) {
      var s = String(raw == null ? '' : raw).replace(/[\u0000-\u001f\u007f-\u009f\u200b-\u200f\u202a-\u202e\u2066-\u2069\ufeff\s]+/g, ' ');
      return Array.from(s.trim()).slice(0, 16).join('').trim();
    }
  };

  // ---- map generation ----
  var MAP_SIZE = 512;
  function rng(seed) {
    var a = Math.floor(Number(seed) || 0) >>> 0;
    return function () {
      a = (a + 0x6D2B79F5) >>> 0;
      var t = Math.imul(a ^ (a >>> 15), a | 1);
      t ^= t + Math.imul(t ^ (t >>> 7), t | 61);
      return ((t ^ (t >>> 14)) >>> 0) / 4294967296;
    };
  }
  function between(rand, lo, hi) { return lo + Math.floor(rand() * (hi - lo + 1)); }

  var lastKey = null, lastMap = null;
  // The world for a seed: elevation, classes and water per cell (index y * size + x), and the
  // features the match is built on. The same seed, players and type always give the same map.
  function generate(seed, players, mapType) {
    players = Math.max(1, Math.floor(Number(players) || 1));
    var type = mapType === 'tutorial' ? 'tutorial' : 'circle-defense';
    var key = seed + '/' + players + '/' + type;
    if (key === lastKey) return lastMap;
    var rand = rng(seed), size = MAP_SIZE, n = size * size, hq = { x: size >> 1, y: size >> 1 };
    var elevation = new Float32Array(n), classification = new Uint8Array(n), water = new Uint8Array(n);
    var used = new Uint8Array(n), x, y, k;

    // Two octaves of value noise (cells of 64 and 32), smoothly interpolated between seeded
    // lattice points; rolling ground everywhere, ridges (and cliffs on their crests) only away from
    // the centre.
    var octaves = [64, 32].map(function (cell, o) {
      var m = size / cell + 1, lat = [], ix = [], tx = [], amp = [0.65, 0.35][o];
      for (var i = 0; i < m * m; i++) lat.push(rand() * amp);
      for (var p = 0; p < size; p++) { var f = p / cell, t = f - Math.floor(f); ix.push(Math.floor(f)); tx.push(t * t * (3 - 2 * t)); }
      return { m: m, lat: lat, ix: ix, tx: tx, row: [] };
    });
    var inner2 = 72 * 72, outer2 = 112 * 112, o0 = octaves[0], o1 = octaves[1];
    for (y = 0; y < size; y++) {
      octaves.forEach(function (o) {
        var r0 = o.ix[y] * o.m, ty = o.tx[y];
        for (var i = 0; i < o.m; i++) o.row[i] = o.lat[r0 + i] + (o.lat[r0 + o.m + i] - o.lat[r0 + i]) * ty;
      });
      var a0 = o0.row, a1 = o1.row, dy = y - hq.y;
      for (x = 0; x < size; x++) {
        var p0 = o0.ix[x], p1 = o1.ix[x];
        var val = a0[p0] + (a0[p0 + 1] - a0[p0]) * o0.tx[x] + a1[p1] + (a1[p1 + 1] - a1[p1]) * o1.tx[x];
        var dx = x - hq.x, d2 = dx * dx + dy * dy, ridge = val - 0.68;
        k = y * size + x;
        if (ridge > 0 && d2 > inner2) {
          ridge *= d2 >= outer2 ? 1 : (d2 - inner2) / (outer2 - inner2);
          val += ridge * 7.5;
          if (ridge > 0.025) classification[k] = ridge > 0.07 ? 2 : 1;
        }
        elevation[k] = val * 4;
      }
    }
    function inside(cx, cy) { return cx >= 0 && cy >= 0 && cx < size && cy < size; }
    function free(cx, cy) { var c = cy * size + cx; return inside(cx, cy) && classification[c] === 0 && !water[c] && !used[c]; }
    function reserve(cx, cy, w, h) { for (var j = cy; j < cy + h; j++) for (var i = cx; i < cx + w; i++) if (inside(i, j)) used[j * size + i] = 1; }
    function freeRect(cx, cy, w, h) { for (var j = cy; j < cy + h; j++) for (var i = cx; i < cx + w; i++) if (!free(i, j)) return false; return true; }
    reserve(hq.x - 6, hq.y - 5, 13, 14);

    // Commander zones: one per player on the four axes, a second ring past four players.
    var zones = [], coalSpots = [], substrateSites = [];
    for (var z = 0; z < players; z++) {
      var axis = z % 4, dist = 24 + Math.floor(z / 4) * 24, dir = DIR[axis], perp = [-dir[1], dir[0]];
      var at = function (along, side) { return [hq.x + dir[0] * (dist + along) + perp[0] * side, hq.y + dir[1] * (dist + along) + perp[1] * side]; };
      var c1 = at(0, -12), c2 = at(17, 11);
      var zone = { axis: axis, x: Math.min(c1[0], c2[0]), y: Math.min(c1[1], c2[1]), w: 0, h: 0 };
      zone.w = Math.abs(c1[0] - c2[0]) + 1; zone.h = Math.abs(c1[1] - c2[1]) + 1;
      zone.spawn = { x: zone.x + (zone.w >> 1), y: zone.y + (zone.h >> 1) };
      zone.floor = new Uint8Array(zone.w * zone.h).fill(1);
      var mark = function (along, side, w, h, digit) {
        var a = at(along, side), b = at(along + w - 1, side + h - 1), mx = Math.min(a[0], b[0]), my = Math.min(a[1], b[1]);
        for (var j = 0; j < (dir[0] ? h : w); j++) for (var i = 0; i < (dir[0] ? w : h); i++) zone.floor[(my - zone.y + j) * zone.w + mx - zone.x + i] = digit;
        return { x: mx, y: my };
      };
      // The floor reads 1, the geothermal vent (a coal spot) 2 and the substrate source 3.
      var vent = mark(12, -1, 2, 2, 2), source = mark(4, -1, 3, 3, 3);
      coalSpots.push({ x: vent.x, y: vent.y });
      var site = { id: substrateSites.length, x: source.x, y: source.y, branches: [] };
      [[1, 0], [0.6, 1], [0.6, -1]].forEach(function (b) {
        var px = source.x + 1.5, py = source.y + 1.5, line = [{ x: px, y: py }];
        for (var s = 0; s < 4; s++) {
          px += dir[0] * 3 * b[0] + perp[0] * 2 * b[1] + (rand() - 0.5); py += dir[1] * 3 * b[0] + perp[1] * 2 * b[1] + (rand() - 0.5);
          line.push({ x: Math.round(px * 2) / 2, y: Math.round(py * 2) / 2 });
        }
        site.branches.push(line);
      });
      substrateSites.push(site);
      var sum = 0, cells = zone.w * zone.h;
      for (y = zone.y; y < zone.y + zone.h; y++) for (x = zone.x; x < zone.x + zone.w; x++) sum += elevation[y * size + x];
      for (y = zone.y; y < zone.y + zone.h; y++) for (x = zone.x; x < zone.x + zone.w; x++) {
        k = y * size + x; elevation[k] = sum / cells; classification[k] = 0;
      }
      reserve(zone.x - 2, zone.y - 2, zone.w + 4, zone.h + 4);
      zones.push(zone);
    }

    // A spot at radius rMin..rMax from the HQ (optionally on one arm), or null.
    function spot(rMin, rMax, arm, lateral) {
      for (var tries = 0; tries < 60; tries++) {
        var sx, sy;
        if (arm) {
          var r = between(rand, rMin, rMax), l = between(rand, -lateral, lateral);
          sx = hq.x + arm[0] * r - arm[1] * l; sy = hq.y + arm[1] * r + arm[0] * l;
        } else {
          sx = hq.x + between(rand, -rMax, rMax); sy = hq.y + between(rand, -rMax, rMax);
          var d2 = (sx - hq.x) * (sx - hq.x) + (sy - hq.y) * (sy - hq.y);
          if (d2 < rMin * rMin || d2 > rMax * rMax) continue;
        }
        if (free(sx, sy)) return { x: sx, y: sy };
      }
      return null;
    }
    var nodes = [];
    function cluster(resource, tiles, spread, rich, c) {
      if (!c) return;
      for (var tries = 0, placed = 0; placed < tiles && tries < tiles * 8; tries++) {
        var nx = c.x + between(rand, -spread, spread), ny = c.y + between(rand, -spread, spread);
        if (!free(nx, ny)) continue;
        nodes.push({ x: nx, y: ny, resource: resource, rich: rich });
        used[ny * size + nx] = 1; placed++;
      }
    }
    var extra = Math.max(0, Math.ceil(players / 2) - 1), i;
    for (i = 0; i < 4; i++) cluster('ore', between(rand, 3, 4), 2, false, spot(16, 64));
    for (i = 0; i < 2; i++) cluster('crystal', between(rand, 10, 12), 3, false, spot(16, 64));
    for (i = 0; i < extra; i++) { cluster('ore', 4, 2, false, spot(64, 112)); cluster('crystal', 10, 3, false, spot(64, 112)); }
    var titaniumFields = [];
    DIR.forEach(function (arm) {
      for (var c = 0; c < 2 + extra; c++) cluster(c % 2 ? 'crystal' : 'ore', c % 2 ? 10 : 4, c % 2 ? 3 : 2, false, spot(124, 160, arm, 85));
      for (var r = between(rand, 1, 2); r > 0; r--) cluster(r % 2 ? 'ore' : 'crystal', 6, 3, true, spot(170, 230, arm, 60));
      var f = spot(90, 120, arm, 40), field = { cells: [], primary: f ? { x: f.x, y: f.y } : null };
      if (f) for (var j = -3; j <= 3; j++) for (var i = -3; i <= 3; i++) {
        if (i * i + j * j > 9 || !free(f.x + i, f.y + j)) continue;
        field.cells.push({ x: f.x + i, y: f.y + j, amount: between(rand, 300, 800) });
        used[(f.y + j) * size + f.x + i] = 1;
      }
      if (field.cells.length) titaniumFields.push(field);
    });
    for (i = 0; i < 2; i++) {
      var coal = spot(20, 40);
      if (coal && freeRect(coal.x, coal.y, 2, 2)) { coalSpots.push(coal); reserve(coal.x, coal.y, 2, 2); }
    }
    var meteorCandidates = [];
    for (i = 0; i < 12; i++) { var m = spot(40, 200); if (m) { meteorCandidates.push(m); used[m.y * size + m.x] = 1; } }

    // Ponds keep clear of the HQ, the edges, the reserved features and each other.
    var ponds = [];
    for (var tries = 0; ponds.length < 10 && tries < 400; tries++) {
      var radius = 3.2 + rand() * 3.2, px = 8 + radius + rand() * (size - 16 - 2 * radius), pz = 8 + radius + rand() * (size - 16 - 2 * radius);
      var hd = Math.sqrt((px - hq.x) * (px - hq.x) + (pz - hq.y) * (pz - hq.y)), ok = hd > 34 + radius;
      for (var q = 0; ok && q < ponds.length; q++) ok = Math.sqrt((px - ponds[q].x) * (px - ponds[q].x) + (pz - ponds[q].z) * (pz - ponds[q].z)) > 10 + radius + ponds[q].radius;
      var r6 = Math.ceil(radius) + 6;
      for (y = Math.floor(pz) - r6; ok && y <= pz + r6; y += 3) for (x = Math.floor(px) - r6; ok && x <= px + r6; x += 3) {
        ok = inside(x, y) && classification[y * size + x] === 0 && !used[y * size + x];
      }
      if (!ok) continue;
      var pond = { x: Math.round(px * 100) / 100, z: Math.round(pz * 100) / 100, radius: Math.round(radius * 100) / 100,
        depth: Math.round((0.55 + rand() * 0.35) * 100) / 100 };
      ponds.push(pond);
      for (y = Math.floor(pz - radius); y <= pz + radius; y++) for (x = Math.floor(px - radius); x <= px + radius; x++) {
        if ((x + 0.5 - pond.x) * (x + 0.5 - pond.x) + (y + 0.5 - pond.z) * (y + 0.5 - pond.z) < pond.radius * pond.radius) water[y * size + x] = 1;
      }
    }

    lastKey = key;
    lastMap = { size: size, seed: seed, players: players, type: type, hq: hq, elevation: elevation,
      classification: classification, water: water, nodes: nodes, titaniumFields: titaniumFields,
      meteorCandidates: meteorCandidates, coalSpots: coalSpots, substrateSites: substrateSites, ponds: ponds,
      commanderZones: zones };
    return lastMap;
  }

  // ---- the client facade: one match's placement session ----
  var S = { map: null, cells: null, nodeAt: null, structures: {}, inFlight: {}, meteors: {}, depots: {}, unlocks: '',
    sandbox: false, substrate: '', player: '' };
  var REJECT = { OutOfBounds: 1, Occupied: 2, UnknownStructure: 3, NeedsOreNode: 5, NotBuildable: 9, NeedsCrystalNode: 14,
    ResearchLocked: 51, NeedsMeteorField: 45, NeedsCoalSpot: 46, OnWater: 59, NeedsSubstrateSpot: 60 };
  var UNDERGROUND_REACH = 6;

  function clearSession() {
    S.structures = {}; S.inFlight = {}; S.meteors = {}; S.depots = {};
    if (S.map) S.cells = new Int32Array(S.map.size * S.map.size);
  }
  function cellIndex(x, y) { var size = S.map ? S.map.size : 0; return x >= 0 && y >= 0 && x < size && y < size ? y * size + x : -1; }
  function structureAt(x, y) { var c = cellIndex(x, y); return c < 0 || !S.cells[c] ? null : S.structures[S.cells[c] - 1]; }
  function rectOfStructure(s) { return footprintRect(s.type, s.x, s.y, isTower[s.type] ? s.baseRot : s.rot); }
  function eachCell(r, f) { for (var y = r.minY; y <= r.maxY; y++) for (var x = r.minX; x <= r.maxX; x++) if (f(x, y) === false) return false; return true; }
  function occupy(s, id) {
    eachCell(rectOfStructure(s), function (x, y) { var c = cellIndex(x, y); if (c >= 0 && (S.cells[c] === 0 || S.cells[c] === s.id + 1)) S.cells[c] = id; });
  }
  function near(ax, ay, bx, by, d) { return (ax - bx) * (ax - bx) + (ay - by) * (ay - by) <= d * d; }
  function centre(s) { var r = rectOfStructure(s); return [(r.minX + r.maxX) / 2, (r.minY + r.maxY) / 2]; }

  function validate(type, x, y, rot) {
    if (!S.map || !isPlaceable[type]) return REJECT.UnknownStructure;
    var r = footprintRect(type, x, y, rot), map = S.map, reject = -1;
    eachCell(r, function (cx, cy) {
      var c = cellIndex(cx, cy);
      if (c < 0) reject = REJECT.OutOfBounds;
      else if (map.water[c]) reject = REJECT.OnWater;
      else if (map.classification[c] !== 0) reject = REJECT.NotBuildable;
      else if (S.cells[c]) reject = REJECT.Occupied;
      return reject < 0;
    });
    if (reject >= 0) return reject;
    for (var id in S.inFlight) { var f = S.inFlight[id]; if (f.x >= r.minX && f.x <= r.maxX && f.y >= r.minY && f.y <= r.maxY) return REJECT.Occupied; }
    function covers(resource) { return !eachCell(r, function (cx, cy) { return S.nodeAt[cellIndex(cx, cy)] !== resource; }); }
    if (type === 2 && !covers('ore')) return REJECT.NeedsOreNode;
    if (type === 17 && !covers('crystal')) return REJECT.NeedsCrystalNode;
    if (type === 31) {
      var tapped = false;
      for (var m in S.meteors) tapped = tapped || !eachCell(r, function (cx, cy) { return !near(cx, cy, S.meteors[m].x, S.meteors[m].y, 2); });
      if (!tapped) return REJECT.NeedsMeteorField;
    }
    if ((type === 62 || type === 63) && !map.coalSpots.some(function (s) { return s.x === r.minX && s.y === r.minY; })) return REJECT.NeedsCoalSpot;
    if (type >= 68 && type <= 70 && !map.substrateSites.some(function (s) { return s.x === r.minX && s.y === r.minY; })) return REJECT.NeedsSubstrateSpot;
    if (type === 71 && !map.substrateSites.some(function (s) { return near(x, y, s.x + 1, s.y + 1, 8); })) return REJECT.NeedsSubstrateSpot;
    if (type === 64 && !S.sandbox && S.unlocks.indexOf('supply-drones') < 0) return REJECT.ResearchLocked;
    return -1;
  }

  // The powered node whose coverage reaches (x, y), or null.
  function powerFeeder(x, y) {
    for (var id in S.structures) {
      var s = S.structures[id], c = centre(s);
      if (s.alive && s.operational && powerCoverage[s.type] && near(x, y, c[0], c[1], powerCoverage[s.type])) return s;
    }
    return null;
  }

  function rows(list) { return list.map(function (r) { return r.join(','); }).join(';'); }
  function sign(v) { return v > 0 ? 1 : v < 0 ? -1 : 0; }
  function dirRot(dx, dy) { return dx > 0 ? 0 : dy > 0 ? 1 : dx < 0 ? 2 : dy < 0 ? 3 : 0; }
  function verdict(type, x, y, rot) { return validate(type, x, y, rot) < 0 ? 0 : 1; }
  function outputInto(s, x, y) {
    if (!s) return false;
    if (isBeltTile[s.type]) { var d = DIR[normRot(s.rot)]; return s.x + d[0] === x && s.y + d[1] === y; }
    return false;
  }
  // The partner of an underground belt along its facing, searched up to the reach.
  function partner(s) {
    var d = DIR[normRot(s.rot)], step = s.type === 55 ? 1 : -1, want = s.type === 55 ? 56 : 55;
    for (var k = 1; k <= UNDERGROUND_REACH; k++) {
      var o = structureAt(s.x + d[0] * k * step, s.y + d[1] * k * step);
      if (o && o.type === want && normRot(o.rot) === normRot(s.rot)) return o;
    }
    return null;
  }

  var client = {
    version: 1,
    describe: function () {
      return 'PerimeterRules client facade v1 (stand-in): ' + Object.keys(client).filter(function (k) { return typeof client[k] === 'function'; }).join(', ');
    },
    init: function (seed, players, localPlayerId, mapType) {
      S.map = generate(seed, players, mapType);
      S.player = String(localPlayerId || '');
      S.nodeAt = {};
      S.map.nodes.forEach(function (nd) { S.nodeAt[nd.y * S.map.size + nd.x] = nd.resource; });
      S.unlocks = ''; S.sandbox = false; S.substrate = '';
      clearSession();
      return S.map.size;
    },
    reset: function () { clearSession(); },
    upsertStructure: function (id, type, x, y, rot, baseRot, operational, alive, owner) {
      var old = S.structures[id];
      if (old) occupy(old, 0);
      var s = S.structures[id] = { id: id, type: type, x: x, y: y, rot: rot, baseRot: baseRot, operational: !!operational, alive: !!alive, owner: owner };
      if (s.alive) occupy(s, id + 1);
    },
    removeStructure: function (id) { var s = S.structures[id]; if (s) { occupy(s, 0); delete S.structures[id]; } },
    setDepotStock: function (pairs) { pairs.forEach(function (p) { S.depots[p[0]] = String(p[1]); }); },
    setTeamUnlocks: function (packed) { S.unlocks = String(packed); },
    setSandbox: function (active) { S.sandbox = !!active; },
    setSubstrateDiscovery: function (packed) { S.substrate = String(packed); },
    setMeteorField: function (id, x, y) { S.meteors[id] = { x: x, y: y }; },
    removeMeteorField: function (id) { delete S.meteors[id]; },
    addInFlight: function (commandId, x, y) { S.inFlight[commandId] = { x: x, y: y }; },
    clearInFlight: function (commandId) { delete S.inFlight[commandId]; },

    validate: validate,
    // verdict,reason,reject,missingItem,feederId
    ghost: function (type, x, y, rot, exitFor) {
      var reject = validate(type, x, y, rot), reason = 0, v = reject < 0 ? 0 : 1, feeder = -1;
      if (reject === REJECT.OnWater) reason = 6;
      else if (reject === REJECT.NeedsMeteorField) reason = 2;
      else if (reject === REJECT.NeedsCoalSpot) reason = 3;
      else if (reject === REJECT.NeedsSubstrateSpot) reason = type === 71 ? 4 : 5;
      var entry = exitFor ? S.structures[exitFor] : null;
      if (entry && entry.type === 55) {
        var d = DIR[normRot(entry.rot)], k = (x - entry.x) * d[0] + (y - entry.y) * d[1];
        if (k < 1 || k > UNDERGROUND_REACH || (x - entry.x) * d[1] !== 0 || (y - entry.y) * d[0] !== 0) { reason = 1; v = 1; }
      }
      if (v === 0 && powerDraw[type]) {
        var r = footprintRect(type, x, y, rot), f = powerFeeder((r.minX + r.maxX) / 2, (r.minY + r.maxY) / 2);
        if (f) feeder = f.id; else v = 4;
      }
      return [v, reason, reject, 0, feeder].join(',');
    },
    relocateValid: function (x, y) {
      var c = cellIndex(x, y);
      return c >= 0 && !S.map.water[c] && S.map.classification[c] === 0 && !S.cells[c] ? 1 : 0;
    },
    demolishRefused: function (type, state, amount) { return type === 8 || (isDepot[type] && amount > 0) ? 1 : 0; },
    exportOutletBits: function (id) {
      var s = S.structures[id], bits = 0, bit = 0;
      if (!s) return 0;
      for (var i = 0; i < PORTS.length; i += 6) {
        if (PORTS[i] !== s.type || PORTS[i + 1] !== normRot(s.rot) || PORTS[i + 5] === 1) continue;
        var side = PORTS[i + 4], ox = s.x + PORTS[i + 2] + DIR[side][0], oy = s.y + PORTS[i + 3] + DIR[side][1], b = structureAt(ox, oy);
        if (b && isBeltTile[b.type] && normRot(b.rot) === side) bits |= 1 << bit;
        bit++;
      }
      return bits;
    },
    undergroundSpan: function (id) {
      var s = S.structures[id];
      if (!s || (s.type !== 55 && s.type !== 56)) return '';
      var o = partner(s), d = DIR[normRot(s.rot)], step = s.type === 55 ? UNDERGROUND_REACH : -UNDERGROUND_REACH;
      var end = o ? [o.x, o.y] : [s.x + d[0] * step, s.y + d[1] * step];
      return [s.x, s.y, end[0], end[1], o ? 1 : 0].join(',');
    },
    wallRun: function (type, ax, ay, px, py, verdictRot) {
      var dx = px - ax, dy = py - ay, alongX = Math.abs(dx) >= Math.abs(dy), len = alongX ? Math.abs(dx) : Math.abs(dy);
      var facing = verdictRot >= 0 ? verdictRot : alongX ? 0 : 1, out = [];
      for (var k = 0; k <= len; k++) {
        var x = alongX ? ax + sign(dx) * k : ax, y = alongX ? ay : ay + sign(dy) * k;
        if (cellIndex(x, y) >= 0) out.push([x, y, verdict(type, x, y, facing)]);
      }
      return facing + '|' + rows(out);
    },
    beltDragAxis: function (ax, ay, px, py, previous) {
      if (previous) return previous;
      if (px === ax && py === ay) return 0;
      return Math.abs(px - ax) >= Math.abs(py - ay) ? 1 : 2;
    },
    // side|x,y,rot,valid rows: an L from the anchor along the first axis, then to the pointer.
    beltPathRun: function (type, ax, ay, px, py, axis, endRot) {
      if (!axis) axis = Math.abs(px - ax) >= Math.abs(py - ay) ? 1 : 2;
      var corner = axis === 1 ? [px, ay] : [ax, py], cells = [], x = ax, y = ay;
      [corner, [px, py]].forEach(function (to) {
        while (x !== to[0] || y !== to[1]) { cells.push([x, y, dirRot(to[0] - x, to[1] - y)]); x += sign(to[0] - x); y += sign(to[1] - y); }
      });
      var inRot = cells.length ? cells[cells.length - 1][2] : normRot(endRot < 0 ? 0 : endRot);
      cells.push([px, py, endRot >= 0 && endRot !== (inRot + 2) % 4 ? endRot : inRot]);
      return inRot + '|' + rows(cells.map(function (c) { return [c[0], c[1], c[2], verdict(type, c[0], c[1], c[2]) ? 0 : 1]; }));
    },
    turnBeltEnd: function (current, inRot) {
      var next = (normRot(current) + 1) % 4;
      return next === (normRot(inRot) + 2) % 4 ? (next + 1) % 4 : next;
    },
    // rot|hasExit|x,y,valid rows from the entry to the exit, the cells between them included.
    undergroundRun: function (ax, ay, px, py) {
      var dx = px - ax, dy = py - ay, alongX = Math.abs(dx) >= Math.abs(dy);
      var rot = alongX ? dirRot(dx, 0) : dirRot(0, dy), d = DIR[rot];
      var len = Math.min(UNDERGROUND_REACH, alongX ? Math.abs(dx) : Math.abs(dy)), out = [];
      for (var k = 0; k <= len; k++) {
        var x = ax + d[0] * k, y = ay + d[1] * k, end = k === 0 ? 55 : k === len ? 56 : 0;
        out.push([x, y, end ? 1 - verdict(end, x, y, rot) : cellIndex(x, y) >= 0 ? 1 : 0]);
      }
      return rot + '|' + (len > 0 ? 1 : 0) + '|' + rows(out);
    },
    structureRow: function (type, rot, ax, ay, px, py) {
      var r = footprintRect(type, 0, 0, rot), w = r.maxX - r.minX + 1, h = r.maxY - r.minY + 1;
      var dx = px - ax, dy = py - ay, alongX = Math.abs(dx) >= Math.abs(dy), step = alongX ? w : h;
      var count = Math.floor((alongX ? Math.abs(dx) : Math.abs(dy)) / step) + 1, out = [];
      for (var k = 0; k < count; k++) {
        var x = alongX ? ax + sign(dx) * k * step : ax, y = alongX ? ay : ay + sign(dy) * k * step;
        out.push([x, y, verdict(type, x, y, rot)]);
      }
      return rows(out);
    },
    groupMoveSlots: function (order, x, y, count) {
      var side = Math.ceil(Math.sqrt(count)), out = [];
      for (var i = 0; i < count; i++) out.push([x + (i % side - (side - 1) / 2) * 1.5, y + (Math.floor(i / side) - (side - 1) / 2) * 1.5]);
      return rows(out);
    },
    // id,shape,rot,unpaired per belt tile: the shape from which neighbours feed it.
    beltFacts: function () {
      var out = [];
      for (var id in S.structures) {
        var s = S.structures[id], rot = normRot(s.rot);
        if (!s.alive || !isBeltTile[s.type]) continue;
        if (s.type === 55 || s.type === 56) { out.push([s.id, s.type === 55 ? 9 : 10, rot, partner(s) ? 0 : 1]); continue; }
        var from = function (turn) { var d = DIR[(rot + turn) % 4]; return outputInto(structureAt(s.x + d[0], s.y + d[1]), s.x, s.y); };
        var back = from(2), left = from(1), right = from(3);
        var shape = left && right ? (back ? 6 : 3) : left ? (back ? 4 : 1) : right ? (back ? 5 : 2) : 0;
        out.push([s.id, shape, rot, 0]);
      }
      return rows(out);
    },
    // id,shape,rot per conduit: the shape from which sides join a conduit or a power node.
    conduitFacts: function () {
      var out = [];
      for (var id in S.structures) {
        var s = S.structures[id];
        if (!s.alive || s.type !== 32) continue;
        var mask = 0, count = 0;
        for (var r = 0; r < 4; r++) {
          var o = structureAt(s.x + DIR[r][0], s.y + DIR[r][1]);
          if (o && (o.type === 32 || isPowerNode[o.type])) { mask |= 1 << r; count++; }
        }
        var shape = 0, steps = 0;
        if (count === 1) { shape = 1; steps = [1, 2, 4, 8].indexOf(mask); }
        else if (count === 2 && (mask === 5 || mask === 10)) { shape = 2; steps = mask === 5 ? 0 : 1; }
        else if (count === 2) { shape = 3; steps = [3, 6, 12, 9].indexOf(mask); }
        else if (count === 3) { shape = 4; steps = [7, 14, 13, 11].indexOf(mask); }
        else if (count === 4) shape = 5;
        out.push([s.id, shape, steps]);
      }
      return rows(out);
    },
    // id,parentId,bridge: the power network as a tree grown from the HQs.
    powerTrunk: function () {
      var nodes = [], seen = {}, queue = [], out = [];
      for (var id in S.structures) { var s = S.structures[id]; if (s.alive && s.operational && isPowerNode[s.type]) nodes.push(s); }
      nodes.forEach(function (s) { if (s.type === 8) { seen[s.id] = true; queue.push(s); } });
      while (queue.length) {
        var p = queue.shift(), pc = centre(p);
        nodes.forEach(function (o) {
          if (seen[o.id]) return;
          var oc = centre(o), reach = Math.max(powerCoverage[p.type] || 0, powerCoverage[o.type] || 0);
          var bridge = !near(pc[0], pc[1], oc[0], oc[1], reach) && longReach[p.type] && longReach[o.type] && near(pc[0], pc[1], oc[0], oc[1], 30);
          if (!bridge && !near(pc[0], pc[1], oc[0], oc[1], reach)) return;
          seen[o.id] = true; queue.push(o); out.push([o.id, p.id, bridge ? 1 : 0]);
        });
      }
      return rows(out);
    },
    // id,status,need,needItem,severity per machine row (id,type,state,amount,input,input2,output,
    // craftEndTick,productionEndTick,upgradeEndTick,recipe,enabled,powered,stallCode).
    machineStates: function (packed, nowMs) {
      var out = [];
      String(packed).split(';').forEach(function (line) {
        if (!line) return;
        var f = line.split(',').map(Number), id = f[0], type = f[1], state = f[2];
        var input = f[4], output = f[6], crafting = f[7] > 0 || f[8] > 0, enabled = f[11] === 1, powered = f[12] === 1, stall = f[13];
        if (state === 2 || state === 3) out.push(stall ? [id, 2, [0, 9, 10, 11, 12, 13, 14][stall] || 0, 0, 2] : [id, 1, 0, 0, 0]);
        else if (isMachine[type] && !enabled) out.push([id, 0, 1, 0, 3]);
        else if (powerDraw[type] && !powered) out.push([id, 2, 2, 0, 1]);
        else if (state === 1) out.push([id, 2, 4, 3, 1]);
        else if (!isMachine[type]) out.push([id, 0, 0, 0, 0]);
        else if (output >= 10) out.push([id, 3, 5, 0, 2]);
        else if (crafting || type === 2 || type === 17) out.push([id, 1, 0, 0, 0]);
        else out.push([id, 2, input > 0 ? 6 : 7, 0, 2]);
      });
      return rows(out);
    }
  };

  return { generate: generate, sim: sim, protocol: protocol, client: client };
})();

// The prop scatter (PerimeterProps) over the same generated world: rocks, ore and crystal props and
// the ground bundle for a seed, in the binary layouts that 004 PropData and GroundData read. The
// build also ships this file as Perimeter/Generated/perimeter-props.js, the script PropScatter runs.
var PerimeterProps = (function () {
  'use strict';
  var job = null;

  // A little-endian byte writer that grows as it goes.
  function Writer() { this.bytes = new Uint8Array(1 << 16); this.view = new DataView(this.bytes.buffer); this.at = 0; }
  Writer.prototype.room = function (n) {
    if (this.at + n <= this.bytes.length) return;
    var grown = new Uint8Array(Math.max(this.bytes.length * 2, this.at + n));
    grown.set(this.bytes);
    this.bytes = grown; this.view = new DataView(grown.buffer);
  };
  Writer.prototype.u32 = function (v) { this.room(4); this.view.setUint32(this.at, v >>> 0, true); this.at += 4; };
  Writer.prototype.f32 = function (v) { this.room(4); this.view.setFloat32(this.at, v, true); this.at += 4; };
  Writer.prototype.text = function (s, sized) {
    if (sized) this.u32(s.length);
    this.room(s.length);
    for (var i = 0; i < s.length; i++) this.bytes[this.at++] = s.charCodeAt(i) & 127;
  };
  Writer.prototype.floats = function (list) {
    var f = list instanceof Float32Array ? list : new Float32Array(list);
    this.room(f.length * 4);
    this.bytes.set(new Uint8Array(f.buffer, f.byteOffset, f.length * 4), this.at);
    this.at += f.length * 4;
  };
  Writer.prototype.done = function () { return this.bytes.slice(0, this.at); };

  function rng(seed) {
    var a = seed >>> 0;
    return function () { a = Math.imul(a ^ (a >>> 16), 0x45d9f3b) + 0x9e3779b9 | 0; return ((a ^ (a >>> 15)) >>> 0) / 4294967296; };
  }

  // Lattice heights as 004 TerrainField builds them: each vertex the mean of the cells touching
  // it, with the ponds carved as dishes below the lowest ground on their rim.
  function lattice(map) {
    var size = map.size, verts = size + 1, h = new Float32Array(verts * verts), e = map.elevation;
    // Off the map the nearest cell counts twice, which gives the same mean over the cells on it.
    for (var j = 0; j < verts; j++) {
      var y0 = Math.max(0, j - 1) * size, y1 = Math.min(size - 1, j) * size;
      for (var i = 0; i < verts; i++) {
        var x0 = Math.max(0, i - 1), x1 = Math.min(size - 1, i);
        h[j * verts + i] = (e[y0 + x0] + e[y0 + x1] + e[y1 + x0] + e[y1 + x1]) / 4;
      }
    }
    function at(i, j) { i = Math.max(0, Math.min(size, i)); j = Math.max(0, Math.min(size, j)); return h[j * verts + i]; }
    function bilinear(x, z) {
      x = Math.max(0, Math.min(size, x)); z = Math.max(0, Math.min(size, z));
      var i = Math.min(Math.floor(x), size - 1), j = Math.min(Math.floor(z), size - 1), fx = x - i, fz = z - j;
      var top = at(i, j) + (at(i + 1, j) - at(i, j)) * fx, bottom = at(i, j + 1) + (at(i + 1, j + 1) - at(i, j + 1)) * fx;
      return top + (bottom - top) * fz;
    }
    map.ponds.forEach(function (p) {
      var level = Infinity;
      for (var a = 0; a < 32; a++) {
        var t = a / 32 * Math.PI * 2;
        level = Math.min(level, bilinear(p.x + Math.cos(t) * p.radius, p.z + Math.sin(t) * p.radius));
      }
      for (var j = Math.max(0, Math.floor(p.z - p.radius)); j <= Math.min(size, Math.ceil(p.z + p.radius)); j++) {
        for (var i = Math.max(0, Math.floor(p.x - p.radius)); i <= Math.min(size, Math.ceil(p.x + p.radius)); i++) {
          var r = Math.sqrt((i - p.x) * (i - p.x) + (j - p.z) * (j - p.z)) / p.radius;
          if (r < 1) h[j * verts + i] = Math.min(h[j * verts + i], Math.fround(level - p.depth * (1 - r * r)));
        }
      }
    });
    return h;
  }

  // Pool meshes: a squat rock and a tall crystal, both eight-faced, coloured per vertex.
  function mesh(height, colour) {
    var p = [[0.5, 0, 0], [0, 0, 0.5], [-0.5, 0, 0], [0, 0, -0.5], [0, height, 0], [0, -0.2, 0]], pos = [], nor = [], col = [], idx = [];
    [[4, 0, 1], [4, 1, 2], [4, 2, 3], [4, 3, 0], [5, 1, 0], [5, 2, 1], [5, 3, 2], [5, 0, 3]].forEach(function (tri) {
      var a = p[tri[0]], b = p[tri[1]], c = p[tri[2]];
      var ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2], vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
      var nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx, l = Math.sqrt(nx * nx + ny * ny + nz * nz);
      tri.forEach(function (v) { idx.push(pos.length / 3); pos.push(p[v][0], p[v][1], p[v][2]); nor.push(nx / l, ny / l, nz / l); col.push(colour[0], colour[1], colour[2]); });
    });
    return { pos: pos, nor: nor, col: col, idx: idx };
  }

  function scatter(j) {
    var map = j.map, size = map.size, verts = size + 1, h = j.heights, rand = rng(j.seed ^ 0x9e3779b9);
    function cellHeight(x, y) { return (h[y * verts + x] + h[y * verts + x + 1] + h[(y + 1) * verts + x] + h[(y + 1) * verts + x + 1]) / 4; }
    function instance(list, x, y, scale, tint) {
      var a = rand() * Math.PI * 2, c = Math.cos(a) * scale, s = Math.sin(a) * scale;
      list.push({ x: x + 0.5, y: y + 0.5, h: cellHeight(x, y), c: c, s: s, scale: scale, tint: tint });
    }
    var rocks = [], ore = [], crystal = [], node = {};
    map.nodes.forEach(function (n) {
      node[n.y * size + n.x] = true;
      if (n.resource === 'crystal') instance(crystal, n.x, n.y, n.rich ? 0.9 : 0.7, [0.35, 0.8, 1]);
      else instance(ore, n.x, n.y, n.rich ? 0.8 : 0.6, [0.37, 0.23, 0.15]);
    });
    for (var by = 0; by < size; by += 8) {
      for (var bx = 0; bx < size; bx += 8) {
        if (rand() > 0.35) continue;
        var x = bx + Math.floor(rand() * 8), y = by + Math.floor(rand() * 8), k = y * size + x;
        if (map.water[k] || node[k] || map.classification[k] === 2) continue;
        var g = 0.4 + rand() * 0.2;
        instance(rocks, x, y, 0.3 + rand() * 0.6, [g, g * 0.95, g * 0.9]);
      }
    }
    var pools = [
      { name: 'scatter rocks', mesh: mesh(0.6, [0.55, 0.53, 0.5]), items: rocks },
      { name: 'ore node rocks', mesh: mesh(0.7, [0.5, 0.4, 0.35]), items: ore },
      { name: 'crystal node clusters', mesh: mesh(1.6, [0.7, 0.9, 1]), items: crystal }
    ];
    var w = new Writer();
    w.text('PENV'); w.u32(3); w.u32(j.seed); w.u32(j.players); w.u32(pools.length);
    pools.forEach(function (pool) {
      var m = pool.mesh, chunks = {};
      w.text(pool.name, true); w.u32(1); w.f32(0); w.f32(1);
      w.u32(m.pos.length / 3); w.u32(m.idx.length);
      w.floats(m.pos); w.floats(m.nor); w.floats(m.col);
      m.idx.forEach(function (i) { w.u32(i); });
      // Instances group by 64-cell chunks, each with its bounds and bounding sphere.
      pool.items.forEach(function (it) { var key = Math.floor(it.y / 64) * 8 + Math.floor(it.x / 64); (chunks[key] = chunks[key] || []).push(it); });
      var keys = Object.keys(chunks);
      w.u32(keys.length);
      keys.forEach(function (key) {
        var list = chunks[key], lo = [Infinity, Infinity, Infinity], hi = [-Infinity, -Infinity, -Infinity];
        list.forEach(function (it) {
          lo = [Math.min(lo[0], it.x - it.scale), Math.min(lo[1], it.h - it.scale), Math.min(lo[2], it.y - it.scale)];
          hi = [Math.max(hi[0], it.x + it.scale), Math.max(hi[1], it.h + 2 * it.scale), Math.max(hi[2], it.y + it.scale)];
        });
        var cx = (lo[0] + hi[0]) / 2, cy = (lo[1] + hi[1]) / 2, cz = (lo[2] + hi[2]) / 2;
        w.u32(list.length); w.floats(lo.concat(hi));
        w.floats([cx, cy, cz, Math.sqrt((hi[0] - cx) * (hi[0] - cx) + (hi[1] - cy) * (hi[1] - cy) + (hi[2] - cz) * (hi[2] - cz))]);
        list.forEach(function (it) {
          w.floats([it.c, 0, it.s, it.x, 0, it.scale, 0, it.h, -it.s, 0, it.c, it.y, it.tint[0], it.tint[1], it.tint[2], 0, 0, 0]);
        });
      });
    });
    return w.done();
  }

  // The ground bundle: lattice heights, normals, wetness near the ponds, flat temperature and sky,
  // one-texel placeholder textures, and the substrate sites with their branches.
  function ground(j) {
    var map = j.map, size = map.size, verts = size + 1, cells = verts * verts, h = j.heights;
    var normals = new Float32Array(cells * 3), wet = new Float32Array(cells), warm = new Float32Array(cells).fill(0.5), sky = new Float32Array(cells).fill(1);
    for (var z = 0; z < verts; z++) {
      for (var x = 0; x < verts; x++) {
        var k = z * verts + x, nx = h[z * verts + Math.max(0, x - 1)] - h[z * verts + Math.min(size, x + 1)];
        var nz = h[Math.max(0, z - 1) * verts + x] - h[Math.min(size, z + 1) * verts + x], l = Math.sqrt(nx * nx + 4 + nz * nz);
        normals[k * 3] = nx / l; normals[k * 3 + 1] = 2 / l; normals[k * 3 + 2] = nz / l;
      }
    }
    map.ponds.forEach(function (p) {
      var r = p.radius + 2;
      for (var z = Math.max(0, Math.floor(p.z - r)); z <= Math.min(size, Math.ceil(p.z + r)); z++)
        for (var x = Math.max(0, Math.floor(p.x - r)); x <= Math.min(size, Math.ceil(p.x + r)); x++)
          if ((x - p.x) * (x - p.x) + (z - p.z) * (z - p.z) <= r * r) wet[z * verts + x] = 1;
    });
    var w = new Writer();
    w.text('PGND'); w.u32(1); w.u32(size); w.u32(verts);
    w.floats(h); w.floats(normals); w.floats(wet); w.floats(warm); w.floats(sky);
    [[118, 108, 92, 255], [128, 128, 128, 255], [128, 128, 255, 255], [0, 0, 0, 0], [0, 0, 0, 0]].forEach(function (texel) {
      w.u32(1); w.room(4); texel.forEach(function (b) { w.bytes[w.at++] = b; });
    });
    w.u32(0); w.u32(0);
    w.u32(map.substrateSites.length);
    map.substrateSites.forEach(function (site) {
      w.u32(site.id); w.f32(site.x + 1.5); w.f32(site.y + 1.5); w.u32(site.branches.length);
      site.branches.forEach(function (line) { w.u32(line.length); line.forEach(function (pt) { w.f32(pt.x); w.f32(pt.y); }); });
    });
    return w.done();
  }

  var props = {
    result: null, ground: null, error: '', ms: 0, groundMs: 0,
    start: function (seed, players, mapType) {
      job = { seed: seed, players: players, mapType: mapType, step: 0 };
      props.result = null; props.ground = null; props.error = ''; props.ms = 0; props.groundMs = 0;
    },
    // One step of the pass per call: 0 while working, 1 when done, 2 on an error.
    pump: function () {
      if (!job) { props.error = 'PerimeterProps.start was not called'; return 2; }
      var t = performance.now();
      try {
        if (job.step === 0) {
          job.map = PerimeterRules.generate(job.seed, job.players, job.mapType);
          job.heights = lattice(job.map);
        } else if (job.step === 1) props.result = scatter(job);
        else if (job.step === 2) props.ground = ground(job);
        else return 1;
      } catch (e) {
        props.error = String(e && e.stack || e);
        return 2;
      }
      if (job.step === 2) props.groundMs += performance.now() - t; else props.ms += performance.now() - t;
      job.step++;
      return 0;
    }
  };
  return props;
})();
