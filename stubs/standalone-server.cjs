// Stand-in for the FeederX web server (standalone-server.cjs), which is not part of this project.
// Plain node, no packages: it serves the config endpoint the launcher polls and the two pages the
// launcher opens, on 127.0.0.1 at the port in PORT.
const http = require('http');

const port = Number(process.env.PORT);
const pages = { '/operator-feeder-bridge': 'Jembatan FeederX', '/dashboard-operator': 'Dasbor FeederX' };
const escape = (s) => String(s).replace(/[&<>"]/g, (c) => '&#' + c.charCodeAt(0) + ';');

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  if (req.method === 'GET' && url.pathname === '/api/feeder/config') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ port, nodePath: (process.env.NODE_PATH || '').split(';').filter(Boolean) }));
  } else if (req.method === 'GET' && pages[url.pathname]) {
    const mode = url.searchParams.get('mode'), tab = url.searchParams.get('tab');
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!DOCTYPE html><title>' + pages[url.pathname] + '</title><h1>' + pages[url.pathname] + '</h1>' +
      '<p>mode: ' + escape(mode || '-') + '</p><p>tab: ' + escape(tab || '-') + '</p>');
  } else {
    res.writeHead(404, { 'Content-Type': 'text/plain' });
    res.end('Not found');
  }
}).listen(port, '127.0.0.1', () => console.log('FeederX stand-in server on port ' + port));
