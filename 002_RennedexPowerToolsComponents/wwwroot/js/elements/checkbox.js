// <rennedex-checkbox>: PLACEHOLDER, to be written.
export default class RennedexCheckbox extends HTMLElement {
}
