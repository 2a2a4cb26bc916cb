// Prompt templates page: a click sends templateSelect with the template's prompt; Close sends templateClose.
(function () {
  var templates = [
    ["Daylight exterior", "Photorealistic architectural rendering, sunny day, soft shadows, high detail."],
    ["Dusk exterior", "Photorealistic architectural rendering at dusk, warm interior lights, blue hour sky."],
    ["Interior", "Photorealistic interior rendering, natural light from the windows, realistic materials."],
    ["Aerial", "Aerial view, photorealistic urban context, trees and streets, clear sky."],
    ["Sketch", "Hand-drawn architectural sketch, pencil lines, light watercolor wash."]
  ];
  if (document.documentElement.getAttribute("data-theme") === "Dark") document.body.className = "dark";
  var list = document.getElementById("list");
  templates.forEach(function (t) {
    var b = document.createElement("button");
    b.textContent = t[0]; b.title = t[1];
    b.onclick = function () { window.chrome.webview.postMessage({ action: "templateSelect", prompt: t[1] }); };
    var row = document.createElement("div"); row.className = "row"; row.appendChild(b);
    row.appendChild(document.createTextNode(" " + t[1])); list.appendChild(row);
  });
  document.getElementById("btnClose").onclick = function () { window.chrome.webview.postMessage({ action: "templateClose" }); };
})();
