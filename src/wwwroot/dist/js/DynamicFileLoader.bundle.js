// Browser side of Substantive.Blazor.JSInterop: adds and removes <script> and <link> elements in
// the document's head. Both DomFileInjectorJSRuntime and DomFileInjectorJSHost import this module
// and call the functions below with their arguments in this order.

const TAG_ATTRIBUTE = 'data-dynamic-file-tag';

// Sets each attribute whose value is not null (or undefined).
function setAttributes(element, attributes) {
    for (const [name, value] of Object.entries(attributes)) {
        if (value !== null && value !== undefined) {
            element.setAttribute(name, value);
        }
    }
}

// Appends the element to the head and resolves true on its load event, or false on its error
// event, after removing the failed element.
function appendAndWait(element) {
    return new Promise(resolve => {
        element.addEventListener('load', () => resolve(true), { once: true });
        element.addEventListener('error', () => {
            element.remove();
            resolve(false);
        }, { once: true });
        document.head.appendChild(element);
    });
}

function removeElements(selector, attribute, value) {
    for (const element of document.querySelectorAll(selector)) {
        if (element.getAttribute(attribute) === value) {
            element.remove();
        }
    }
}

export function loadJavaScriptFile(scriptSrc, scriptType, async, defer, integrity, crossOrigin, noModule,
    referrerPolicy, nonce, fetchPriority, tag) {
    const script = document.createElement('script');
    // A script added by code runs as soon as it loads unless async is turned off.
    script.async = !!async;
    script.defer = !!defer;
    script.noModule = !!noModule;
    setAttributes(script, {
        type: scriptType,
        integrity: integrity,
        crossorigin: crossOrigin,
        referrerpolicy: referrerPolicy,
        nonce: nonce,
        fetchpriority: fetchPriority,
        [TAG_ATTRIBUTE]: tag,
        src: scriptSrc
    });
    return appendAndWait(script);
}

export async function unloadJavaScriptFile(scriptSrc) {
    removeElements('script[src]', 'src', scriptSrc);
}

export async function unloadJavaScriptFileByTag(tag) {
    removeElements(`script[${TAG_ATTRIBUTE}]`, TAG_ATTRIBUTE, tag);
}

export function loadCSSFile(src, integrity, crossOrigin, referrerPolicy, media, nonce, fetchPriority, tag) {
    const link = document.createElement('link');
    setAttributes(link, {
        rel: 'stylesheet',
        integrity: integrity,
        crossorigin: crossOrigin,
        referrerpolicy: referrerPolicy,
        media: media,
        nonce: nonce,
        fetchpriority: fetchPriority,
        [TAG_ATTRIBUTE]: tag,
        href: src
    });
    return appendAndWait(link);
}

export async function unloadCSSFile(src) {
    removeElements('link[rel="stylesheet"][href]', 'href', src);
}

export async function unloadCSSFileByTag(tag) {
    removeElements(`link[rel="stylesheet"][${TAG_ATTRIBUTE}]`, TAG_ATTRIBUTE, tag);
}

export async function loadAssetFile(src, crossOrigin, referrerPolicy, nonce, fetchPriority) {
    const link = document.createElement('link');
    // A preload link fetches only with a valid "as"; "fetch" suits a file of any kind.
    setAttributes(link, {
        rel: 'preload',
        as: 'fetch',
        crossorigin: crossOrigin,
        referrerpolicy: referrerPolicy,
        nonce: nonce,
        fetchpriority: fetchPriority,
        href: src
    });
    // A preload "as fetch" fires load even on an error status, so the status that resource timing
    // recorded for the file decides as well.
    const loaded = await appendAndWait(link);
    const status = performance.getEntriesByName(link.href).pop()?.responseStatus ?? 0;
    if (loaded && status >= 400) {
        link.remove();
        return false;
    }
    return loaded;
}
