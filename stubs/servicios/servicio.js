// Stand-in for the EVVODEX Servicios engine (servicio.js, which the tray's Motor starts as
// node/node.exe servicio.js beside EvvodexServicios.exe, and the Windows service runs on Windows).
// HTTP on 127.0.0.1, on the port the registry's HKLM\SOFTWARE\EVVODEX\Servicios\Servidor_Puerto
// says (17777 when unset): the routes the tray's windows and the Configurador call. It reads the
// registry the way Mono keeps it (files under $MONO_REGISTRY_PATH, else /etc/mono/registry) and
// keeps what it is sent in $EVVODEX_ESTADO/motor-<port>.json (default /tmp/evvodex-entorno).
// Ads are the files in $EVVODEX_ESTADO/publicidad.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const { execFile } = require('child_process');

const ESTADO = process.env.EVVODEX_ESTADO || '/tmp/evvodex-entorno';
const REGISTRO = process.env.MONO_REGISTRY_PATH || '/etc/mono/registry';
const VERSION = '1.0';

// Values of one HKLM key, from Mono's values.xml for it.
function registro(clave) {
    const f = path.join(REGISTRO, 'LocalMachine', ...clave.toLowerCase().split('\\'), 'values.xml');
    const v = {};
    if (!fs.existsSync(f)) return v;
    const xml = fs.readFileSync(f, 'utf8');
    const ent = { lt: '<', gt: '>', amp: '&', quot: '"', apos: "'" };
    for (const m of xml.matchAll(/<value name="([^"]*)"\s+type="([^"]*)">([^<]*)<\/value>/g))
        v[m[1].replace(/&(\w+);/g, (_, e) => ent[e])] = m[3].replace(/&(\w+);/g, (_, e) => ent[e]);
    return v;
}
const ajuste = (n, d) => { const v = registro('SOFTWARE\\EVVODEX\\Servicios')[n]; return v === undefined ? d : v; };
const siNo = (n, d) => { const v = String(ajuste(n, '')).toLowerCase(); return ['1', 'true', 'si'].includes(v) ? true : ['0', 'false', 'no'].includes(v) ? false : d; };

// Each switch's value while the registry has none, as the tray and its windows take it.
const PREDETERMINADO = { SendPOS: true, CaptPOS: true, Balanza: false, Servidor: true, Consultor: false, Publicidad: true, Turnos: false, Vales: false };
const PUERTO = +ajuste('Servidor_Puerto', 17777);
const ARCHIVO = path.join(ESTADO, 'motor-' + PUERTO + '.json');
function leer() { try { return JSON.parse(fs.readFileSync(ARCHIVO, 'utf8')); } catch (e) { return {}; } }
function guardar(d) { fs.mkdirSync(ESTADO, { recursive: true }); fs.writeFileSync(ARCHIVO, JSON.stringify(d, null, 2)); }

// The open connection (HKLM\SOFTWARE\EVVODEX\Conexion) answers select 1 through Debian's client.
function conectada(c, listo) {
    if (!c.Base) return listo(false);
    const a = ['--protocol=TCP', '-h', c.Servidor || '127.0.0.1', '-P', c.Puerto || '3306', '-u', c.Usuario || '',
        '--password=' + (c.Clave || ''), '--connect-timeout=2', '-N', '-B', '-D', c.Base, '-e', 'select 1'];
    execFile('mysql', a, { timeout: 4000 }, (err, out) => listo(!err && out.trim() === '1'));
}

