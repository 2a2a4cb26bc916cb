// AI render page: speaks the messages of AiRenderWebForm ({action, ...} out; {action, payload} back).
(function () {
  var $ = function (id) { return document.getElementById(id); };
  var keys = { yoro: "", official: "", custom: "" };
  var endpoints = { yoro: "https://api.yoro.ren/", official: "https://generativelanguage.googleapis.com/" };
  var base = null, result = null, reference = null, marks = [], drag = null;

  function post(msg) { window.chrome.webview.postMessage(msg); }
  function status(text, isError) { $("status").textContent = text || ""; $("status").className = isError ? "status error" : "status"; }
  function applyTheme(theme) { document.body.className = theme === "Dark" ? "dark" : ""; }

  function draw(img) {
    var c = $("view"), g = c.getContext("2d");
    if (!img) { g.clearRect(0, 0, c.width, c.height); return; }
    var im = new Image();
    im.onload = function () {
      c.width = im.width; c.height = im.height; g.drawImage(im, 0, 0);
      g.strokeStyle = "red"; g.lineWidth = Math.max(2, im.width / 400);
      marks.forEach(function (m) { var b = m.bounds; g.strokeRect(b.x * c.width, b.y * c.height, b.w * c.width, b.h * c.height); });
    };
    im.src = "data:" + img.mime + ";base64," + img.base64;
  }

  function settings(forceSave) {
    keys[$("endpointType").value] = $("apiKey").value;
    return {
      action: "configSave", saveKey: $("saveKey").checked, forceSave: !!forceSave,
      apiKeyYoro: keys.yoro, apiKeyOfficial: keys.official, apiKeyCustom: keys.custom,
      lastPrompt: $("prompt").value, theme: $("theme").value, endpointType: $("endpointType").value,
      customEndpoint: $("customEndpoint").value, customProtocol: $("customProtocol").value, renderMode: $("renderMode").value
    };
  }

  var handlers = {
    configLoad: function (p) {
      keys.yoro = p.apiKeyYoro || ""; keys.official = p.apiKeyOfficial || ""; keys.custom = p.apiKeyCustom || "";
      if (p.endpointType) $("endpointType").value = p.endpointType;
      $("apiKey").value = keys[$("endpointType").value] || "";
      $("customEndpoint").value = p.customEndpoint || ""; $("customProtocol").value = p.customProtocol || "auto";
      $("renderMode").value = p.renderMode || "base"; $("prompt").value = p.lastPrompt || "";
      if (p.saveKey !== undefined) $("saveKey").checked = p.saveKey;
      if (p.theme) { $("theme").value = p.theme; applyTheme(p.theme); }
      document.documentElement.lang = p.language || document.documentElement.lang;
    },
    configSave: function () { status("Settings saved."); },
    capture: function (p) {
      if (p.message) { status(p.message, true); return; }
      base = { base64: p.base64, mime: "image/jpeg", width: p.width, height: p.height }; result = null; marks = [];
      draw(base); status("Captured " + p.width + "x" + p.height);
    },
    render: function (p) {
      $("btnRender").disabled = false;
      if (p.message) { status(p.message, true); return; }
      result = { base64: p.base64, mime: "image/png", width: p.width, height: p.height };
      draw(result); status("Rendered " + p.width + "x" + p.height);
    },
    save: function (p) { if (p.message) status(p.message, true); else if (p.ok) status("Image saved."); },
    clipboardRead: function (p) { if (p.message) status(p.message, true); else $("prompt").value += p.text || ""; },
    templateApply: function (p) { $("prompt").value = p.prompt || ""; },
    openExternal: function () { },
    error: function (p) { status(p.message, true); }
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
  $("btnCapture").onclick = function () { post({ action: "capture", resolutionIndex: +$("resolution").value, aspectRatio: $("aspect").value }); };
  $("btnTemplates").onclick = function () { post({ action: "openTemplateWindow" }); };
  $("btnPaste").onclick = function () { post({ action: "clipboardRead" }); };
  $("help").onclick = function (e) { e.preventDefault(); post({ action: "openExternal", url: "https://www.renmetor.com/" }); };
  $("reference").onchange = function () {
    var f = $("reference").files[0]; if (!f) { reference = null; return; }
    var r = new FileReader();
    r.onload = function () { var s = String(r.result); reference = { mime: f.type || "image/png", base64: s.substring(s.indexOf(",") + 1) }; status("Reference loaded."); };
    r.readAsDataURL(f);
  };
  $("btnRender").onclick = function () {
    if (!base) { status("Capture the view first.", true); return; }
    post(settings(false));
    var type = $("endpointType").value;
    var inpaint = $("renderMode").value === "inpaint";
    $("btnRender").disabled = true; status("Rendering...");
    post({
      action: "render", apiKey: $("apiKey").value, base64: base.base64, baseMime: base.mime, prompt: $("prompt").value,
      sizeParam: ["1K", "2K", "4K"][+$("resolution").value], endpointBase: type === "custom" ? $("customEndpoint").value : endpoints[type],
      endpointProtocol: type === "custom" ? $("customProtocol").value : "gemini",
      referenceBase64: reference ? reference.base64 : "", referenceMime: reference ? reference.mime : "image/png",
      inpaint: inpaint, marks: inpaint ? marks : []
    });
  };
  $("btnCompare").onmousedown = function () { if (base) draw(base); };
  $("btnCompare").onmouseup = function () { draw(result || base); };
  $("btnUseResult").onclick = function () { if (result) { base = result; result = null; marks = []; draw(base); } };
  $("btnSaveImage").onclick = function () { var img = result || base; if (img) post({ action: "save", base64: img.base64, suggestedName: "AI_Render" }); };

  // Inpaint marks: drag a box on the image, then type its note.
  function at(e) { var c = $("view"), r = c.getBoundingClientRect(); return { x: (e.clientX - r.left) / r.width, y: (e.clientY - r.top) / r.height }; }
  $("view").onmousedown = function (e) { if ($("renderMode").value === "inpaint" && base) drag = at(e); };
  $("view").onmouseup = function (e) {
    if (!drag) return;
    var p = at(e), x = Math.min(p.x, drag.x), y = Math.min(p.y, drag.y), w = Math.abs(p.x - drag.x), h = Math.abs(p.y - drag.y);
    drag = null;
    if (w > 0.005 && h > 0.005) { marks.push({ type: "rect", text: window.prompt("Note for this region") || "", bounds: { x: x, y: y, w: w, h: h } }); draw(result || base); }
  };

  post({ action: "configLoad" });
})();
