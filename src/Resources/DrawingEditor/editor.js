// The sheet editor page: shows the sheet's PDF, draws the markups over it, and lets the operator
// create, move, delete and comment on simple markups (rectangles, ellipses, text notes).
// The page keeps nothing itself: each change goes to the viewer window as a message, and the
// window answers with the results and with the markups as they now stand.
//
// Page to window: {type:"ready"}, {type:"edits", id, ops:[{op, uuid, object}]},
//                 {type:"comment", id, uuid, body}.
// Window to page: {type:"open", url, title, note}, {type:"change", changed, deleted},
//                 {type:"arrayEditsOutcome", id, results}, {type:"commentOutcome", id, uuid, status, message?, markup?}.
// A markup's place is in PDF points on its page (top-left origin), so it stays put at any zoom.
import * as pdfjsLib from './pdfjs/pdf.min.mjs';

pdfjsLib.GlobalWorkerOptions.workerSrc = new URL('./pdfjs/pdf.worker.min.mjs', import.meta.url).href;

const SVG = 'http://www.w3.org/2000/svg';
const COLOR = '#e53935';
const host = window.chrome && window.chrome.webview;

const markups = new Map();      // id -> the markup as the window last described it
const sentComments = new Map(); // id -> comments the server took during this visit
const asked = new Map();        // comment message id -> {uuid, body}
const pages = [];               // {number, svg} per PDF page
let pdf = null;
let scale = 1;
let tool = 'select';
let selected = null;
let drag = null;
let nextId = 1;
let rendering = false;

const $ = id => document.getElementById(id);

function send(message) {
  if (host) host.postMessage(message);
}

function showMessage(text) {
  const box = $('message');
  box.textContent = text;
  box.hidden = false;
  clearTimeout(showMessage.timer);
  showMessage.timer = setTimeout(() => { box.hidden = true; }, 6000);
}

// ---- messages from the window ------------------------------------------------------------

if (host) {
  host.addEventListener('message', e => {
    const m = e.data;
    if (m.type === 'open') open(m);
    else if (m.type === 'change') applyChange(m);
    else if (m.type === 'arrayEditsOutcome') applyResults(m.results || []);
    else if (m.type === 'commentOutcome') applyComment(m);
  });
}

async function open(m) {
  $('title').textContent = m.title || '';
  $('note').textContent = m.note || '';
  document.title = m.title || 'Sheet';
  try {
    const res = await fetch(m.url);
    if (!res.ok) throw new Error('the file was not found (' + res.status + ')');
    pdf = await pdfjsLib.getDocument({ data: await res.arrayBuffer() }).promise;
    const first = await pdf.getPage(1);
    const width = first.getViewport({ scale: 1 }).width;
    scale = Math.min(4, Math.max(0.25, ($('pages').clientWidth - 40) / width));
    await renderPages();
  } catch (err) {
    $('pages').textContent = 'The sheet could not be shown: ' + err.message;
  }
}

/** The markups as they now stand: every one listed is put in place, and the deleted go. */
function applyChange(m) {
  for (const markup of m.changed || []) markups.set(markup.id, markup);
  for (const id of m.deleted || []) markups.delete(id);
  if (selected && !markups.has(selected)) selected = null;
  drawAll();
}

function applyResults(results) {
  for (const r of results) {
    if (r.markup && r.op !== 'delete') markups.set(r.uuid, r.markup);
    // A refused new markup is gone from the store, so it goes from the page too.
    if (r.status === 'error' && r.op === 'create') markups.delete(r.uuid);
    if (r.status === 'conflict') showMessage((r.message || 'Someone else changed this markup.') + ' Their version is shown.');
    else if (r.message) showMessage(r.message);
  }
  drawAll();
}

function applyComment(m) {
  const sent = asked.get(m.id);
  asked.delete(m.id);
  if (m.markup) markups.set(m.uuid, m.markup);
  if (m.status === 'error') showMessage(m.message || 'The comment could not be added.');
  else if (m.status === 'ok' && sent) {
    if (!sentComments.has(sent.uuid)) sentComments.set(sent.uuid, []);
    sentComments.get(sent.uuid).push(sent.body);
  }
  drawAll();
}

// ---- the sheet -------------------------------------------------------------------------------

