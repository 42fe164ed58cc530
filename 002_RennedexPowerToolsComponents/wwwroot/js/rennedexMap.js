// rennedexMap.js: the Leaflet map behind RennedexMap.
//
// One map per container id, kept in a registry that the map plugins (datapoints, offline storage)
// reach through getMap and getInstanceState. The component draws its own zoom buttons and
// attribution, so Leaflet's controls are off. Tiles are taken from the offline store when it has
// them (getStoredTile), else from the provider's URL.
//
// Exports: init, dispose, getMap, getInstanceState, setTileProvider, addMarker, updateMarker,
// removeMarker, addShape, removeShape, loadGeoJson, loadGeoJsonFromUrl, removeGeoJsonLayer,
// setView, panTo, setZoom, fitBounds, invalidateSize.
// Calls .NET: OnMapClick, OnViewChanged, OnViewChangedForPlugins, OnMarkerClick, OnMarkerDragEnd,
// OnGeoJsonClick.

import * as L from '../lib/leaflet/leaflet-src.esm.js';
import { getStoredTile } from './rennedexMapOfflineStorage.js';

const LIB = new URL('../lib/leaflet/', import.meta.url).href;
const instances = new Map();

const defaultIcon = L.icon({
    iconUrl: LIB + 'images/marker-icon.png',
    iconRetinaUrl: LIB + 'images/marker-icon-2x.png',
    shadowUrl: LIB + 'images/marker-shadow.png',
    iconSize: [25, 41],
    iconAnchor: [12, 41],
    popupAnchor: [1, -34],
    tooltipAnchor: [16, -28],
    shadowSize: [41, 41],
    className: 'rennedex-map-marker'
});

// A tile layer that shows the stored tile when there is one. The URL is worked out before the
// store is asked, because getTileUrl reads the layer's current zoom.
const StoredTileLayer = L.TileLayer.extend({
    createTile(coords, done) {
        const tile = document.createElement('img');
        tile.alt = '';
        tile.setAttribute('role', 'presentation');
        L.DomEvent.on(tile, 'load', L.Util.bind(this._tileOnLoad, this, done, tile));
        L.DomEvent.on(tile, 'error', L.Util.bind(this._tileOnError, this, done, tile));
        const url = this.getTileUrl(coords);
        Promise.resolve()
            .then(() => getStoredTile(this._url, coords.z, coords.x, coords.y))
            .catch(() => null)
            .then(blob => {
                if (!tile.parentNode) return; // pruned while the store was asked
                if (blob) {
                    const objectUrl = URL.createObjectURL(blob);
                    L.DomEvent.on(tile, 'load error', () => URL.revokeObjectURL(objectUrl));
                    tile.src = objectUrl;
                } else {
                    tile.src = url;
                }
            });
        return tile;
    }
});

// A Leaflet popup built from the component's classes (rennedex-map-popup, -content, -close, -tip)
// instead of Leaflet's own; options.look holds the marker's popup colours and sizes.
const RennedexPopup = L.Popup.extend({
    _initLayout() {
        const container = this._container = L.DomUtil.create('div', 'rennedex-map-popup leaflet-zoom-animated');
        container.style.position = 'absolute';
        const box = this._wrapper = L.DomUtil.create('div', 'rennedex-map-popup-content', container);
        this._contentNode = L.DomUtil.create('div', '', box);
        const close = L.DomUtil.create('button', 'rennedex-map-popup-close', box);
        close.type = 'button';
        close.setAttribute('aria-label', 'Close');
        close.innerHTML = '&times;';
        L.DomEvent.on(close, 'click', () => this.close());
        this._tip = L.DomUtil.create('div', 'rennedex-map-popup-tip', container);
        L.DomEvent.disableClickPropagation(container);
        L.DomEvent.disableScrollPropagation(this._contentNode);

        const look = this.options.look || {};
        if (look.popupBackgroundColor) {
            box.style.background = look.popupBackgroundColor;
            this._tip.style.borderTopColor = look.popupBackgroundColor;
        }
        if (look.popupBorderColor || look.popupBorderWidth) {
            box.style.border = `${look.popupBorderWidth || '1px'} solid ${look.popupBorderColor || 'currentColor'}`;
        }
        if (look.popupBorderRadius) box.style.borderRadius = look.popupBorderRadius;
        if (look.popupMaxWidth) box.style.maxWidth = look.popupMaxWidth;
    },
    // The stylesheet sizes the popup; Leaflet only needs its width to centre it.
    _updateLayout() {
        this._containerWidth = this._container.offsetWidth;
    }
});

