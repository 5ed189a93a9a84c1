// The phone's page: pair with the key from the PC's link, then list the apps this phone may use.
"use strict";

const $ = (id) => document.getElementById(id);

function say(text) {
  $("message").textContent = text;
}

// Each token of the shared theme becomes a CSS variable: "accent" is var(--accent).
async function theme() {
  const response = await fetch("/theme/bridge-mobile");
  if (!response.ok) return;
  const { params } = await response.json();
  for (const [token, value] of Object.entries(params || {}))
    document.documentElement.style.setProperty("--" + token, String(value));
}

async function home() {
  const response = await fetch("/me");
  if (response.status === 401) {
    say("This phone isn't paired. On your PC, show a pairing code in Bridge Mobile and open its link here.");
    return;
  }
  if (!response.ok) { say("Your PC didn't answer. Try again."); return; }
  const me = await response.json();
  $("pc").textContent = me.pc;
  $("phone").textContent = me.name;
  $("apps").replaceChildren(...me.apps.map((app) => {
    const button = document.createElement("button");
    button.textContent = app.name;
    button.addEventListener("click", () => {
      $("app").src = "/app/" + encodeURIComponent(app.id) + "/" + app.entry;
      $("app").hidden = false;
    });
    return button;
  }));
  if (me.apps.length === 0) say("Your PC hasn't given this phone any apps yet.");
  $("home").hidden = false;
  theme();
}

function pairing(key) {
  $("pair").hidden = false;
  $("pair").addEventListener("submit", async (event) => {
    event.preventDefault();
    const response = await fetch("/pair", {
      method: "POST",
      headers: { "Content-Type": "application/json" },
      body: JSON.stringify({ key, name: $("name").value }),
    });
    const answer = await response.json().catch(() => ({}));
    if (!response.ok) { say(answer.error || "That didn't work. Try again."); return; }
    // The key is spent: take it out of the address, so a reload doesn't try it again.
    history.replaceState(null, "", "/");
    $("pair").hidden = true;
    say("");
    home();
  });
}

// A pairing link opened where this page already stands changes only the hash: start again with it.
addEventListener("hashchange", () => location.reload());

const key = new URLSearchParams(location.hash.slice(1)).get("pair");
if (key) pairing(key); else home();