async function renderPages() {
  const root = $('pages');
  root.textContent = '';
  pages.length = 0;
  const ratio = window.devicePixelRatio || 1;
  for (let n = 1; n <= pdf.numPages; n++) {
    const page = await pdf.getPage(n);
    const base = page.getViewport({ scale: 1 });
    const viewport = page.getViewport({ scale });
    const div = document.createElement('div');
    div.className = 'page';
    div.style.width = viewport.width + 'px';
    div.style.height = viewport.height + 'px';
    const canvas = document.createElement('canvas');
    canvas.width = Math.floor(viewport.width * ratio);
    canvas.height = Math.floor(viewport.height * ratio);
    canvas.style.width = viewport.width + 'px';
    canvas.style.height = viewport.height + 'px';
    const svg = document.createElementNS(SVG, 'svg');
    svg.setAttribute('width', viewport.width);
    svg.setAttribute('height', viewport.height);
    svg.setAttribute('viewBox', `0 0 ${base.width} ${base.height}`);
    div.append(canvas, svg);
    root.append(div);
    pages.push({ number: n, svg });
    hookPage(svg, n);
    await page.render({ canvas, viewport, transform: ratio !== 1 ? [ratio, 0, 0, ratio, 0, 0] : undefined }).promise;
  }
  $('zoom').textContent = Math.round(scale * 100) + '%';
  drawAll();
}

function drawAll() {
  for (const p of pages) {
    for (const el of [...p.svg.querySelectorAll('.markup')]) el.remove();
  }
  for (const m of markups.values()) draw(m);
  showPanel();
}

function draw(m) {
  const p = pages[(m.page || 1) - 1];
  if (!p) return;
  let el;
  if (m.type === 'text') {
    el = document.createElementNS(SVG, 'text');
    el.setAttribute('x', m.x);
    el.setAttribute('y', m.y + 12);
    el.setAttribute('font-size', 14);
    el.setAttribute('fill', m.color || COLOR);
    el.textContent = m.text || '';
  } else {
    el = document.createElementNS(SVG, m.type === 'ellipse' ? 'ellipse' : 'rect');
    place(el, m);
    el.setAttribute('fill', 'transparent');
    el.setAttribute('stroke', m.color || COLOR);
    el.setAttribute('stroke-width', 2);
    el.setAttribute('vector-effect', 'non-scaling-stroke');
  }
  el.classList.add('markup');
  if (m.pending) el.classList.add('pending');
  if (m.id === selected) el.classList.add('selected');
  el.dataset.id = m.id;
  p.svg.append(el);
}

function place(el, m) {
  if (el.tagName === 'ellipse') {
    el.setAttribute('cx', m.x + m.w / 2);
    el.setAttribute('cy', m.y + m.h / 2);
    el.setAttribute('rx', m.w / 2);
    el.setAttribute('ry', m.h / 2);
  } else {
    el.setAttribute('x', m.x);
    el.setAttribute('y', m.y);
    el.setAttribute('width', m.w);
    el.setAttribute('height', m.h);
  }
}

// ---- drawing and moving ----------------------------------------------------------------------

function point(svg, e) {
  const r = svg.getBoundingClientRect();
  return { x: (e.clientX - r.left) / scale, y: (e.clientY - r.top) / scale };
}

function hookPage(svg, number) {
  svg.addEventListener('pointerdown', e => {
    const at = point(svg, e);
    if (tool === 'select') {
      const id = e.target.dataset ? e.target.dataset.id : undefined;
      select(id || null);
      if (id) {
        const m = markups.get(id);
        drag = { kind: 'move', svg, id, from: at, x: m.x, y: m.y, moved: false };
        svg.setPointerCapture(e.pointerId);
      }
      return;
    }
    if (tool === 'text') {
      const text = window.prompt('Text note');
      if (text) create({ type: 'text', page: number, x: at.x, y: at.y, w: Math.max(20, text.length * 7), h: 16, text });
      return;
    }
    const ghost = document.createElementNS(SVG, tool === 'ellipse' ? 'ellipse' : 'rect');
    ghost.setAttribute('fill', 'none');
    ghost.setAttribute('stroke', COLOR);
    ghost.setAttribute('stroke-dasharray', '4 3');
    ghost.setAttribute('vector-effect', 'non-scaling-stroke');
    svg.append(ghost);
    drag = { kind: 'draw', svg, page: number, from: at, ghost, box: null };
    svg.setPointerCapture(e.pointerId);
  });

  svg.addEventListener('pointermove', e => {
    if (!drag || drag.svg !== svg) return;
    const at = point(svg, e);
    if (drag.kind === 'move') {
      const m = markups.get(drag.id);
      if (!m) return;
      m.x = drag.x + at.x - drag.from.x;
      m.y = drag.y + at.y - drag.from.y;
      drag.moved = true;
      drawAll();
    } else {
      drag.box = {
        x: Math.min(at.x, drag.from.x), y: Math.min(at.y, drag.from.y),
        w: Math.abs(at.x - drag.from.x), h: Math.abs(at.y - drag.from.y),
      };
      place(drag.ghost, drag.box);
    }
  });

  svg.addEventListener('pointerup', () => {
    if (!drag || drag.svg !== svg) return;
    const done = drag;
    drag = null;
    if (done.kind === 'move') {
      const m = markups.get(done.id);
      if (m && done.moved) {
        m.pending = true;
        drawAll();
        sendEdits([{ op: 'update', uuid: m.id, object: shape(m) }]);
      }
    } else {
      done.ghost.remove();
      if (done.box && done.box.w > 4 && done.box.h > 4) create({ type: tool, page: done.page, ...done.box });
    }
  });
}

