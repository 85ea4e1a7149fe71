// Stand-in for the tactical sign generator's data file funktionen.ts (the generator bundle and its data are not in
// this repository): a few entries in the plainest form TaktikRepoOptionsLoader reads, flat objects
// { id, label }. Copied beside the app as taktik/data/funktionen.ts, where View_TaktikZeichen loads its pickers from.
export const funktionen = [
  { id: 'fuehrung', label: 'Führung' },
  { id: 'einsatzleiter', label: 'Einsatzleiter' },
  { id: 'abschnittsleiter', label: 'Abschnittsleiter' },
];
