// Stand-in for the password filter DLL on a domain controller: reports one password change to the agent's SocketServer.
'use strict';
// usage: node send.js <username> <password>   |   node send.js --raw '<any text>'   (env PF_PORT, default 51985)
const net = require('net');
const [first, second] = process.argv.slice(2);
if (!first) { console.error('usage: node send.js <username> <password> | --raw <text>'); process.exit(2); }
const message = first === '--raw' ? String(second || '') : JSON.stringify({ Username: first, Password: second || '' });
const socket = net.connect(+(process.env.PF_PORT || 51985), '127.0.0.1', () => socket.end(message, 'utf8'));
socket.on('close', hadError => process.exit(hadError ? 1 : 0));
socket.on('error', e => { console.error(e.message); process.exitCode = 1; });
