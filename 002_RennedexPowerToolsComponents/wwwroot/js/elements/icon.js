// <rennedex-icon>: PLACEHOLDER, to be written.
export default class RennedexIcon extends HTMLElement {
}
