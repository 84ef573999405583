// Stand-in for the rules check's hashing helpers (MapHash): SHA-256 over bytes, and a map digest.
var MapHash = (function () {
  'use strict';
  var K = [];
  (function () {
    // The first 32 bits of the fractional cube roots of the first 64 primes.
    for (var c = 2, found = 0; found < 64; c++) {
      var prime = true;
      for (var d = 2; d * d <= c; d++) if (c % d === 0) { prime = false; break; }
      if (prime) { K.push((Math.pow(c, 1 / 3) % 1) * 4294967296 | 0); found++; }
    }
  })();
  function hex(words) {
    return words.map(function (w) { return ('00000000' + (w >>> 0).toString(16)).slice(-8); }).join('');
  }
  // SHA-256 of a Uint8Array, as lowercase hex.
  function sha256(bytes) {
    var h = [0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19];
    var total = ((bytes.length + 9 + 63) >> 6) << 6, msg = new Uint8Array(total), w = new Int32Array(64);
    msg.set(bytes);
    msg[bytes.length] = 0x80;
    var bits = bytes.length * 8;
    for (var b = 0; b < 8; b++) msg[total - 1 - b] = b < 4 ? (bits >>> (8 * b)) & 255 : Math.floor(bits / 4294967296 / Math.pow(256, b - 4)) & 255;
    for (var off = 0; off < total; off += 64) {
      for (var i = 0; i < 16; i++) w[i] = (msg[off + 4 * i] << 24) | (msg[off + 4 * i + 1] << 16) | (msg[off + 4 * i + 2] << 8) | msg[off + 4 * i + 3];
      for (i = 16; i < 64; i++) {
        var x = w[i - 15], y = w[i - 2];
        var s0 = ((x >>> 7) | (x << 25)) ^ ((x >>> 18) | (x << 14)) ^ (x >>> 3);
        var s1 = ((y >>> 17) | (y << 15)) ^ ((y >>> 19) | (y << 13)) ^ (y >>> 10);
        w[i] = w[i - 16] + s0 + w[i - 7] + s1;
      }
      var a = h[0], bb = h[1], c = h[2], d = h[3], e = h[4], f = h[5], g = h[6], hh = h[7];
      for (i = 0; i < 64; i++) {
        var t1 = hh + (((e >>> 6) | (e << 26)) ^ ((e >>> 11) | (e << 21)) ^ ((e >>> 25) | (e << 7))) + ((e & f) ^ (~e & g)) + K[i] + w[i] | 0;
        var t2 = (((a >>> 2) | (a << 30)) ^ ((a >>> 13) | (a << 19)) ^ ((a >>> 22) | (a << 10))) + ((a & bb) ^ (a & c) ^ (bb & c)) | 0;
        hh = g; g = f; f = e; e = d + t1 | 0; d = c; c = bb; bb = a; a = t1 + t2 | 0;
      }
      h[0] = h[0] + a | 0; h[1] = h[1] + bb | 0; h[2] = h[2] + c | 0; h[3] = h[3] + d | 0;
      h[4] = h[4] + e | 0; h[5] = h[5] + f | 0; h[6] = h[6] + g | 0; h[7] = h[7] + hh | 0;
    }
    return hex(h);
  }
  // The bytes of a typed array as they lie in memory.
  function bytesOf(view) { return new Uint8Array(view.buffer, view.byteOffset, view.byteLength); }
  // A 64-bit digest of a generated map: its grids word by word, then its features as JSON.
  function ofMap(map) {
    var a = 0x811c9dc5 | 0, b = 0x01000193 | 0;
    function mix(v) { a = Math.imul(a ^ v, 0x01000193); b = Math.imul(b ^ v, 0x5bd1e995) ^ (b >>> 13); }
    [map.elevation, map.classification, map.water].forEach(function (grid) {
      var bytes = bytesOf(grid), words = new Int32Array(bytes.buffer, bytes.byteOffset, bytes.length >> 2);
      for (var i = 0; i < words.length; i++) mix(words[i]);
    });
    var text = JSON.stringify([map.size, map.hq, map.type, map.nodes, map.titaniumFields, map.meteorCandidates, map.coalSpots,
      map.substrateSites, map.ponds, map.commanderZones.map(function (z) { return [z.axis, z.x, z.y, z.w, z.h, Array.from(z.floor).join('')]; })]);
    for (var i = 0; i < text.length; i++) mix(text.charCodeAt(i));
    return hex([a, b]);
  }
  return { sha256: sha256, bytesOf: bytesOf, ofMap: ofMap };
})();
