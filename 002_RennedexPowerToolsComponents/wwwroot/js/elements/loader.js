// <rennedex-loader>: PLACEHOLDER, to be written.
export default class RennedexLoader extends HTMLElement {
}
