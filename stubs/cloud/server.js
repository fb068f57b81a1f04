// Stand-in for the Telmevo cloud console: the FenvoDex REST API, the Socket.IO messaging server, the installer download and an operator entry, on 127.0.0.1 only.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { EventEmitter } = require('events');
const { Server } = require('socket.io');

const HOST = '127.0.0.1';
const PORT = +(process.env.CLOUD_PORT || 8765);
const STATE = path.resolve(process.env.CLOUD_STATE || path.join(__dirname, 'state.json'));
const DATA = path.resolve(process.env.CLOUD_DATA || path.join(path.dirname(STATE), 'data'));
const PING_MS = +(process.env.CLOUD_PING_MS || 30000);
const BASE = `http://${HOST}:${PORT}`;

// ---- state and the record of what the agent sent ----
if (!fs.existsSync(STATE)) {
    fs.mkdirSync(path.dirname(STATE), { recursive: true });
    fs.copyFileSync(path.join(__dirname, 'seed-state.json'), STATE);
}
let state = JSON.parse(fs.readFileSync(STATE, 'utf8'));
const save = () => fs.writeFileSync(STATE, JSON.stringify(state, null, 2));
fs.mkdirSync(path.join(DATA, 'uploads'), { recursive: true });
const SENT = path.join(DATA, 'sent.jsonl');
let sent = fs.existsSync(SENT) ? fs.readFileSync(SENT, 'utf8').split('\n').filter(Boolean).map(l => JSON.parse(l)) : [];
function record(kind, fields) {
    const entry = { n: sent.length ? sent[sent.length - 1].n + 1 : 1, time: new Date().toISOString(), kind, ...fields };
    sent.push(entry);
    fs.appendFileSync(SENT, JSON.stringify(entry) + '\n');
    return entry;
}

// Deep merge for --set: objects merge, anything else replaces, null deletes the key.
function merge(target, src) {
    for (const [k, v] of Object.entries(src)) {
        if (v === null) delete target[k];
        else if (typeof v === 'object' && !Array.isArray(v) && target[k] && typeof target[k] === 'object' && !Array.isArray(target[k])) merge(target[k], v);
        else target[k] = v;
    }
    return target;
}

const same = (a, b) => a != null && b != null && String(a).toLowerCase() === String(b).toLowerCase();
const agents = () => state.agents || [];
const findAgent = (id, pw) => agents().find(a => same(a.agentId, id) && a.password === pw);
const messageUri = () => state.messageUri || BASE;
const logoPath = () => state.tenantLogoPath || `${BASE}/logos`;
const errors = msg => ({ errors: [{ messages: [msg] }] });
const DENIED = [401, errors('Invalid credentials')];
const tryJson = s => { try { return JSON.parse(s); } catch (e) { return s; } };

function installerFile() {
    const f = (state.newestVersion || {}).installer;
    return f ? path.resolve(path.dirname(STATE), f) : null;
}
function installerSum() {
    const v = state.newestVersion || {};
    if (v.sha256Sum) return v.sha256Sum;
    const f = installerFile();
    return f && fs.existsSync(f) ? crypto.createHash('sha256').update(fs.readFileSync(f)).digest('base64') : null;
}

