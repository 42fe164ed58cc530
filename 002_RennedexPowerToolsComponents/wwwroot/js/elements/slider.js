// <rennedex-slider>: PLACEHOLDER, to be written.
export default class RennedexSlider extends HTMLElement {
}