const hoy = () => new Date().toISOString().slice(0, 10);
const rutas = {
    'GET /health': (p, r) => {
        const c = registro('SOFTWARE\\EVVODEX\\Conexion');
        conectada(c, ok => r({ ok: true, servicio: 'EVVODEX Servicios', version: VERSION, puerto: PUERTO,
            uptime: Math.floor(process.uptime()), conexion: ok, base: c.Base || '' }));
    },
    'GET /panel': (p, r) => {
        const d = leer();
        const fila = (a, b) => `<tr><td>${a}</td><td>${b}</td></tr>`;
        const servicios = Object.entries(PREDETERMINADO)
            .map(([s, d]) => fila(s, siNo(s + (s === 'Publicidad' ? '_Activa' : '_Activo'), d) ? 'activo' : 'apagado')).join('');
        r({ estado: 200, tipo: 'text/html; charset=utf-8', texto: `<!doctype html><html><head><title>Panel</title></head><body>
<h1>Panel del servicio</h1><p>Puerto ${PUERTO}, andando hace ${Math.floor(process.uptime())} s, base ${registro('SOFTWARE\\EVVODEX\\Conexion').Base || '(sin configurar)'}</p>
<h2>Servicios</h2><table>${servicios}</table>
<h2>Terminales recibidos</h2><table>${Object.values(d.terminales || {}).map(t => fila(t.terminal, t.nombre || '')).join('') || fila('ninguno', '')}</table>
</body></html>` });
    },
    'GET /api/consultor/config': (p, r) => {
        const c = leer().consultor || {};
        r({ limpiar_segundos: c.limpiar_segundos || 60, publi_segundos: c.publi_segundos || 30, voz_activa: c.voz_activa ? '1' : '0' });
    },
    'GET /api/consultor/admin': (p, r) => {
        const c = leer().consultor || {};
        r({ visitas: c.visitas || 0, limpiar_segundos: c.limpiar_segundos || 60, publi_segundos: c.publi_segundos || 30 });
    },
    'POST /api/consultor/admin': (p, r) => {
        const l = +p.cuerpo.limpiar_segundos, s = +p.cuerpo.publi_segundos;
        if (!(l >= 10 && l <= 600) || !(s >= 5 && s <= 600))
            return r({ estado: 400, error: 'limpiar_segundos va de 10 a 600 y publi_segundos de 5 a 600' });
        const d = leer();
        d.consultor = Object.assign(d.consultor || {}, { limpiar_segundos: l, publi_segundos: s });
        guardar(d);
        r({ ok: true });
    },
    'GET /turnos/admin/publicidad': (p, r) => {
        const dir = path.join(ESTADO, 'publicidad');
        const archivos = fs.existsSync(dir) ? fs.readdirSync(dir).filter(f => fs.statSync(path.join(dir, f)).isFile()).sort() : [];
        r({ publicidad: archivos.map((f, i) => ({ nombre: path.parse(f).name, archivo: f, orden: i + 1 })) });
    },
    'GET /turnos/estado': (p, r) => {
        r({ activo: siNo('Turnos_Activo', false), red: false, puerto: 17778, impresoras: (leer().turnos || {}).impresoras || [] });
    },
    'GET /turnos/resumen': (p, r) => {
        r({ total: (((leer().turnos || {}).numeros || {})[hoy()] || 0) });
    },
    'GET /api/vales/salud': (p, r) => r({ ok: siNo('Vales_Activo', false) }),
    'GET /api/vales/abierto': (p, r) => {
        const a = (leer().vales || {}).abierto;
        r(a ? Object.assign({ abierto: true }, a) : { abierto: false });
    },
    'GET /api/vales/config': (p, r) => r((leer().vales || {}).config || {}),
    // The Configurador hands a terminal (and/or its tags) down to this machine.
    'POST /api/terminal-local': (p, r) => {
        const x = require('./terminal-local.js')(p.cuerpo, p.cabeceras, ajuste('Token', ''), registro('SOFTWARE\\EVVODEX\\Conexion'));
        if (!x.json.ok) return r(Object.assign({ estado: x.estado }, x.json));
        const t = parseInt(p.cuerpo.terminal, 10);
        if (!(t > 0)) return r({ ok: false, motivo: 'falta el numero de terminal' });
        const d = leer();
        d.terminales = d.terminales || {};
        const antes = d.terminales[t] || { terminal: t, tags: {} };
        const tags = Object.assign(antes.tags || {}, p.cuerpo.tags || {});
        d.terminales[t] = Object.assign(antes, p.cuerpo, { terminal: t, tags });
        guardar(d);
        r({ ok: true, terminal: t });
    },
};

http.createServer((req, res) => {
    const trozos = [];
    req.on('data', t => trozos.push(t));
    req.on('end', () => {
        const url = new URL(req.url, 'http://127.0.0.1');
        let cuerpo = {};
        try { cuerpo = JSON.parse(Buffer.concat(trozos).toString('utf8') || '{}'); } catch (e) { }
        const responder = o => {
            if (o.texto !== undefined) { res.writeHead(o.estado, { 'Content-Type': o.tipo }); return res.end(o.texto); }
            const estado = o.estado || 200; delete o.estado;
            res.writeHead(estado, { 'Content-Type': 'application/json; charset=utf-8' });
            res.end(JSON.stringify(o));
        };
        const h = rutas[req.method + ' ' + url.pathname];
        if (!h) return responder({ estado: 404, error: 'no existe ' + req.method + ' ' + url.pathname });
        try { h({ query: Object.fromEntries(url.searchParams), cuerpo, cabeceras: req.headers }, responder); }
        catch (e) { responder({ estado: 500, error: String(e.message || e) }); }
    });
}).listen(PUERTO, '127.0.0.1', () => console.log('servicio.js en 127.0.0.1:' + PUERTO));
