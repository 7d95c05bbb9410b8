// Console page script: talks to the host through window.chrome.webview and keeps preferences in localStorage.
"use strict";
const $ = id => document.getElementById(id);
const web = window.chrome && window.chrome.webview;
const post = message => { if (web) web.postMessage(message); };
const cue = name => post({ type: "ui-sound", cue: name });
const text = (id, value) => { $(id).textContent = value; };
const el = (tag, content) => { const node = document.createElement(tag); if (content != null) node.textContent = content; return node; };
const button = (label, action) => { const node = el("button", label); node.onclick = action; return node; };

const defaults = {
  uiSounds: true, uiSoundConsole: true, uiSoundTabs: true, uiSoundActions: true, scanChime: false,
  autoUpdates: true, autoDataUpdates: true, hud: true, capture: true, position: "top-right",
  hudPlacement: null, hudStyle: "card", glassWidth: 100, glassHeight: 100, scanEnabled: false,
  scanSide: "center", hudScale: 100, hudText: 100, hudColor: "#e9ae73", hudFont: "system",
  miningHudStyle: "card", watched: []
};
let prefs = Object.assign({}, defaults);
try { Object.assign(prefs, JSON.parse(localStorage.getItem("overlay-preferences")) || {}); } catch (e) { }

function savePrefs() {
  localStorage.setItem("overlay-preferences", JSON.stringify(prefs));
  post(Object.assign({ type: "preferences" }, prefs));
}

function showPrefs() {
  document.querySelectorAll("[data-pref]").forEach(input => {
    const value = prefs[input.dataset.pref];
    if (input.type === "checkbox") input.checked = value; else input.value = value;
    const shown = input.parentNode.querySelector("output");
    if (shown) shown.textContent = value;
  });
  text("placement", prefs.hudPlacement ? "Custom placement saved." : "");
}

document.querySelectorAll("[data-pref]").forEach(input => {
  input.addEventListener(input.type === "range" ? "input" : "change", () => {
    const key = input.dataset.pref;
    prefs[key] = input.type === "checkbox" ? input.checked
      : input.type === "range" ? parseInt(input.value, 10) : input.value;
    // A corner choice replaces a custom placement, which would otherwise win over it.
    if (key === "position") prefs.hudPlacement = null;
    showPrefs();
    savePrefs();
  });
});

// Tabs
function showTab(name) {
  document.querySelectorAll("main > section").forEach(section => { section.hidden = section.id !== name; });
  document.querySelectorAll("#tabs button").forEach(tab => tab.classList.toggle("active", tab.dataset.tab === name));
  if (name === "labels") post({ type: "mission-labels-status" });
}
document.querySelectorAll("#tabs button").forEach(tab => tab.onclick = () => { cue("tab"); showTab(tab.dataset.tab); });
document.querySelectorAll("[data-post]").forEach(node => node.onclick = () => post({ type: node.dataset.post }));

// Route
let locations = [];
let route = [];
let active = null;
let routeId = 0;
let snapshot = null;
let movement = null;

const catalog = fetch("../data/catalog.json").then(response => response.json()).then(data => {
  const systems = {};
  (data.systems || []).forEach(system => { systems[system.id] = system.name; });
  locations = data.locations || [];
  locations.forEach((place, index) => {
    const option = el("option", place.name + " (" + (systems[place.system] || place.system) + ")");
    option.value = index;
    $("destination").appendChild(option);
  });
});

function showStops() {
  const list = $("stops");
  list.textContent = "";
  route.forEach((place, index) => {
    const item = el("li", place.name + " ");
    if (active && active.step === index) item.className = "current";
    if (!active) item.appendChild(button("Remove", () => { cue("dismiss"); route.splice(index, 1); showStops(); }));
    list.appendChild(item);
  });
}

$("add-stop").onclick = () => {
  const place = locations[$("destination").value];
  if (!place || active) return;
  cue("accept");
  route.push(place);
  showStops();
};
$("start-route").onclick = () => {
  if (!route.length) return;
  cue("accept");
  stopDemo();
  active = { id: ++routeId, stops: route.slice(), step: 0 };
  guide();
};
$("stop-route").onclick = () => {
  if (!active) return;
  cue("dismiss");
  active = null;
  guide();
};
$("previous-step").onclick = () => moveStep("previous");
$("next-step").onclick = () => moveStep("next");