// ---- REST routes (FenvoDex): each takes the parsed body and gives [status, reply] ----
// auth: 'agent' = agentId/AgentId + password/Password, 'install' = installToken + customerGuid, 'customer' = customerGuid + password.
const routes = {
    '/Customer/getAgentConfiguration': ['install', (b, a) => {
        if (b.qpUniqueAgentId && a.qpUniqueAgentId !== b.qpUniqueAgentId) { a.qpUniqueAgentId = b.qpUniqueAgentId; save(); }
        return [200, {
            agentId: a.agentId, password: a.password, messageUri: messageUri(),
            isFirstInstall: a.isFirstInstall !== undefined ? a.isFirstInstall : true,
            customGPO: a.customGPO || '', allowedRoles: a.allowedRoles || [], tenantLogoPath: logoPath(),
        }];
    }],
    '/Customer/getAgentConfigurationUpdate': ['agent', () =>
        [200, { messageUri: messageUri(), ...(state.reconnection || {}), tenantLogoPath: logoPath() }]],
    '/Customer/getLastestAgentVersionInfo': ['agent', () => {
        const v = state.newestVersion || {};
        const f = installerFile();
        return [200, { version: v.version || '0.0.0.0', url: `${BASE}/download/${encodeURIComponent(f ? path.basename(f) : 'installer.exe')}`, allowupdate: !!v.allowupdate }];
    }],
    '/Customer/checkSumLastestAgent': ['agent', b => [200, { success: !!b.sha256Sum && b.sha256Sum === installerSum() }]],
    '/Customer/agentInstallNotification': ['install', () => [200, {}]],
    '/Customer/agentUpdateNotification': ['customer', () => [200, {}]],
    '/Customer/agentUninstallNotification': ['customer', () => [200, {}]],
    '/v2/passwordless/request': ['agent', b => {
        const id = b.requestID || crypto.randomUUID();
        const pl = state.passwordless = state.passwordless || {};
        if (!pl[id]) { pl[id] = { status: 'REQUESTED', email: b.email }; save(); }
        const { email, ...reply } = pl[id];
        return [200, { requestID: id, ...reply }];
    }],
    '/features/elevation/request': ['agent', b => {
        const id = crypto.randomUUID();
        const el = state.elevation = state.elevation || {};
        el[id] = { status: state.elevationNewStatus || 'PENDING', accountName: b.AccountName, program: (b.ProgramDetails || {}).ProgramName };
        save();
        return [200, { requestId: id, status: el[id].status, ...(el[id].reason ? { reason: el[id].reason } : {}) }];
    }],
    '/features/elevation/completeRequest': ['agent', b => {
        const e = (state.elevation || {})[b.RequestId];
        if (e) { e.completed = { ExpiredAt: b.ExpiredAt, LoggedOff: b.LoggedOff }; save(); }
        return [200, { requestId: b.RequestId, status: (e && e.status) || 'PENDING', ...(e && e.reason ? { reason: e.reason } : {}) }];
    }],
};
const uploads = new Set(['/Customer/uploadLogsFile', '/Customer/uploadSnapshotFile']);

function authorize(kind, b) {
    if (kind === 'install') return agents().find(a => a.installToken === b.installToken && same(a.customerGuid, b.customerGuid));
    if (kind === 'customer') return agents().find(a => same(a.customerGuid, b.customerGuid) && a.password === b.password);
    return findAgent(b.agentId !== undefined ? b.agentId : b.AgentId, b.password !== undefined ? b.password : b.Password);
}

// Multipart as .NET's MultipartFormDataContent writes it: boundary may be quoted, part parameters may be unquoted.
function parseMultipart(buf, ctype) {
    const m = /boundary=(?:"([^"]+)"|([^;\s]+))/i.exec(ctype || '');
    if (!m) return null;
    const delim = Buffer.from('--' + (m[1] || m[2]));
    const parts = [];
    let pos = buf.indexOf(delim);
    while (pos >= 0) {
        const start = pos + delim.length;
        if (buf.toString('latin1', start, start + 2) === '--') break;
        const next = buf.indexOf(delim, start);
        if (next < 0) break;
        const raw = buf.subarray(start + 2, next - 2);
        const he = raw.indexOf('\r\n\r\n');
        const headers = {}, disp = {};
        raw.toString('utf8', 0, he).split('\r\n').forEach(l => {
            const i = l.indexOf(':');
            if (i > 0) headers[l.slice(0, i).trim().toLowerCase()] = l.slice(i + 1).trim();
        });
        (headers['content-disposition'] || '').replace(/(\w+)=(?:"([^"]*)"|([^;]*))/g, (_, k, q, u) => { disp[k.toLowerCase()] = q !== undefined ? q : u.trim(); });
        parts.push({ name: disp.name, filename: disp.filename, contentType: headers['content-type'], body: raw.subarray(he + 4) });
        pos = next;
    }
    return parts;
}

