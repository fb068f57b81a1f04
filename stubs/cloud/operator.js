// Stand-in for the cloud console's operator screen: a CLI over the cloud stand-in's /operator/ routes on 127.0.0.1.
'use strict';
const http = require('http');

const USAGE = `usage: node operator.js <command> ['<params json>']   send one command to the connected agent, print its reply
       node operator.js --sent | --clear-sent | --state | --agents
       node operator.js --set '<json>'                     merge into the state (null deletes a key)
       node operator.js --stop-reconnection
env: CLOUD_PORT (8765), CLOUD_TIMEOUT seconds for a command reply (120), CLOUD_AGENT_ID (agent to address; default the last logged in)`;
const PORT = +(process.env.CLOUD_PORT || 8765);
const TIMEOUT = +(process.env.CLOUD_TIMEOUT || 120);

function call(method, path, body) {
    return new Promise((resolve, reject) => {
        const data = body === undefined ? '' : JSON.stringify(body);
        const req = http.request({ host: '127.0.0.1', port: PORT, method, path, headers: { 'Content-Type': 'application/json', 'Content-Length': Buffer.byteLength(data) } }, res => {
            const chunks = [];
            res.on('data', c => chunks.push(c));
            res.on('end', () => resolve({ status: res.statusCode, body: JSON.parse(Buffer.concat(chunks).toString('utf8') || 'null') }));
        });
        req.on('error', reject);
        req.end(data);
    });
}

async function main(args) {
    const [first, arg] = args;
    const agentId = process.env.CLOUD_AGENT_ID || undefined;
    let r;
    switch (first) {
        case undefined: case '-h': case '--help': console.error(USAGE); return 2;
        case '--sent': r = await call('GET', '/operator/sent'); break;
        case '--clear-sent': r = await call('DELETE', '/operator/sent'); break;
        case '--state': r = await call('GET', '/operator/state'); break;
        case '--agents': r = await call('GET', '/operator/agents'); break;
        case '--set': r = await call('POST', '/operator/set', JSON.parse(arg)); break;
        case '--stop-reconnection': r = await call('POST', '/operator/stop-reconnection', { agentId }); break;
        default: {
            const params = arg ? JSON.parse(arg) : {};
            r = await call('POST', '/operator/command', { command: first, params, agentId, timeoutSeconds: TIMEOUT });
            if (r.status === 200) r.body = r.body.reply;
        }
    }
    if (r.status !== 200) {
        console.error(JSON.stringify(r.body));
        return 1;
    }
    console.log(JSON.stringify(r.body, null, 2));
    return 0;
}

main(process.argv.slice(2)).then(code => { process.exitCode = code; }, e => { console.error(e.message); process.exitCode = 1; });
