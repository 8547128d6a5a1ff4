// LanroTec page hook: reports responses of the approved APIs and the game's WebSocket traffic
// through the connector bridge. No cookie, header or credential is read or posted.
(() => {
  const bridge = window.LanroTecConnectorBridge;
  if (!bridge || bridge.hooked) return;
  bridge.hooked = true;

  const nativeFetch = window.fetch;
  window.fetch = async function (input, init) {
    const response = await nativeFetch.call(this, input, init);
    const path = new URL(String(input?.url ?? input), location.href).pathname;
    if (bridge.approvedApis.includes(path)) {
      response.clone().text().then((text) => {
        let body = text;
        try { body = JSON.parse(text); } catch { }
        bridge.post('API_RESPONSE', path, { status: response.status, body });
      }, () => bridge.post('API_RESPONSE', path, { status: response.status }));
    }
    return response;
  };

  const NativeWebSocket = window.WebSocket;
  window.WebSocket = class extends NativeWebSocket {
    constructor(...args) {
      super(...args);
      this.addEventListener('open', () => bridge.post('WS_STATUS', 'open', {}));
      this.addEventListener('close', (event) => bridge.post('WS_STATUS', 'close', { code: event.code }));
      this.addEventListener('message', (event) => {
        let message;
        try { message = JSON.parse(event.data); } catch { return; }
        const name = message?.event ?? message?.type;
        if (typeof name === 'string') bridge.post('WS_EVENT', name, message.data ?? {});
      });
    }
  };

  bridge.post('HOOK_STATUS', 'installed', {});
})();
