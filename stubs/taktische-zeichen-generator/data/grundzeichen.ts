// Stand-in for the tactical sign generator's data file grundzeichen.ts (the generator bundle and its data are not in
// this repository): a few entries in the plainest form TaktikRepoOptionsLoader reads, flat objects
// { id, label }. Copied beside the app as taktik/data/grundzeichen.ts, where View_TaktikZeichen loads its pickers from.
export const grundzeichen = [
  { id: 'taktische-formation', label: 'Taktische Formation' },
  { id: 'befehlsstelle', label: 'Befehlsstelle' },
  { id: 'fahrzeug', label: 'Fahrzeug' },
  { id: 'stelle', label: 'Stelle, Einrichtung' },
  { id: 'person', label: 'Person' },
];
