// <rennedex-date-selector>: PLACEHOLDER, to be written.
export default class RennedexDateSelector extends HTMLElement {
}
