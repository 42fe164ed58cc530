// <rennedex-dropdown>: PLACEHOLDER, to be written.
export default class RennedexDropdown extends HTMLElement {
}
