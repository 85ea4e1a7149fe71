// Stand-in for the tactical sign generator bundle (taktische-zeichen-generator.iife.js) that
// View_TaktikZeichen inlines into its preview page; the bundle itself is not in this repository.
// TaktischeZeichenGenerator.render(state) returns an SVG: the sign's frame with its name inside and
// the additional text (zusatztext) below; the chosen keys (grundzeichen, organisation, einheit,
// verwaltungsstufe, funktion, fachaufgabe) are written into the SVG's data attributes.
(function () {
  function esc(text) {
    return String(text == null ? '' : text).replace(/[&<>"]/g, function (c) {
      return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c];
    });
  }
  function render(state) {
    state = state || {};
    var keys = ['grundzeichen', 'organisation', 'einheit', 'verwaltungsstufe', 'funktion', 'fachaufgabe'];
    var data = keys.map(function (k) { return state[k] ? ' data-' + k + '="' + esc(state[k]) + '"' : ''; }).join('');
    return '<svg xmlns="http://www.w3.org/2000/svg" width="200" height="140" viewBox="0 0 200 140"' + data + '>' +
      '<rect x="10" y="10" width="180" height="100" fill="#ffffff" stroke="#000000" stroke-width="4"/>' +
      '<text x="100" y="68" font-family="sans-serif" font-size="22" text-anchor="middle">' + esc(state.name) + '</text>' +
      '<text x="100" y="132" font-family="sans-serif" font-size="14" text-anchor="middle">' + esc(state.zusatztext) + '</text>' +
      '</svg>';
  }
  window.TaktischeZeichenGenerator = { render: render };
})();
