// AI modeler page: speaks the messages of AIModelerWebForm ({action, ...} out; {action, payload} back).
(function () {
  var $ = function (id) { return document.getElementById(id); };
  var keys = { yoro: "", official: "", custom: "" };
  var endpoints = { yoro: "https://api.yoro.ren/", official: "https://api.openai.com/" };

  function post(msg) { window.chrome.webview.postMessage(msg); }
  function status(text, isError) { $("status").textContent = text || ""; $("status").className = isError ? "status error" : "status"; }
  function applyTheme(theme) { document.body.className = theme === "Dark" ? "dark" : ""; }

  function settings(forceSave) {
    keys[$("endpointType").value] = $("apiKey").value;
    return {
      action: "configSave", saveKey: $("saveKey").checked, forceSave: !!forceSave,
      apiKeyYoro: keys.yoro, apiKeyOfficial: keys.official, apiKeyCustom: keys.custom,
      lastPrompt: $("prompt").value, theme: $("theme").value, endpointType: $("endpointType").value,
      customEndpoint: $("customEndpoint").value, modelPreset: $("modelPreset").value, modelCustom: $("modelCustom").value,
      continuousChat: $("continuousChat").checked
    };
  }

  var handlers = {
    configLoad: function (p) {
      keys.yoro = p.apiKeyYoro || ""; keys.official = p.apiKeyOfficial || ""; keys.custom = p.apiKeyCustom || "";
      if (p.endpointType) $("endpointType").value = p.endpointType;
      $("apiKey").value = keys[$("endpointType").value] || "";
      $("customEndpoint").value = p.customEndpoint || ""; $("prompt").value = p.lastPrompt || "";
      if (p.modelPreset) $("modelPreset").value = p.modelPreset;
      $("modelCustom").value = p.modelCustom || ""; $("continuousChat").checked = !!p.continuousChat;
      if (p.saveKey !== undefined) $("saveKey").checked = p.saveKey;
      if (p.theme) { $("theme").value = p.theme; applyTheme(p.theme); }
      document.documentElement.lang = p.language || document.documentElement.lang;
    },
    configSave: function () { status("Settings saved."); },
    generate: function (p) { $("btnGenerate").disabled = false; if (p.error) status(p.error, true); else { $("script").value = p.script; status("Script generated."); } },
    execute: function (p) { if (p.error) status(p.error, true); else status("Script run in Rhino."); },
    save: function (p) { if (p.error) status(p.error, true); else if (p.saved) status("Script saved."); },
    clipboardCopy: function (p) { if (p.error) status(p.error, true); else status("Copied."); },
    clipboardRead: function (p) { if (p.error) status(p.error, true); else $("prompt").value += p.value || ""; },
    openExternal: function () { },
    error: function (p) { status(p.error, true); }
  };

  window.chrome.webview.addEventListener("message", function (e) {
    var msg = typeof e.data === "string" ? JSON.parse(e.data) : e.data;
    var h = handlers[msg.action];
    if (h) h(msg.payload || {});
  });

  $("endpointType").onchange = function () { $("apiKey").value = keys[$("endpointType").value] || ""; };
  $("apiKey").onchange = function () { keys[$("endpointType").value] = $("apiKey").value; };
  $("theme").onchange = function () { applyTheme($("theme").value); post(settings(true)); };
  $("btnSave").onclick = function () { post(settings(true)); };
  $("btnPaste").onclick = function () { post({ action: "clipboardRead" }); };
  $("help").onclick = function (e) { e.preventDefault(); post({ action: "openExternal", url: "https://www.renmetor.com/" }); };
  $("btnGenerate").onclick = function () {
    post(settings(false));
    var type = $("endpointType").value;
    $("btnGenerate").disabled = true; status("Generating...");
    post({
      action: "generate", apiKey: $("apiKey").value, prompt: $("prompt").value,
      endpointBase: type === "custom" ? $("customEndpoint").value : endpoints[type],
      model: $("modelPreset").value === "custom" ? $("modelCustom").value : $("modelPreset").value,
      continuousChat: $("continuousChat").checked
    });
  };
  $("btnExecute").onclick = function () { post({ action: "execute", script: $("script").value }); };
  $("btnCopy").onclick = function () { post({ action: "clipboardCopy", script: $("script").value }); };
  $("btnSaveScript").onclick = function () { post({ action: "save", script: $("script").value, suggestedName: "AI_Modeler" }); };

  post({ action: "configLoad" });
})();
