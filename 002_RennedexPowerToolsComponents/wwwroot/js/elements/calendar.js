// calendar.js: PLACEHOLDER, shared month grid for the date elements, to be written.
export {};
