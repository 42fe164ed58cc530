// <rennedex-progress-bar>: PLACEHOLDER, to be written.
export default class RennedexProgressBar extends HTMLElement {
}
