// Stand-in for the MireVio control server: an in-memory HTTP server on 127.0.0.1 speaking the session protocol
// (shared by the viewer and the client side), the technician console's "create a session" call, the agent heartbeat
// (whose licence answer always refuses), the speed-test payloads and an ISP/location answer.
// Usage: node server.mjs [port]   (or MIREVIO_PORT; default 8790)
import http from 'node:http';
import crypto from 'node:crypto';

const port = Number(process.argv[2] || process.env.MIREVIO_PORT || 8790);
const endpoint = `http://127.0.0.1:${port}`;
const sessions = new Map();
const waiting = new Map(); // device id -> support hand-over for its next heartbeat
const licence = 'Licence refused: this control server grants no licence.';
const random = (bytes) => crypto.randomBytes(bytes).toString('base64url');

function reply(res, status, value) {
  const body = value === undefined ? '' : JSON.stringify(value);
  res.writeHead(status, { 'Content-Type': 'application/json', 'Content-Length': Buffer.byteLength(body) });
  res.end(body);
}
const refuse = (res, status, error) => reply(res, status, { error });

function read(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (chunk) => chunks.push(chunk));
    req.on('end', () => {
      const text = Buffer.concat(chunks).toString();
      try { resolve(text ? JSON.parse(text) : {}); } catch { reject(new Error('The request body is not JSON.')); }
    });
    req.on('error', reject);
  });
}

function createSession(body) {
  if (!body.device) throw new Error('A device is required.');
  const session = {
    id: random(12), device: String(body.device), mode: body.mode === 'view' ? 'view' : 'control',
    technician: String(body.technician || 'Technician'), unattended: body.unattended === true,
    ticket: random(32), viewerToken: null, hostToken: random(32), state: 'pending', protocol: 0, host: null,
    settings: { monitor: 'primary', quality: 'normal', blockInput: false }, settingsRevision: 0,
    annotations: [], annotationRevision: 0, preview: null, chatOpen: 0, frame: null,
    input: [], inputSeq: 0, chat: [], notes: '', file: null, fileSeq: 0,
  };
  sessions.set(session.id, session);
  waiting.set(session.device, { session: session.id, token: session.hostToken, technician: session.technician, mode: session.mode, unattended: session.unattended });
  return { device: session.device, session: session.id, ticket: session.ticket, endpoint, lab: true };
}

function documentOf(s) {
  const step = s.annotations.reduce((high, shape) => Math.max(high, Number(shape.number) || 0), 0) + 1;
  return {
    state: s.state, mode: s.mode, protocol: s.protocol, host: s.host, settings: s.settings, settingsRevision: s.settingsRevision,
    annotations: s.annotations, annotationRevision: s.annotationRevision, nextAnnotationStep: step, preview: s.preview, chatOpen: s.chatOpen,
  };
}

function fileState(s) {
  if (s.file && s.file.state === 'pending' && Date.now() - s.file.created > 120000) s.file.state = 'expired';
  return s.file ? { id: s.file.id, state: s.file.state, job: s.file.job, result: s.file.result } : {};
}

