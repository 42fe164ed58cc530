// <rennedex-chip>: PLACEHOLDER, to be written.
export default class RennedexChip extends HTMLElement {
}
