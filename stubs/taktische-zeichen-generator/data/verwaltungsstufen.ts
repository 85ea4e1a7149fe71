// Stand-in for the tactical sign generator's data file verwaltungsstufen.ts (the generator bundle and its data are not in
// this repository): a few entries in the plainest form TaktikRepoOptionsLoader reads, flat objects
// { id, label }. Copied beside the app as taktik/data/verwaltungsstufen.ts, where View_TaktikZeichen loads its pickers from.
export const verwaltungsstufen = [
  { id: 'gemeinde', label: 'Gemeinde' },
  { id: 'kreis', label: 'Kreis' },
  { id: 'land', label: 'Land' },
  { id: 'bund', label: 'Bund' },
];