async function sessionCall(req, res, s, action, url) {
  const auth = req.headers.authorization || '';
  if (action === 'viewer' && req.method === 'POST') {
    const body = await read(req);
    if (!s.ticket || body.ticket !== s.ticket) return refuse(res, 403, 'This viewer ticket is not valid or was already used.');
    s.ticket = null;
    s.viewerToken = random(32);
    return reply(res, 200, { token: s.viewerToken });
  }
  const who = auth === `Bearer ${s.hostToken}` ? 'host' : s.viewerToken && auth === `Bearer ${s.viewerToken}` ? 'viewer' : null;
  if (!who) return refuse(res, 401, 'Not authorised for this session.');
  const only = (role) => { if (who !== role) { refuse(res, 403, `Only the ${role} may do this.`); return false; } return true; };
  const key = `${req.method} ${action}`;
  if (key === 'GET ') return reply(res, 200, documentOf(s));
  if (key === 'GET frame') return reply(res, 200, s.frame || undefined);
  if (key === 'GET input') {
    const after = Number(url.searchParams.get('after') || 0);
    return reply(res, 200, { events: s.input.filter((event) => event.seq > after) });
  }
  if (key === 'GET chat') return reply(res, 200, { messages: s.chat });
  if (key === 'GET files') return reply(res, 200, fileState(s));
  if (req.method !== 'POST') return refuse(res, 404, 'Unknown call.');
  const body = await read(req);
  switch (action) {
    case 'accept': if (!only('host')) return; if (s.state === 'pending') s.state = 'active'; return reply(res, 200, { state: s.state });
    case 'decline': if (!only('host')) return; if (s.state === 'pending') s.state = 'declined'; return reply(res, 200, { state: s.state });
    case 'end': s.state = s.state === 'declined' ? s.state : 'ended'; return reply(res, 200, { state: s.state });
    case 'host': if (!only('host')) return; s.host = body; s.protocol = Number(body.protocol) || 0; return reply(res, 200, {});
    case 'frame': if (!only('host')) return; s.frame = { jpeg: body.jpeg, width: body.width, height: body.height, revision: body.revision }; return reply(res, 200, {});
    case 'input':
      if (!only('viewer')) return;
      if (s.state !== 'active' || s.mode !== 'control') return refuse(res, 409, 'This session does not accept input.');
      s.input.push({ ...body, seq: ++s.inputSeq });
      if (s.input.length > 500) s.input.splice(0, s.input.length - 500);
      return reply(res, 200, { seq: s.inputSeq });
    case 'settings':
      if (!only('viewer')) return;
      for (const name of ['monitor', 'quality', 'blockInput']) if (name in body) s.settings[name] = body[name];
      s.settingsRevision++;
      return reply(res, 200, { settingsRevision: s.settingsRevision });
    case 'annotations':
      if (!only('viewer')) return;
      if (body.cancel) s.preview = null;
      else if (body.clear) { s.annotations = []; s.preview = null; s.annotationRevision++; }
      else if (body.preview) { const { preview, ...shape } = body; s.preview = shape; }
      else { s.annotations.push(body); s.preview = null; s.annotationRevision++; }
      return reply(res, 200, { annotationRevision: s.annotationRevision });
    case 'notes': if (!only('viewer')) return; s.notes = String(body.text || ''); return reply(res, 200, {});
    case 'chat': {
      const text = String(body.text || '').slice(0, 2000);
      if (!text) return refuse(res, 400, 'Enter a message.');
      s.chat.push({ id: s.chat.length + 1, name: who === 'viewer' ? s.technician : 'Client', text, technician: who === 'viewer' });
      return reply(res, 200, { id: s.chat.length });
    }
    case 'chat-open': if (!only('viewer')) return; s.chatOpen++; return reply(res, 200, { chatOpen: s.chatOpen });
    case 'files':
      if (!only('viewer')) return;
      if (s.file && s.file.state === 'pending' && fileState(s).state === 'pending') return refuse(res, 409, 'Another file operation is still running.');
      s.file = { id: String(++s.fileSeq), state: 'pending', job: body, result: null, created: Date.now() };
      return reply(res, 200, { id: s.file.id });
    case 'files/result':
      if (!only('host')) return;
      if (!s.file || s.file.id !== String(body.id) || s.file.state !== 'pending') return refuse(res, 409, 'No such pending file operation.');
      if (body.error !== undefined) { s.file.state = 'failed'; s.file.result = { error: String(body.error) }; }
      else { s.file.state = 'completed'; s.file.result = body.result || {}; }
      return reply(res, 200, {});
    default: return refuse(res, 404, 'Unknown call.');
  }
}

const server = http.createServer(async (req, res) => {
  try {
    const url = new URL(req.url, endpoint);
    if (url.pathname === '/__down') {
      const bytes = Math.max(0, Math.min(Number(url.searchParams.get('bytes')) || 0, 262144000));
      res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': bytes });
      const block = Buffer.alloc(65536);
      for (let left = bytes; left > 0; left -= block.length) {
        if (!res.write(left >= block.length ? block : block.subarray(0, left))) await new Promise((done) => res.once('drain', done));
      }
      return res.end();
    }
    if (url.pathname === '/__up') { req.resume(); return req.on('end', () => reply(res, 200, {})); }
    const address = (req.socket.remoteAddress || '').replace(/^::ffff:/, '');
    if (url.pathname === '/__ipapi') return reply(res, 200, { ip: address, company: { name: 'MireVio lab network' }, location: { city: 'Loopback', state: '', country: 'Local' } });
    if (url.pathname === '/sessions' && req.method === 'POST') return reply(res, 200, createSession(await read(req)));
    if (url.pathname === '/agent/heartbeat' && req.method === 'POST') {
      const body = await read(req);
      const support = waiting.get(String(body.id)) || null;
      waiting.delete(String(body.id));
      return reply(res, 200, { wan: address, licence, support });
    }
    const match = /^\/sessions\/([^/]+)(?:\/(.*))?$/.exec(url.pathname);
    const s = match && sessions.get(decodeURIComponent(match[1]));
    if (!s) return refuse(res, 404, 'Unknown session.');
    await sessionCall(req, res, s, match[2] || '', url);
  } catch (error) {
    if (!res.headersSent) refuse(res, 400, error.message);
  }
});
server.listen(port, '127.0.0.1', () => console.log(`MireVio control server stand-in on ${endpoint}`));
