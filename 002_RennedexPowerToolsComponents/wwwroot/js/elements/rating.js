// <rennedex-rating>: PLACEHOLDER, to be written.
export default class RennedexRating extends HTMLElement {
}