function moveStep(direction) {
  if (!active) return;
  const step = active.step + (direction === "next" ? 1 : -1);
  if (step < 0 || step >= active.stops.length) return;
  active.step = step;
  guide();
}

function parsePosition(value) {
  const match = /x:(-?[\d.]+)\s+y:(-?[\d.]+)\s+z:(-?[\d.]+)/.exec(value || "");
  return match ? { x: +match[1], y: +match[2], z: +match[3] } : null;
}

// The target's bearing against the last movement, in the horizontal plane, as one of eight arrows.
function arrow(from, target) {
  if (!movement || !from) return "•";
  const tx = target.x - from.x, ty = target.y - from.y;
  const angle = Math.atan2(movement.x * ty - movement.y * tx, movement.x * tx + movement.y * ty);
  const index = ((Math.round(-angle / (Math.PI / 4)) % 8) + 8) % 8;
  return "↑↗→↘↓↙←↖"[index];
}

function guidance() {
  if (!active) return { demo: false, stepToken: "", canPrevious: false, canNext: false, title: "", detail: "", direction: "", label: "" };
  const target = active.stops[active.step];
  const from = snapshot && snapshot.position;
  let detail = "Copy /showlocation in the game to get a distance";
  if (from) {
    const km = Math.hypot(target.x - from.x, target.y - from.y, target.z - from.z) / 1000;
    detail = km.toLocaleString("en-US", { maximumFractionDigits: km < 100 ? 1 : 0 }) + " km";
  }
  return {
    demo: false,
    stepToken: "route-" + active.id + "-step-" + active.step,
    canPrevious: active.step > 0,
    canNext: active.step < active.stops.length - 1,
    title: "Fly to " + target.name,
    detail: detail,
    direction: arrow(from, target),
    label: "STEP " + (active.step + 1) + " OF " + active.stops.length
  };
}

function guide() {
  showStops();
  $("previous-step").disabled = !(active && active.step > 0);
  $("next-step").disabled = !(active && active.step < active.stops.length - 1);
  const hud = guidance();
  text("guidance", active ? hud.label + " · " + hud.title + " · " + hud.detail + " " + hud.direction : "No route started.");
  if (!demoTimer) post(Object.assign({ type: "hud" }, hud));
}

// Demo flight
let demoTimer = null;
function startDemo() {
  let tick = 0;
  text("demo-state", "Demo flight running.");
  $("stop-demo").disabled = false;
  const send = () => {
    const km = 48.2 - (tick % 40) * 1.1;
    post({
      type: "hud", demo: true, stepToken: "", canPrevious: false, canNext: false,
      title: "Fly to " + (locations[0] ? locations[0].name : "the demo waypoint"),
      detail: km.toFixed(1) + " km", direction: "↑↗→↘↓↙←↖"[Math.floor(tick / 3) % 8], label: "DEMO FLIGHT"
    });
    tick++;
  };
  demoTimer = setInterval(send, 1000);
  catalog.then(send, send);
}
function stopDemo() {
  if (!demoTimer) return;
  clearInterval(demoTimer);
  demoTimer = null;
  text("demo-state", "No demo flight.");
  $("stop-demo").disabled = true;
  guide();
}
$("stop-demo").onclick = () => { cue("dismiss"); stopDemo(); };

// Position
$("copy-position").onclick = () => post({ type: "copy-position-command", returnToGame: true });
const showAge = () => { if (snapshot) text("snapshot-age", Math.max(0, Math.round((Date.now() - snapshot.at) / 1000)) + " s ago"); };
setInterval(showAge, 1000);

// Mining
const mining = fetch("../data/mining.json").then(response => response.json()).then(data => {
  const body = $("entries");
  (data.entries || []).forEach(entry => {
    const row = el("tr");
    const watch = el("input");
    watch.type = "checkbox";
    watch.checked = prefs.watched.indexOf(entry.name) >= 0;
    watch.onchange = () => {
      prefs.watched = prefs.watched.filter(name => name !== entry.name);
      if (watch.checked) prefs.watched.push(entry.name);
      savePrefs();
    };
    row.appendChild(el("td")).appendChild(watch);
    row.appendChild(el("td", entry.name));
    row.appendChild(el("td", entry.estimate));
    body.appendChild(row);
  });
  return data.entries || [];
});

