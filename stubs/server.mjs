// Stand-in for the console's local service (server.mjs, which drives the lidar): only what the launcher asks of it.
import http from 'node:http';
const arg = name => process.argv[process.argv.indexOf(name) + 1];
const port = +arg('--port'), owner = +arg('--owner');
http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  if (url.pathname === '/health') return res.end(JSON.stringify({ version: '0.2.3' }));
  if (url.pathname !== '/') { res.statusCode = 404; return res.end(); }
  res.setHeader('Content-Type', 'text/html; charset=utf-8');
  // The launcher finds its console window by the [tag] in the title.
  res.end(`<title>Radar [${url.searchParams.get('window')}]</title>`);
}).listen(port, '127.0.0.1', () => console.log(`listening on http://127.0.0.1:${port}`));
// The service ends once the launcher that owns it is gone.
setInterval(() => { try { process.kill(owner, 0); } catch { process.exit(); } }, 1000);
