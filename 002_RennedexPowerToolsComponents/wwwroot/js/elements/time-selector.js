// <rennedex-time-selector>: PLACEHOLDER, to be written.
export default class RennedexTimeSelector extends HTMLElement {
}