// FNV-1a 32-bit over the name's letters A-Z upper-cased, masked to 31 bits, and 1 for 0.
function signature(name) {
  let hash = 0x811c9dc5;
  for (const letter of name.toUpperCase()) {
    if (letter >= "A" && letter <= "Z") hash = Math.imul(hash ^ letter.charCodeAt(0), 16777619) >>> 0;
  }
  return (hash & 0x7fffffff) || 1;
}

// Shortcuts
const shortcutNames = { hud: "HUD", glass: "Console", position: "Position command" };
let capturing = null;
function showHotkeys(data) {
  const body = $("hotkeys");
  body.textContent = "";
  Object.keys(shortcutNames).forEach(action => {
    const state = data[action] || {};
    const row = el("tr");
    row.appendChild(el("td", shortcutNames[action]));
    row.appendChild(el("td", capturing === action ? "Press a key…" : state.label));
    row.appendChild(el("td", !state.registered ? "not active" : state.paused ? "paused" : state.foregroundOnly ? "in console or game" : "active"));
    row.appendChild(el("td")).append(
      button("Change", () => { capturing = action; showHotkeys(data); }),
      button("Reset", () => { cue("dismiss"); post({ type: "reset-hotkey", action: action }); }));
    body.appendChild(row);
  });
}
let hotkeyState = {};
document.addEventListener("keydown", event => {
  if (!capturing || [16, 17, 18, 91, 92, 93].indexOf(event.keyCode) >= 0) return;
  event.preventDefault();
  const modifiers = (event.altKey ? 1 : 0) | (event.ctrlKey ? 2 : 0) | (event.shiftKey ? 4 : 0) | (event.metaKey ? 8 : 0);
  cue("accept");
  post({ type: "set-hotkey", action: capturing, key: event.keyCode, modifiers: modifiers });
  capturing = null;
  showHotkeys(hotkeyState);
});

function showWarning(id, warning) {
  $(id).hidden = !warning;
  text(id, warning || "");
}

// Updates
$("check-updates").onclick = () => { cue("accept"); post({ type: "check-updates" }); text("update-status", "Checking…"); };
$("open-update-page").onclick = () => { cue("accept"); post({ type: "open-update-page" }); };
$("check-data").onclick = () => { cue("accept"); post({ type: "check-catalog-updates" }); };
$("download-data").onclick = () => { cue("accept"); post({ type: "download-catalogs" }); };
$("restart-data").onclick = () => { cue("accept"); post({ type: "restart-catalogs" }); };
$("windows-startup").onchange = event => { cue(event.target.checked ? "accept" : "dismiss"); post({ type: "set-windows-startup", enabled: event.target.checked }); };
$("place-hud").onclick = () => { cue("accept"); post({ type: "place-hud" }); };
const updateTexts = {
  available: "A new version is available.", current: "This is the latest version.",
  "no-release": "No release is published.", unavailable: "The update check is not available right now."
};

// Mission labels
$("choose-folder").onclick = () => post({ type: "choose-mission-folder" });
function showLabels(data) {
  text("game-folder", data.gameFolder || "unknown");
  text("labels-message", (data.running ? "Close the game to change labels. " : "") + (data.message || ""));
  const body = $("channels");
  body.textContent = "";
  (data.channels || []).forEach(channel => {
    const row = el("tr");
    row.appendChild(el("td", channel.name + (channel.build ? " " + channel.build : "")));
    row.appendChild(el("td", channel.status));
    const actions = row.appendChild(el("td"));
    if (channel.canEnable) actions.appendChild(button("Enable", () => { cue("accept"); post({ type: "set-mission-labels", channel: channel.id, enabled: true }); }));
    if (channel.canDisable) actions.appendChild(button("Disable", () => { cue("dismiss"); post({ type: "set-mission-labels", channel: channel.id, enabled: false }); }));
    body.appendChild(row);
  });
}

// Console over the game: the page is tilted like the host's clip region.
function present(data) {
  document.documentElement.style.transform = data.inGame
    ? "perspective(" + data.perspective * window.innerHeight + "px) rotateX(" + data.tilt + "deg) scale(" + data.scale + ")"
    : "";
}

