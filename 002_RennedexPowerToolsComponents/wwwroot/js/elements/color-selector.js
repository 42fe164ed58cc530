// <rennedex-color-selector>: PLACEHOLDER, to be written.
export default class RennedexColorSelector extends HTMLElement {
}