function handleUpload(req, buf, n) {
    const parts = parseMultipart(buf, req.headers['content-type']);
    if (!parts) return { result: [400, errors('Expected multipart/form-data')], parts: null };
    const data = parts.find(p => p.name === 'data');
    const creds = data ? tryJson(data.body.toString('utf8')) : {};
    const shown = parts.map(p => {
        if (p.filename === undefined) return { name: p.name, contentType: p.contentType, value: tryJson(p.body.toString('utf8')) };
        const savedAs = path.join(DATA, 'uploads', `${n}-${path.basename(p.filename).replace(/[^\w.-]/g, '_')}`);
        fs.writeFileSync(savedAs, p.body);
        return { name: p.name, filename: p.filename, contentType: p.contentType, size: p.body.length, savedAs };
    });
    const ok = creds && typeof creds === 'object' && findAgent(creds.agentId, creds.password);
    return { result: ok ? [200, { success: true }] : DENIED, parts: shown };
}

function sendJson(res, [status, obj]) {
    res.writeHead(status, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(obj));
}

function handleGet(req, res, url) {
    let m = /^\/logos\/(.+)$/.exec(url.pathname);
    if (m) {
        const name = decodeURIComponent(m[1]);
        const logo = (state.logos || {})[name];
        record('get', { path: url.pathname, status: logo ? 200 : 404 });
        if (!logo) return sendJson(res, [404, errors('Not found')]);
        res.writeHead(200, { 'Content-Type': 'application/octet-stream' });
        return res.end(Buffer.from(logo, 'base64'));
    }
    if (url.pathname.startsWith('/download/')) {
        const id = req.headers['x-access-agentid'], ok = findAgent(id, req.headers['x-access-password']);
        const f = installerFile(), exists = !!f && fs.existsSync(f);
        const status = !ok ? 401 : exists ? 200 : 404;
        record('download', { path: url.pathname, agentId: id, status });
        if (status !== 200) return sendJson(res, status === 401 ? DENIED : [404, errors('No installer')]);
        res.writeHead(200, { 'Content-Type': 'application/octet-stream' });
        return res.end(fs.readFileSync(f));
    }
    return false;
}

// ---- messaging: sockets that passed LOGIN ----
const logins = new EventEmitter();
const authed = new Map(); // socket.id -> socket
function pickAgent(agentId) {
    const list = [...authed.values()].filter(s => !agentId || same(s.data.agentId, agentId));
    return list[list.length - 1];
}
function waitAgent(agentId, ms) {
    const s = pickAgent(agentId);
    if (s || ms <= 0) return Promise.resolve(s);
    return new Promise(resolve => {
        const on = () => { const s = pickAgent(agentId); if (s) { clearTimeout(t); logins.off('login', on); resolve(s); } };
        const t = setTimeout(() => { logins.off('login', on); resolve(undefined); }, ms);
        logins.on('login', on);
    });
}

// ---- operator entry (/operator/...) ----
async function handleOperator(req, res, url, buf) {
    const body = buf.length ? JSON.parse(buf.toString('utf8')) : {};
    switch (`${req.method} ${url.pathname}`) {
        case 'GET /operator/sent': return sendJson(res, [200, sent]);
        case 'DELETE /operator/sent': sent = []; fs.writeFileSync(SENT, ''); return sendJson(res, [200, { cleared: true }]);
        case 'GET /operator/state': return sendJson(res, [200, state]);
        case 'POST /operator/set': merge(state, body); save(); return sendJson(res, [200, state]);
        case 'GET /operator/agents':
            return sendJson(res, [200, [...authed.values()].map(s => ({ socket: s.id, lastPing: s.data.lastPing, ...s.data.facts }))]);
        case 'POST /operator/stop-reconnection': {
            const list = [...authed.values()].filter(s => !body.agentId || same(s.data.agentId, body.agentId));
            list.forEach(s => s.emit('STOPRECONNECTION'));
            return sendJson(res, [200, { sentTo: list.map(s => s.data.agentId) }]);
        }
        case 'POST /operator/command': {
            const ms = body.timeoutSeconds !== undefined ? body.timeoutSeconds * 1000 : 120000;
            const started = Date.now();
            const socket = await waitAgent(body.agentId, ms);
            if (!socket) return sendJson(res, [404, errors('No authenticated agent connected')]);
            const params = { ...(body.params || {}) };
            if (params.guid === undefined) params.guid = socket.data.agentId;
            const cmd = { command: body.command, params };
            record('command', { agentId: socket.data.agentId, ...cmd });
            socket.timeout(Math.max(1, ms - (Date.now() - started))).emit('COMMAND', cmd, (err, reply) => {
                if (err) return sendJson(res, [504, errors('No reply from the agent in time')]);
                reply = typeof reply === 'string' ? tryJson(reply) : reply;
                record('reply', { agentId: socket.data.agentId, command: body.command, reply });
                sendJson(res, [200, { reply }]);
            });
            return;
        }
    }
    sendJson(res, [404, errors('Unknown operator route')]);
}

