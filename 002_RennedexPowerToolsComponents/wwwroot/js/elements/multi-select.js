// <rennedex-multi-select>: PLACEHOLDER, to be written.
export default class RennedexMultiSelect extends HTMLElement {
}
