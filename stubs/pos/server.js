// Stand-in for the local POS, src/server.js beside CyroZo.exe, which Pestana starts with node for a
// company that has a local base: http on POS_HOST:POS_PUERTO over the company's local MariaDB
// (POS_DB_HOST, POS_DB_PORT, POS_DB_NAME, POS_DB_USER, POS_DB_PASS; POS_EMPRESA is the company
// inside that database). It exits with an error when the database does not answer.
//   any page                     a plain page naming the company, the terminal (?terminal=) and
//                                the user (?rut=)
//   /api/clientes?q=&limite=     {"ok":true,"clientes":[{"codigo","nombre","rut","rut_dv"}]}
//   /api/vendedores, /api/proveedores   the same with "vendedores" and "proveedores"
//                                (q matches the name, or the RUT typed with or without dots,
//                                dash and check digit)
//   /api/huellas/todas           {"ok":true,"total":n,"huellas":[{"rut","dedo","nombre","template"}]}
//                                the active fingers of ent_huellas, templates in base64
'use strict';
const http = require('http');
const bd = require('./bd');

const e = process.env;
const conexion = { host: e.POS_DB_HOST || '127.0.0.1', puerto: +e.POS_DB_PORT || 3306, base: e.POS_DB_NAME || '',
    usuario: e.POS_DB_USER || 'root', clave: e.POS_DB_PASS || '' };
const empresa = +e.POS_EMPRESA || 1;

// kind of search -> the flag column of ent_entidades and the list key of the reply
const LISTAS = { clientes: 'escliente', vendedores: 'esvendedor', proveedores: 'esproveedor' };

function buscar(lista, q, limite) {
    const texto = String(q || '').trim();
    const rut = /\d/.test(texto) ? texto.replace(/[.\s-]/g, '') : '';
    return bd.json(conexion,
        "SELECT JSON_ARRAYAGG(JSON_OBJECT('codigo', codigo, 'nombre', nombre, 'rut', rut, 'rut_dv', rut_dv) ORDER BY nombre) " +
        'FROM (SELECT codigo, nombre, rut, rut_dv FROM ent_entidades WHERE ' + LISTAS[lista] + ' = 1 AND codigo > 0 ' +
        "AND (nombre LIKE CONCAT('%', @p0, '%') OR (@p1 <> '' AND CONCAT(rut, rut_dv) LIKE CONCAT(@p1, '%'))) " +
        'ORDER BY nombre LIMIT ' + Math.min(Math.max(parseInt(limite, 10) || 30, 1), 200) + ') t',
        [texto, rut], []);
}

function huellas() {
    return bd.json(conexion,
        "SELECT JSON_ARRAYAGG(JSON_OBJECT('rut', rut, 'dedo', dedo, 'nombre', nombre, " +
        "'template', REPLACE(TO_BASE64(huella), '\\n', ''))) FROM ent_huellas WHERE COALESCE(activa, 1) = 1", [], []);
}

const html = s => String(s == null ? '' : s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');

async function pagina(q) {
    const terminal = +q.get('terminal') || 0, rut = +q.get('rut') || 0;
    const d = await bd.json(conexion,
        "SELECT JSON_OBJECT('empresa', COALESCE((SELECT nombre FROM ent_empresas WHERE codigo = @p0), " +
        '(SELECT nombre FROM ent_entidades WHERE codigo = 0)), ' +
        "'terminal', (SELECT nombre FROM ent_esttrabajo WHERE codigo = @p1), " +
        "'usuario', (SELECT nombre FROM ent_entidades WHERE rut = @p2 AND codigo > 0 ORDER BY codigo LIMIT 1))",
        [empresa, terminal, rut], {});
    const nombre = d.empresa || conexion.base;
    return '<html><head><meta charset="utf-8"><title>' + html(nombre) + ' - POS local</title></head><body>' +
        '<h1>' + html(nombre) + '</h1>' +
        '<p>Terminal: ' + (d.terminal ? html(d.terminal) + ' (' + terminal + ')' : 'sin asignar') + '</p>' +
        '<p>Usuario: ' + (d.usuario ? html(d.usuario) : 'sin identificar') + '</p>' +
        '<p>POS local, base ' + html(conexion.base) + '</p></body></html>';
}

const servidor = http.createServer(async (req, res) => {
    const url = new URL(req.url, 'http://local');
    const responder = (estado, tipo, cuerpo) => {
        res.writeHead(estado, { 'Content-Type': tipo + '; charset=utf-8' });
        res.end(cuerpo);
    };
    const lista = (/^\/api\/([a-z]+)$/.exec(url.pathname) || [])[1];
    try {
        if (lista && Object.hasOwn(LISTAS, lista)) {
            const filas = await buscar(lista, url.searchParams.get('q'), url.searchParams.get('limite'));
            responder(200, 'application/json', JSON.stringify({ ok: true, [lista]: filas }));
        } else if (url.pathname === '/api/huellas/todas') {
            const filas = await huellas();
            responder(200, 'application/json', JSON.stringify({ ok: true, total: filas.length, huellas: filas }));
        } else if (url.pathname.startsWith('/api/')) {
            responder(404, 'application/json', JSON.stringify({ ok: false, error: 'no existe ' + url.pathname }));
        } else {
            responder(200, 'text/html', await pagina(url.searchParams));
        }
    } catch (err) {
        console.error('POS local: ' + err.message);
        responder(500, 'application/json', JSON.stringify({ ok: false, error: err.message }));
    }
    console.log(new Date().toISOString(), req.method, req.url, '->', res.statusCode);
});

bd.consulta(conexion, 'SELECT 1').then(() => {
    const puerto = +e.POS_PUERTO || 3301, host = e.POS_HOST || '127.0.0.1';
    servidor.listen(puerto, host, () => console.log('POS local en http://' + host + ':' + puerto + ', base ' + conexion.base));
}, err => {
    console.error('POS local: la base ' + conexion.base + ' no responde: ' + err.message);
    process.exit(1);
});