const server = http.createServer((req, res) => {
    const chunks = [];
    req.on('data', c => chunks.push(c));
    req.on('end', () => handle(req, res, Buffer.concat(chunks)).catch(e => {
        if (!res.headersSent) sendJson(res, [500, errors(String(e.message || e))]);
    }));
});

async function handle(req, res, buf) {
    const url = new URL(req.url, BASE);
    if (url.pathname.startsWith('/operator/')) {
        const from = req.socket.remoteAddress;
        if (from !== '127.0.0.1' && from !== '::ffff:127.0.0.1') return sendJson(res, [403, errors('Operator entry is local only')]);
        return handleOperator(req, res, url, buf);
    }
    if (req.method === 'GET' && handleGet(req, res, url) !== false) return;
    if (req.method === 'POST' && uploads.has(url.pathname)) {
        const entry = { n: (sent.length ? sent[sent.length - 1].n : 0) + 1 };
        const { result, parts } = handleUpload(req, buf, entry.n);
        record('upload', { path: url.pathname, contentType: req.headers['content-type'], parts, status: result[0] });
        return sendJson(res, result);
    }
    const route = req.method === 'POST' && routes[url.pathname];
    const body = tryJson(buf.toString('utf8'));
    let result;
    if (!route) result = [404, errors(`No route ${req.method} ${url.pathname}`)];
    else if (!body || typeof body !== 'object') result = [400, errors('Expected a JSON object')];
    else {
        const a = authorize(route[0], body);
        result = a ? route[1](body, a) : DENIED;
    }
    record('rest', { method: req.method, path: url.pathname, body, status: result[0] });
    sendJson(res, result);
}

const io = new Server(server);
io.on('connection', socket => {
    record('connect', { socket: socket.id });
    socket.emit('HANDSHAKE');
    socket.on('LOGIN', (d, ack) => {
        d = typeof d === 'string' ? tryJson(d) : d || {};
        const a = findAgent(d.agentId, d.password);
        const reply = a ? { success: true, message: 'Login successful' } : { success: false, message: 'Invalid credentials' };
        const facts = { ...d, password: undefined };
        record('login', { socket: socket.id, success: !!a, facts });
        if (a) {
            socket.data.agentId = d.agentId;
            socket.data.facts = facts;
            a.reported = facts;
            save();
            authed.set(socket.id, socket);
        }
        socket.emit('HANDSHAKERESPONSE', reply);
        if (typeof ack === 'function') ack(reply);
        if (a) logins.emit('login');
        else setTimeout(() => socket.disconnect(true), 200);
    });
    socket.on('AGENTNOTIFICATION', (d, ack) => {
        // notificationAck (env CLOUD_NOTIFICATION_ACK or state): true (default), false, or "none" = never ack.
        const mode = String(process.env.CLOUD_NOTIFICATION_ACK || (state.notificationAck !== undefined ? state.notificationAck : true));
        const ok = authed.has(socket.id);
        const acked = !ok ? false : mode === 'none' ? 'none' : mode === 'true';
        record('notification', { agentId: socket.data.agentId, payload: typeof d === 'string' ? tryJson(d) : d, acked });
        if (acked !== 'none' && typeof ack === 'function') ack(acked);
    });
    socket.on('disconnect', reason => {
        authed.delete(socket.id);
        record('disconnect', { socket: socket.id, agentId: socket.data.agentId, reason });
    });
});

setInterval(() => {
    for (const s of authed.values()) s.timeout(10000).emit('PING', (err, r) => { s.data.lastPing = err ? 'no reply' : r; });
}, PING_MS).unref();

server.listen(PORT, HOST, () => console.log(`cloud stand-in listening on ${BASE}`));
