// botrun ui: the page. Reads the session token from #token= and sends it on every API call.
const token = new URLSearchParams(location.hash.slice(1)).get("token") || "";
const $ = (id) => document.getElementById(id);
let runId = null;
let events = null;

function showError(message) { $("error").textContent = message || ""; }

async function api(method, path, body) {
  const response = await fetch(path, {
    method,
    headers: { "X-Botrun-Token": token, "Content-Type": "application/json" },
    body: body === undefined ? undefined : JSON.stringify(body),
  });
  const text = await response.text();
  const data = text ? JSON.parse(text) : null;
  if (!response.ok) throw new Error((data && data.error) || `${response.status} ${response.statusText}`);
  return data;
}

// Runs an action and shows its failure on the page.
function guarded(action) {
  return async (e) => {
    if (e) e.preventDefault();
    showError("");
    try { await action(); } catch (err) { showError(err.message); }
  };
}

function fillSelect(select, items, value, label) {
  select.replaceChildren(...items.map((item) => {
    const option = document.createElement("option");
    option.value = value(item);
    option.textContent = label(item);
    return option;
  }));
}

function paintSession(session) {
  $("servers").replaceChildren(...session.servers.map((s) => {
    const li = document.createElement("li");
    li.textContent = `${s.name}: ${s.signed_in_as ? "signed in as " + s.signed_in_as : "not signed in"}`;
    return li;
  }));
  if (session.site_sign_in) {
    const li = document.createElement("li");
    li.textContent = `app sign-in: ${session.site_sign_in.state}${session.site_sign_in.detail ? " (" + session.site_sign_in.detail + ")" : ""}`;
    $("servers").append(li);
  }
  $("signin").hidden = session.app;
  fillSelect($("signin-server"), session.servers, (s) => s.name, (s) => s.name);
  if (!$("source").options.length) fillSelect($("source"), session.sources, (s) => s, (s) => s);
  paintSource();
  if (session.loaded) paintLoaded(session.loaded);
}

function paintSource() {
  const folder = $("source").value === "folder";
  $("folder-fields").hidden = !folder;
  $("server-fields").hidden = folder;
}

function paintLoaded(loaded) {
  $("loaded").textContent = `Loaded ${loaded.game} / ${loaded.playfield} (${loaded.seats} seats, from ${loaded.source}). `
    + `Strategies: ${loaded.strategies.join(", ")}.` + (loaded.notes.length ? " Notes: " + loaded.notes.join(" ") : "");
}

function parseSeats(text) {
  const seats = {};
  for (const pair of text.split(/[\s,]+/).filter(Boolean)) {
    const [seat, strategy] = pair.split("=");
    seats[seat] = strategy;
  }
  return seats;
}

function addEvent(line) { $("events").textContent += line + "\n"; }

function follow(id) {
  if (events) events.close();
  $("events").textContent = "";
  events = new EventSource(`/api/runs/${id}/events?token=${encodeURIComponent(token)}`);
  events.addEventListener("start", (e) => { const d = JSON.parse(e.data); addEvent(`start: ${d.games} game(s) of ${d.game}, seed ${d.seed}`); });
  events.addEventListener("game", (e) => addEvent(JSON.parse(e.data).text));
  events.addEventListener("done", (e) => {
    const d = JSON.parse(e.data);
    addEvent((d.stopped ? "stopped\n" : "done\n") + d.summary.join("\n"));
    events.close();
  });
  events.addEventListener("error", (e) => {
    if (e.data) { const d = JSON.parse(e.data); showError(`${d.kind}: ${d.message}`); }
    events.close();
  });
}

$("source").addEventListener("change", paintSource);

$("signin").addEventListener("submit", guarded(async () => {
  paintSession(await api("POST", "/api/signin", {
    server: $("signin-server").value, username: $("signin-username").value, password: $("signin-password").value,
  }));
  $("signin-password").value = "";
}));

$("list-projects").addEventListener("click", guarded(async () => {
  const projects = await api("GET", `/api/projects?server=${encodeURIComponent($("source").value)}`);
  fillSelect($("project"), projects, (p) => p.uid, (p) => `${p.name} (${p.owner}, ${p.last_modified})`);
}));

$("list-playfields").addEventListener("click", guarded(async () => {
  const result = await api("GET", `/api/playfields?server=${encodeURIComponent($("source").value)}&project=${encodeURIComponent($("project").value)}`);
  // Each is labelled by its name, else its card name, else its envelope id, and the load takes
  // its envelope id, which matches exactly; the first listed is the default.
  fillSelect($("playfield"), [{ envelope_id: "", problem: null }, ...result.playfields],
    (p) => p.envelope_id, (p) => (p.name || p.card_name || p.envelope_id || "(default)") + (p.problem ? ` (${p.problem})` : ""));
}));

$("load").addEventListener("click", guarded(async () => {
  paintLoaded(await api("POST", "/api/load", {
    source: $("source").value, folder: $("folder").value, project: $("project").value, playfield: $("playfield").value || null,
  }));
}));

$("start").addEventListener("click", guarded(async () => {
  const run = await api("POST", "/api/runs", {
    games: Number($("games").value), seed: Number($("seed").value), seats: parseSeats($("seats").value),
  });
  runId = run.id;
  follow(runId);
}));

$("stop").addEventListener("click", guarded(async () => {
  if (runId !== null) await api("POST", `/api/runs/${runId}/stop`);
}));

guarded(async () => paintSession(await api("GET", "/api/session")))();
