// <rennedex-date-time-selector>: PLACEHOLDER, to be written.
export default class RennedexDateTimeSelector extends HTMLElement {
}
