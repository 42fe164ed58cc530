// <rennedex-switch>: PLACEHOLDER, to be written.
export default class RennedexSwitch extends HTMLElement {
}
