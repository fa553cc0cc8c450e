// Shared helpers of the pages. Served as the tail of common.js, so it runs right after
// `const common`; the other consts (settings, NLSUI, ...) are only used inside functions.

// The preferred language from settings.json, "en" when it is not loaded.
function lang() {
  return (typeof settings !== 'undefined' && settings && settings.PreferredLanguage) || 'en';
}

// The label of key in the preferred language, falling back to English, then to the key.
function t(key) {
  const e = typeof NLSUI !== 'undefined' && NLSUI[key];
  return (e && (e[lang()] || e.en)) || key;
}

// Puts the labels on every element with data-label="key" under root.
function applyLabels(root = document) {
  document.documentElement.lang = lang();
  root.querySelectorAll('[data-label]').forEach(e => { e.textContent = t(e.dataset.label); });
}

function $(id) {
  return document.getElementById(id);
}

// Creates an element: attrs "label" (NLSUI key), "on<event>", properties or attributes.
function el(tag, attrs, ...kids) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs || {})) {
    if (k === 'label') { e.dataset.label = v; e.textContent = t(v); }
    else if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (k in e) e[k] = v;
    else e.setAttribute(k, v);
  }
  kids.forEach(c => { if (c != null) e.append(c); });
  return e;
}

// Shows text in the page's #msg area (an alert when the page has none).
function showMsg(text, isError) {
  const m = $('msg');
  if (!m) { alert(text); return; }
  m.textContent = text;
  m.className = isError ? 'err' : 'ok';
}

// Reports the scripts that did not define their const: list of [script name, loaded].
function checkLoaded(list) {
  const miss = list.filter(x => !x[1]).map(x => x[0]);
  if (miss.length) {
    const m = t('msg.loadFailed');
    showMsg((m === 'msg.loadFailed' ? 'Failed to load' : m) + ': ' + miss.join(', '), true);
  }
  return miss;
}

// Labels the page, titles it "<page> - <system>" and reports the scripts that did not load:
// settings.json, nls_ui.json and the page's own, as [script name, loaded].
function initPage(titleKey, scripts = []) {
  applyLabels();
  document.title = $('title').textContent = t(titleKey) + ' - ' + common.system.displayName;
  return checkLoaded([['settings.json', typeof settings !== 'undefined'], ['nls_ui.json', typeof NLSUI !== 'undefined']].concat(scripts));
}

// Fetches download?id=N and saves it; spec is "N" or "N>name".
async function download(spec, defaultName) {
  const i = spec.indexOf('>');
  const id = i < 0 ? spec : spec.slice(0, i);
  const name = (i < 0 ? '' : spec.slice(i + 1)) || defaultName || 'download';
  const r = await fetch('download?id=' + encodeURIComponent(id.trim()));
  if (!r.ok) throw new Error((await r.text()) || r.status + ' ' + r.statusText);
  const a = el('a', { href: URL.createObjectURL(await r.blob()), download: name });
  document.body.append(a);
  a.click();
  a.remove();
  setTimeout(() => URL.revokeObjectURL(a.href), 60000);
}

// POSTs a command to the page's own URL. Throws an Error with the server's message on a
// failure; follows a Location answer; saves an announced download. Returns the answer.
async function sendCommand(name, headers, body, defaultFileName) {
  const res = await fetch(location.href, {
    method: 'POST',
    headers: Object.assign({ 'Command-name': name }, headers || {}),
    body: body == null ? null : body
  });
  const text = await res.text();
  if (!res.ok) throw new Error(text || res.status + ' ' + res.statusText);
  const dl = res.headers.get('Content-Download');
  if (dl) await download(dl, defaultFileName);
  const loc = res.headers.get('Location');
  if (loc) location.href = new URL(loc, location.href).href;
  return { headers: res.headers, text, downloaded: !!dl, location: loc };
}

// Runs a command and shows its error, if any, instead of throwing.
async function run(name, headers, body, defaultFileName) {
  try {
    return await sendCommand(name, headers, body, defaultFileName);
  } catch (e) {
    showMsg(t('msg.error') + ': ' + e.message, true);
    return null;
  }
}
