// rennedexGrid.js: RennedexGrid imports this module on its first render but calls nothing in it;
// sorting, paging, editing and selection all run in C#.
export {};
