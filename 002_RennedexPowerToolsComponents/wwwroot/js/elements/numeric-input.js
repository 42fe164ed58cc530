// <rennedex-numeric-input>: PLACEHOLDER, to be written.
export default class RennedexNumericInput extends HTMLElement {
}
