// Stand-in for the tactical sign generator's data file fachaufgaben.ts (the generator bundle and its data are not in
// this repository): a few entries in the plainest form TaktikRepoOptionsLoader reads, flat objects
// { id, label }. Copied beside the app as taktik/data/fachaufgaben.ts, where View_TaktikZeichen loads its pickers from.
export const fachaufgaben = [
  { id: 'brandbekaempfung', label: 'Brandbekämpfung' },
  { id: 'technische-hilfe', label: 'Technische Hilfe' },
  { id: 'wasserversorgung', label: 'Wasserversorgung' },
  { id: 'rettung', label: 'Rettung' },
];
