// Stand-in for the tactical sign generator's data file organisationen.ts (the generator bundle and its data are not in
// this repository): a few entries in the plainest form TaktikRepoOptionsLoader reads, flat objects
// { id, label }. Copied beside the app as taktik/data/organisationen.ts, where View_TaktikZeichen loads its pickers from.
export const organisationen = [
  { id: 'feuerwehr', label: 'Feuerwehr' },
  { id: 'thw', label: 'THW' },
  { id: 'rettungsdienst', label: 'Rettungsdienst' },
  { id: 'polizei', label: 'Polizei' },
];