/** The markup's own fields, rounded; the window and server add the rest. */
function shape(m) {
  const r = v => Math.round(v * 10) / 10;
  const o = { type: m.type, page: m.page, x: r(m.x), y: r(m.y), w: r(m.w), h: r(m.h), color: m.color || COLOR };
  if (m.text) o.text = m.text;
  return o;
}

function create(fields) {
  const id = crypto.randomUUID();
  const m = { ...fields, id, color: COLOR, pending: true };
  markups.set(id, m);
  selected = id;
  drawAll();
  sendEdits([{ op: 'create', uuid: id, object: shape(m) }]);
}

function removeSelected() {
  if (!selected) return;
  const id = selected;
  markups.delete(id);
  selected = null;
  drawAll();
  sendEdits([{ op: 'delete', uuid: id }]);
}

function sendEdits(ops) {
  send({ type: 'edits', id: nextId++, ops });
}

// ---- the side panel --------------------------------------------------------------------------

function select(id) {
  selected = id;
  drawAll();
}

function showPanel() {
  const m = selected && markups.get(selected);
  $('panel').hidden = !m;
  if (!m) return;
  const kind = m.type === 'text' ? 'Text note' : m.type === 'ellipse' ? 'Ellipse' : 'Rectangle';
  $('panelTitle').textContent = m.type === 'text' ? `${kind}: ${m.text || ''}` : kind;
  const parts = [];
  if (m.author_name) parts.push('By ' + m.author_name);
  if (m.status) parts.push(m.status);
  if (m.pending) parts.push('waiting to send');
  $('panelMeta').textContent = parts.join(' · ');
  const list = $('comments');
  list.textContent = '';
  const add = (text, waiting) => {
    const li = document.createElement('li');
    li.textContent = text;
    if (waiting) li.className = 'waiting';
    list.append(li);
  };
  for (const c of Array.isArray(m.comments) ? m.comments : []) {
    add(typeof c === 'string' ? c : `${c.author_name ? c.author_name + ': ' : ''}${c.body || ''}`, false);
  }
  for (const body of sentComments.get(m.id) || []) add(body, false);
  for (const body of m.pending_comments || []) add(body + ' (waiting to send)', true);
}

function sendComment() {
  const body = $('commentText').value.trim();
  if (!selected || !body) return;
  const id = nextId++;
  asked.set(id, { uuid: selected, body });
  send({ type: 'comment', id, uuid: selected, body });
  $('commentText').value = '';
}

// ---- toolbar ---------------------------------------------------------------------------------

function setTool(name) {
  tool = name;
  for (const b of document.querySelectorAll('[data-tool]')) b.classList.toggle('active', b.dataset.tool === name);
}

async function zoom(by) {
  if (!pdf || rendering) return;
  rendering = true;
  scale = Math.min(4, Math.max(0.25, scale * by));
  try { await renderPages(); } finally { rendering = false; }
}

for (const b of document.querySelectorAll('[data-tool]')) b.addEventListener('click', () => setTool(b.dataset.tool));
$('zoomIn').addEventListener('click', () => zoom(1.25));
$('zoomOut').addEventListener('click', () => zoom(0.8));
$('commentSend').addEventListener('click', sendComment);
$('deleteMarkup').addEventListener('click', removeSelected);
document.addEventListener('keydown', e => {
  if (e.key === 'Delete' && e.target.tagName !== 'TEXTAREA') removeSelected();
});

setTool('select');
send({ type: 'ready' });
