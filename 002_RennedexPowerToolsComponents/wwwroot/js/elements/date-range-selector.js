// <rennedex-date-range-selector>: PLACEHOLDER, to be written.
export default class RennedexDateRangeSelector extends HTMLElement {
}
