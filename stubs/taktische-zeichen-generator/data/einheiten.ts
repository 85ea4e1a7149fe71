// Stand-in for the tactical sign generator's data file einheiten.ts (the generator bundle and its data are not in
// this repository): a few entries in the plainest form TaktikRepoOptionsLoader reads, flat objects
// { id, label }. Copied beside the app as taktik/data/einheiten.ts, where View_TaktikZeichen loads its pickers from.
export const einheiten = [
  { id: 'trupp', label: 'Trupp' },
  { id: 'staffel', label: 'Staffel' },
  { id: 'gruppe', label: 'Gruppe' },
  { id: 'zug', label: 'Zug' },
  { id: 'verband', label: 'Verband' },
];