const handlers = {
  "host-ready": data => {
    text("version", "Version " + data.appVersion + " · data revision " + data.activeCatalogRevision);
    showWarning("recovery", data.catalogRecovery);
    showWarning("header-warning", data.hotkeys);
    savePrefs();
    if (data.startDemo) startDemo(); else guide();
  },
  "console-presentation": present,
  "hotkey-settings": data => {
    hotkeyState = data;
    showHotkeys(data);
    if (!data.statusOnly) text("hotkey-message", data.message || "");
    showWarning("hotkey-warning", data.warning);
    showWarning("header-warning", data.warning);
  },
  "windows-startup": data => {
    $("windows-startup").checked = data.enabled;
    $("windows-startup").disabled = !data.available;
    text("startup-message", data.message || "");
  },
  "startup-check-complete": () => { },
  "update-result": data => {
    text("update-status", (updateTexts[data.status] || data.status) + (data.release ? " Version " + data.release.version + (data.release.publishedAt ? ", " + data.release.publishedAt : "") : ""));
    const notes = $("release-notes");
    notes.textContent = "";
    ((data.release && data.release.notes) || []).forEach(note => notes.appendChild(el("li", note)));
  },
  "catalog-update": data => {
    text("data-status", data.message + (data.revision ? " (revision " + data.revision + ")" : ""));
    $("data-progress").hidden = data.status !== "checking";
    if (data.status === "ready") $("restart-data").hidden = false;
    if (data.status === "current" || data.status === "rejected") $("restart-data").hidden = true;
  },
  "catalog-progress": data => {
    const bar = $("data-progress");
    bar.hidden = false;
    if (data.totalBytes > 0) { bar.max = data.totalBytes; bar.value = data.bytesReceived; } else bar.removeAttribute("value");
    text("data-status", data.stage + ": " + Math.round(data.bytesReceived / 1024) + " KB" + (data.totalBytes > 0 ? " of " + Math.round(data.totalBytes / 1024) + " KB" : ""));
  },
  "mission-localization": showLabels,
  "hud-toggle": data => { prefs.hud = data.enabled; showPrefs(); savePrefs(); },
  "hud-placement": data => { prefs.hudPlacement = { x: data.x, y: data.y }; showPrefs(); savePrefs(); },
  "hud-route-step": data => {
    if (active && data.stepToken === guidance().stepToken) moveStep(data.direction);
  },
  snapshot: data => {
    const position = parsePosition(data.text);
    const last = snapshot && snapshot.position;
    if (position && last && (position.x !== last.x || position.y !== last.y || position.z !== last.z)) {
      movement = { x: position.x - last.x, y: position.y - last.y };
    }
    snapshot = { position: position, at: data.capturedAtMs };
    text("snapshot", data.text);
    showAge();
    guide();
  },
  "position-clipboard-empty": data => text("position-result", data.reason === "disabled" ? "Reading positions is off." : data.reason === "no-coordinates" ? "The clipboard holds no coordinates." : "The clipboard is empty."),
  "position-command-copied": data => text("position-result", data.copied ? "/showlocation copied. Paste it in the game chat." : "The clipboard could not be written."),
  "mining-scan": data => mining.then(entries => {
    const entry = data.signature ? entries.find(item => signature(item.name) === data.signature) : null;
    text("scan-state", data.signature ? (entry ? entry.name + " · " + entry.estimate : "not in the guide data") : "none");
    if (!entry) return;
    post({ type: "mining-hud", generation: data.generation, title: entry.name, detail: entry.estimate });
    if (prefs.watched.indexOf(entry.name) >= 0) post({ type: "mining-alert", generation: data.generation });
  }),
  "mining-scan-unavailable": () => text("scan-state", "Scanning is unavailable. Change a scan setting to try again."),
  "telemetry-status": data => text("telemetry-status", data.running ? "running" : data.available ? "stopped" : "not available"),
  telemetry: data => text("telemetry-line", data.line != null ? data.line : JSON.stringify(data))
};

if (web) web.addEventListener("message", event => {
  const data = event.data || {};
  if (handlers[data.type]) handlers[data.type](data);
});

showPrefs();
showTab("route");
post({ type: "ready", checkSoftware: prefs.autoUpdates, checkData: prefs.autoDataUpdates });
