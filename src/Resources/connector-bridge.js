// LanroTec connector bridge: posts the bridge contract to the connector and refreshes the
// approved APIs with the page's own session. No cookie, header or credential is read.
(() => {
  if (window.LanroTecConnectorBridge) return;
  const approvedApis = ['/api/nft-game/round/get-state'];
  // Names are compared lowercased with separators removed, as the connector's JsonRedactor does.
  const isSensitiveName = (name) =>
    /authorization|cookie|token|password|secret|apikey|sessionid/.test(name.toLowerCase().replace(/[^a-z0-9]/g, ''));
  const redact = (value) =>
    Array.isArray(value) ? value.map(redact)
      : value !== null && typeof value === 'object'
        ? Object.fromEntries(Object.entries(value).map(([name, item]) => [name, isSensitiveName(name) ? '[REDACTED]' : redact(item)]))
        : value;

  const post = (type, eventName, payload) =>
    window.chrome?.webview?.postMessage({ schemaVersion: 1, type, eventName, at: Date.now(), payload: redact(payload ?? {}) });

  async function refreshAllowedApis(roundContext) {
    let succeeded = 0;
    let failed = 0;
    for (const path of approvedApis) {
      try {
        const response = await fetch(path, {
          method: 'POST',
          credentials: 'same-origin',
          headers: { 'Content-Type': 'application/json' },
          body: JSON.stringify(roundContext ?? null),
        });
        if (response.ok) succeeded++; else failed++;
      } catch {
        failed++;
      }
    }
    post('HOOK_STATUS', 'api-refresh-complete', { requested: approvedApis.length, succeeded, failed });
  }

  window.LanroTecConnectorBridge = { approvedApis, post, refreshAllowedApis };
})();
