// <rennedex-text-input>: PLACEHOLDER, to be written.
export default class RennedexTextInput extends HTMLElement {
}
