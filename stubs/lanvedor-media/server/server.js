// Stand-in for the LANVEDOR Media server (Node.js): answers /api/status with what it reads (version.json,
// its port and folders) and a plain page elsewhere. LANVEDOR_MEDIA_PORT, LANVEDOR_MEDIA_DATEN and
// LANVEDOR_MEDIA_MEDIEN come from whoever starts it (BelraVik on Windows, install-linux.sh on Linux).
const fs = require('fs');
const http = require('http');
const path = require('path');

const port = Number(process.env.LANVEDOR_MEDIA_PORT || 8420);
const daten = process.env.LANVEDOR_MEDIA_DATEN || path.join(__dirname, '..', 'daten');
const medien = process.env.LANVEDOR_MEDIA_MEDIEN || '';

function status() {
  const paket = JSON.parse(fs.readFileSync(path.join(__dirname, '..', 'version.json'), 'utf8'));
  let titel = [];
  try { titel = fs.readdirSync(medien); } catch (e) { /* no media folder */ }
  return { name: paket.name, version: paket.version, port, daten, medien, titel, pid: process.pid };
}

http.createServer((req, res) => {
  if (req.url === '/api/status') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(status()));
  } else {
    const s = status();
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(`<!DOCTYPE html><title>${s.name}</title><h1>${s.name} ${s.version}</h1><p>Port ${s.port}</p>`);
  }
}).listen(port, () => {
  fs.mkdirSync(daten, { recursive: true });
  console.log(`LANVEDOR Media ${status().version} on port ${port}`);
});