function loadCss() {
    const href = LIB + 'leaflet.css';
    if ([...document.styleSheets].some(s => s.href === href) || document.querySelector(`link[href="${href}"]`)) return;
    const link = document.createElement('link');
    link.rel = 'stylesheet';
    link.href = href;
    document.head.appendChild(link);
}

function escapeHtml(text) {
    return String(text).replace(/[&<>"']/g, c => `&#${c.charCodeAt(0)};`);
}

// A .NET callback whose failure (circuit gone, reference disposed) is ignored.
function call(inst, method, ...args) {
    return inst.dotNetRef.invokeMethodAsync(method, ...args).catch(() => { });
}

function tileLayer(p, minZoom, maxZoom) {
    const options = { tileSize: p.tileSize || 256, minZoom, maxZoom };
    if (p.subdomains && p.subdomains.length) options.subdomains = p.subdomains;
    return new StoredTileLayer(p.urlTemplate || '', options);
}

export function getMap(containerId) {
    const inst = instances.get(containerId);
    return inst ? inst.map : null;
}

export function getInstanceState(containerId) {
    const map = getMap(containerId);
    if (!map) return null;
    const c = map.getCenter(), b = map.getBounds(), s = map.getSize();
    return {
        center: { lat: c.lat, lng: c.lng },
        zoom: map.getZoom(),
        bounds: { south: b.getSouth(), west: b.getWest(), north: b.getNorth(), east: b.getEast() },
        size: { width: s.x, height: s.y }
    };
}

export function init(containerId, dotNetRef, options) {
    const el = document.getElementById(containerId);
    if (!el) return;
    if (instances.has(containerId)) dispose(containerId);
    loadCss();
    const o = options || {};
    // A stacking context keeps Leaflet's panes (z-index 400+) under the component's zoom buttons.
    el.style.zIndex = '0';
    const map = L.map(el, {
        zoomControl: false,
        attributionControl: false,
        minZoom: o.minZoom,
        maxZoom: o.maxZoom,
        dragging: o.dragging !== false,
        scrollWheelZoom: o.scrollWheelZoom !== false,
        doubleClickZoom: o.doubleClickZoom !== false
    });
    const inst = {
        map, dotNetRef, minZoom: o.minZoom, maxZoom: o.maxZoom,
        tiles: null, markers: new Map(), shapes: new Map(), geoJson: new Map(), observer: null
    };
    instances.set(containerId, inst);

    map.on('click', e => call(inst, 'OnMapClick', e.latlng.lat, e.latlng.lng));
    // Leaflet ends every pan, zoom and size change with moveend.
    map.on('moveend', () => {
        const c = map.getCenter(), b = map.getBounds();
        call(inst, 'OnViewChanged', c.lat, c.lng, Math.round(map.getZoom()),
            b.getSouth(), b.getWest(), b.getNorth(), b.getEast())
            .then(() => call(inst, 'OnViewChangedForPlugins'));
    });

    inst.tiles = tileLayer(o.tileProvider || {}, o.minZoom, o.maxZoom).addTo(map);
    const center = o.center || { lat: 0, lng: 0 };
    map.setView([center.lat, center.lng], o.zoom ?? 13);
    for (const m of o.markers || []) addMarker(containerId, m);

    if (typeof ResizeObserver === 'function') {
        inst.observer = new ResizeObserver(() => map.invalidateSize());
        inst.observer.observe(el);
    }
}

export function dispose(containerId) {
    const inst = instances.get(containerId);
    if (!inst) return;
    instances.delete(containerId);
    if (inst.observer) inst.observer.disconnect();
    inst.map.off();
    inst.map.remove();
}

export function setTileProvider(containerId, provider) {
    const inst = instances.get(containerId);
    if (!inst) return;
    if (inst.tiles) inst.tiles.remove();
    inst.tiles = tileLayer(provider || {}, inst.minZoom, inst.maxZoom).addTo(inst.map);
}

// ---------------- Markers ----------------

function markerIcon(m) {
    if (m.iconCssClass) {
        const size = m.iconSize || 24;
        const style = `color:${m.iconColor || 'inherit'};font-size:${m.iconFontSize || size + 'px'}`;
        return L.divIcon({
            className: 'rennedex-map-marker rennedex-map-marker-icon',
            html: `<i class="${escapeHtml(m.iconCssClass)}" style="${escapeHtml(style)}"></i>`,
            iconSize: [size, size],
            iconAnchor: [size / 2, size / 2],
            popupAnchor: [0, -size / 2]
        });
    }
    if (m.iconUrl) {
        const size = m.iconSize || 32;
        return L.icon({
            iconUrl: m.iconUrl,
            iconSize: [size, size],
            iconAnchor: [size / 2, size],
            popupAnchor: [0, -size],
            className: 'rennedex-map-marker'
        });
    }
    return defaultIcon;
}

const iconKey = m => JSON.stringify([m.title, m.iconUrl, m.iconSize, m.iconCssClass, m.iconColor, m.iconFontSize]);
const popupKey = m => JSON.stringify([m.popupBackgroundColor, m.popupBorderColor, m.popupBorderRadius,
    m.popupBorderWidth, m.popupMaxWidth]);

function setPopup(marker, m) {
    const key = popupKey(m);
    if (!m.popupHtml) {
        marker.unbindPopup();
    } else if (marker.getPopup() && marker._rennedexPopupKey === key) {
        if (marker.getPopup().getContent() !== m.popupHtml) marker.setPopupContent(m.popupHtml);
    } else {
        marker.unbindPopup();
        marker.bindPopup(new RennedexPopup({ offset: [0, -2], look: m }).setContent(m.popupHtml));
    }
    marker._rennedexPopupKey = key;
}

export function addMarker(containerId, m) {
    const inst = instances.get(containerId);
    if (!inst || !m) return;
    removeMarker(containerId, m.id);
    const marker = L.marker([m.lat, m.lng], {
        icon: markerIcon(m),
        title: m.title || '',
        alt: m.title || 'Marker',
        draggable: !!m.draggable
    });
    marker._rennedexIconKey = iconKey(m);
    setPopup(marker, m);
    marker.on('click', () => call(inst, 'OnMarkerClick', m.id));
    marker.on('dragend', () => {
        const p = marker.getLatLng();
        call(inst, 'OnMarkerDragEnd', m.id, p.lat, p.lng);
    });
    marker.addTo(inst.map);
    inst.markers.set(m.id, marker);
}

// Updated in place, so an open popup stays open when the page re-renders.
export function updateMarker(containerId, markerId, m) {
    const inst = instances.get(containerId);
    const marker = inst && inst.markers.get(markerId);
    if (!marker || !m) return addMarker(containerId, m);
    const p = marker.getLatLng();
    if (p.lat !== m.lat || p.lng !== m.lng) marker.setLatLng([m.lat, m.lng]);
    const key = iconKey(m);
    if (marker._rennedexIconKey !== key) {
        marker._rennedexIconKey = key;
        marker.options.title = m.title || '';
        marker.options.alt = m.title || 'Marker';
        marker.setIcon(markerIcon(m));
        // A div icon's element is reused, and Leaflet sets the title only on a new element.
        const el = marker.getElement();
        if (el) el.title = m.title || '';
    }
    marker.options.draggable = !!m.draggable;
    if (marker.dragging) {
        if (m.draggable) marker.dragging.enable();
        else marker.dragging.disable();
    }
    setPopup(marker, m);
}

export function removeMarker(containerId, markerId) {
    const inst = instances.get(containerId);
    const marker = inst && inst.markers.get(markerId);
    if (!marker) return;
    marker.remove();
    inst.markers.delete(markerId);
}

// ---------------- Shapes and GeoJSON ----------------

// Stroke and fill options; opacity scales both. A polyline is all stroke, so showBorder only
// applies to filled shapes.
function pathStyle(o, filled) {
    const opacity = o.opacity ?? 1;
    return {
        color: o.strokeColor,
        weight: o.strokeWeight,
        opacity: (o.strokeOpacity ?? 1) * opacity,
        dashArray: o.dashArray || null,
        fillColor: o.fillColor,
        fillOpacity: (o.fillOpacity ?? 0.2) * opacity,
        stroke: !filled || o.showBorder !== false
    };
}

// "always" gives a permanent label at the shape's centre, "hover" one shown under the pointer.
function bindLabel(layer, html, mode) {
    layer.bindTooltip(html, {
        permanent: mode !== 'hover',
        direction: 'center',
        className: 'rennedex-map-shape-label'
    });
}

export function addShape(containerId, s) {
    const inst = instances.get(containerId);
    if (!inst || !s) return;
    const points = (s.points || []).map(p => [p.lat, p.lng]);
    let layer;
    if (s.type === 'polyline') layer = L.polyline(points, pathStyle(s, false));
    else if (s.type === 'polygon') layer = L.polygon(points, pathStyle(s, true));
    else if (s.type === 'circle') layer = L.circle([s.center.lat, s.center.lng], { ...pathStyle(s, true), radius: s.radius });
    else return;
    const label = s.labelHtml || (s.label ? escapeHtml(s.label) : '');
    if (label) bindLabel(layer, label, s.labelShowMode);
    layer.addTo(inst.map);
    // Several shapes may share an id; removeShape removes them all.
    if (!inst.shapes.has(s.id)) inst.shapes.set(s.id, []);
    inst.shapes.get(s.id).push(layer);
}

export function removeShape(containerId, shapeId) {
    const inst = instances.get(containerId);
    if (!inst || !inst.shapes.has(shapeId)) return;
    for (const layer of inst.shapes.get(shapeId)) layer.remove();
    inst.shapes.delete(shapeId);
}

function showGeoJson(containerId, data, o) {
    const inst = instances.get(containerId);
    if (!inst) return;
    removeGeoJsonLayer(containerId, o.layerId);
    const layer = L.geoJSON(data, {
        style: () => pathStyle(o, true),
        pointToLayer: (feature, latlng) => L.marker(latlng, { icon: defaultIcon }),
        onEachFeature: (feature, featureLayer) => {
            const props = feature.properties;
            if (o.labelProperty && props && props[o.labelProperty] != null) {
                bindLabel(featureLayer, escapeHtml(props[o.labelProperty]), o.labelShowMode);
            }
            featureLayer.on('click', e => call(inst, 'OnGeoJsonClick', o.layerId,
                feature.id == null ? null : String(feature.id), e.latlng.lat, e.latlng.lng,
                props ? JSON.stringify(props) : null));
        }
    }).addTo(inst.map);
    inst.geoJson.set(o.layerId, layer);
    if (o.fitBounds && layer.getBounds().isValid()) inst.map.fitBounds(layer.getBounds());
}

export function loadGeoJson(containerId, text, options) {
    try {
        showGeoJson(containerId, JSON.parse(text), options || {});
    } catch (err) {
        console.warn('[rennedexMap] GeoJSON not loaded:', err);
    }
}

// The URL is relative to the page.
export async function loadGeoJsonFromUrl(containerId, url, options) {
    try {
        const response = await fetch(new URL(url, document.baseURI));
        if (!response.ok) throw new Error(`${response.status} ${response.statusText}`);
        showGeoJson(containerId, await response.json(), options || {});
    } catch (err) {
        console.warn('[rennedexMap] GeoJSON not loaded from ' + url + ':', err);
    }
}

export function removeGeoJsonLayer(containerId, layerId) {
    const inst = instances.get(containerId);
    const layer = inst && inst.geoJson.get(layerId);
    if (!layer) return;
    layer.remove();
    inst.geoJson.delete(layerId);
}

// ---------------- View ----------------

export function setView(containerId, lat, lng, zoom) {
    getMap(containerId)?.setView([lat, lng], zoom);
}

export function panTo(containerId, lat, lng) {
    getMap(containerId)?.panTo([lat, lng]);
}

export function setZoom(containerId, zoom) {
    getMap(containerId)?.setZoom(zoom);
}

export function fitBounds(containerId, swLat, swLng, neLat, neLng) {
    getMap(containerId)?.fitBounds([[swLat, swLng], [neLat, neLng]]);
}

export function invalidateSize(containerId) {
    getMap(containerId)?.invalidateSize();
}
