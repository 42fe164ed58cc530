// <rennedex-progress-circle>: PLACEHOLDER, to be written.
export default class RennedexProgressCircle extends HTMLElement {
}
