// Stand-in for the central server (servidor.example, central.example, caja.example and the other
// placeholder hosts, all pointed at 127.0.0.1 by stubs/entorno.sh): https on 127.0.0.1:443.
// Sign-in is a plain stand-in over its data file; the other routes work on that data.
// Each file in rutas/ exports { '/path': function (p) { ... } } and is read again on every request, so a
// new route needs no restart; p holds:
//   p.metodo, p.ruta, p.query, p.campos (query, form or JSON body merged), p.cuerpo (raw text),
//   p.cabeceras, p.datos (the state file, kept with p.guardar(); its top-level keys start from
//   datos/*.json, each file one key named after it).
// A handler returns an object (sent as JSON) or { estado, tipo, texto } for anything else.
'use strict';
const https = require('https');
const fs = require('fs');
const path = require('path');

const ARCHIVO = process.env.CENTRAL_DATOS || path.join(__dirname, 'datos.json');
const CERT = process.env.CENTRAL_CERT || path.join(__dirname, 'cert');
const PUERTO = +(process.env.CENTRAL_PUERTO || 443);

function lista(dir) { return fs.existsSync(dir) ? fs.readdirSync(dir).sort() : []; }

function cargarRutas() {
    const rutas = {};
    for (const f of lista(path.join(__dirname, 'rutas'))) {
        if (!f.endsWith('.js')) continue;
        const m = path.join(__dirname, 'rutas', f);
        delete require.cache[require.resolve(m)];
        Object.assign(rutas, require(m));
    }
    return rutas;
}

function leerDatos() {
    const d = fs.existsSync(ARCHIVO) ? JSON.parse(fs.readFileSync(ARCHIVO, 'utf8')) : {};
    const dir = path.join(__dirname, 'datos');
    for (const f of lista(dir))
        if (f.endsWith('.json') && !(f.slice(0, -5) in d))
            d[f.slice(0, -5)] = JSON.parse(fs.readFileSync(path.join(dir, f), 'utf8'));
    return d;
}

function campos(req, cuerpo, query) {
    const c = Object.assign({}, query);
    const tipo = (req.headers['content-type'] || '').toLowerCase();
    if (!cuerpo) return c;
    if (tipo.includes('json') || /^\s*[{[]/.test(cuerpo)) {
        try { Object.assign(c, JSON.parse(cuerpo)); return c; } catch (e) { }
    }
    for (const [k, v] of new URLSearchParams(cuerpo)) c[k] = v;
    return c;
}

function buscarRuta(rutas, ruta) {
    if (rutas[ruta]) return rutas[ruta];
    // prefix routes end in '/': the longest that matches wins
    let mejor = null;
    for (const k of Object.keys(rutas))
        if (k.endsWith('/') && ruta.startsWith(k) && (!mejor || k.length > mejor.length)) mejor = k;
    return mejor ? rutas[mejor] : null;
}

const servidor = https.createServer({
    key: fs.readFileSync(path.join(CERT, 'servidor.key')),
    cert: fs.readFileSync(path.join(CERT, 'servidor.crt')),
}, (req, res) => {
    const trozos = [];
    req.on('data', d => trozos.push(d));
    req.on('end', () => {
        const url = new URL(req.url, 'https://' + (req.headers.host || 'localhost'));
        const cuerpo = Buffer.concat(trozos).toString('utf8');
        const p = {
            metodo: req.method, ruta: url.pathname, host: url.hostname,
            query: Object.fromEntries(url.searchParams), cuerpo, cabeceras: req.headers,
        };
        p.campos = campos(req, cuerpo, p.query);
        p.datos = leerDatos();
        p.guardar = () => fs.writeFileSync(ARCHIVO, JSON.stringify(p.datos, null, 2));
        let r;
        const h = buscarRuta(cargarRutas(), url.pathname);
        try {
            r = h ? h(p) : { estado: 404, tipo: 'text/plain', texto: 'no existe ' + url.pathname };
        } catch (e) {
            r = { estado: 500, tipo: 'text/plain', texto: String(e && e.stack || e) };
        }
        console.log(new Date().toISOString(), req.method, url.pathname, JSON.stringify(p.campos).slice(0, 300), '->', r && (r.estado || 200));
        if (r && r.texto !== undefined) {
            res.writeHead(r.estado || 200, { 'Content-Type': r.tipo || 'text/html; charset=utf-8' });
            res.end(r.texto);
        } else {
            res.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8' });
            res.end(JSON.stringify(r));
        }
    });
});
servidor.listen(PUERTO, '127.0.0.1', () => console.log('central stand-in on 127.0.0.1:' + PUERTO));
