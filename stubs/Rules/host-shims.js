// Stand-in for the rules bundle's host shims: what a browser or Node would give the bundle and a
// bare script engine lacks. Loaded before the bundle (and before the props script).
(function (g) {
  'use strict';
  // Logs go to the host's __host.log(level, text) when the host gives one.
  function sink(level) {
    return function () {
      var text = Array.prototype.map.call(arguments, function (a) {
        return typeof a === 'string' ? a : JSON.stringify(a);
      }).join(' ');
      if (typeof __host === 'object' && __host !== null) __host.log(level, text);
    };
  }
  if (typeof g.console === 'undefined') {
    g.console = { log: sink('log'), info: sink('log'), debug: sink('log'), warn: sink('warn'), error: sink('error') };
  }
  if (typeof g.performance === 'undefined') {
    g.performance = { now: function () { return Date.now(); } };
  }
})(globalThis);
