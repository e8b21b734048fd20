// Stand-in for the agent's Node program (src/agent.mjs): the client end of the control server's command channel.
// It heartbeats the configured endpoint with this device's id and prints the status lines the tray reads,
// answers update checks (at start and whenever update-request appears in the data folder),
// and starts the client side of a session the server hands over (MireVio.Agent.exe --support FILE).
import fs from 'node:fs';
import path from 'node:path';
import { spawn } from 'node:child_process';
import { fileURLToPath } from 'node:url';

const configPath = process.argv[process.argv.indexOf('--config') + 1];
const data = path.dirname(configPath);
const exe = path.join(path.dirname(path.dirname(fileURLToPath(import.meta.url))), 'MireVio.Agent.exe');
const say = (line) => process.stdout.write(line + '\n');
const readJson = (file) => JSON.parse(fs.readFileSync(file, 'utf8'));

function checkForUpdate() {
  say('LG_UPDATE checking');
  const now = new Date().toISOString();
  fs.writeFileSync(path.join(data, 'last-update-check'), now);
  say('LG_UPDATE current');
  say('LG_UPDATE_CHECK ' + now);
}

function startSupport(endpoint, support) {
  const file = path.join(data, `support-${support.session}.json`);
  fs.writeFileSync(file, JSON.stringify({ endpoint, lab: endpoint.startsWith('http:'), ...support, parent: Number(process.env.LG_TRAY_PID || process.pid) }));
  const [command, args] = process.platform === 'win32' ? [exe, []] : ['mono', [exe]];
  const child = spawn(command, [...args, '--support', file], { stdio: 'inherit' });
  child.on('exit', (code) => { fs.rmSync(file, { force: true }); if (code !== 0) say('LG_SUPPORT_FAILED'); });
  child.on('error', () => say('LG_SUPPORT_FAILED'));
}

async function heartbeat() {
  try {
    const endpoint = String(readJson(configPath).endpoint).replace(/\/$/, '');
    const id = readJson(path.join(data, 'identity.json')).id;
    const response = await fetch(endpoint + '/agent/heartbeat', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ id }), signal: AbortSignal.timeout(10000) });
    if (!response.ok) throw new Error('HTTP ' + response.status);
    const answer = await response.json();
    say('LG_STATUS online');
    say('LG_WAN ' + answer.wan);
    say('LG_LICENSE ' + answer.licence);
    if (answer.support) startSupport(endpoint, answer.support);
  } catch {
    say('LG_STATUS offline');
  }
}

checkForUpdate();
await heartbeat();
setInterval(heartbeat, 5000);
setInterval(() => {
  const request = path.join(data, 'update-request');
  if (fs.existsSync(request)) { fs.rmSync(request, { force: true }); checkForUpdate(); }
}, 1000);
