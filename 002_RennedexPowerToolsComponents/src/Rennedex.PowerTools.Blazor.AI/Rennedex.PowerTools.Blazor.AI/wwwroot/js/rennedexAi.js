// rennedexAi.js: browser side of AI proxy mode, used only when the host registers IRennedexAiProxyMarker and routes
// AI calls through a server proxy of its own. The library ships no proxy endpoint, so these answer as a browser with
// no proxy session: not signed in, no live model list (the components then use AiModelCatalog.Fallback), and a key
// that cannot be activated here.
//
// Exports: authStatus() → {active, demo, vendors, text, vision, image}; listModels(vendor, capability) →
// {ok, models, errorMessage}; activateKey({vendor, key}).

export async function authStatus() {
    return { active: false, demo: false, vendors: [], text: null, vision: null, image: null };
}

export async function listModels(vendor, capability) {
    return { ok: false, models: [], errorMessage: `No AI proxy answers for ${vendor} ${capability}.` };
}

export async function activateKey({ vendor }) {
    throw new Error(`No AI proxy to activate a ${vendor} key with.`);
}
