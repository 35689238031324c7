// Stand-in for nombre-empresa.js, which the tray's DialogoEsclava runs as node/node.exe beside
// EvvodexServicios.exe: reads on stdin a JSON array of company databases ({codigo, base, host,
// puerto, usuario, clave}), asks each one, through Debian's mysql client, for the company's name
// (ent_empresas), RUT (ent_entidades, codigo 0) and number of entities, and prints one JSON object
// keyed by codigo: {"3":{"nombre":"...","rut":"...","entidades":12}}. A base that can't be read
// is left out; a value that can't be read is left out of its base.
'use strict';
const { execFileSync } = require('child_process');

const consultas = [
    ['nombre', "select ifnull(nullif(rsocial, ''), nombre) from ent_empresas order by codigo limit 1"],
    ['rut', "select concat(rut, '-', rut_dv) from ent_entidades where codigo = 0 limit 1"],
    ['entidades', 'select count(*) from ent_entidades'],
];

function leerBase(b) {
    const a = ['--protocol=TCP', '-h', b.host || '127.0.0.1', '-P', String(b.puerto || 3306), '-u', b.usuario || '',
        '--password=' + (b.clave || ''), '--connect-timeout=3', '-N', '-B', '--force', '-D', b.base,
        '-e', consultas.map(([k, q]) => q.replace(/^select /, `select '${k}', `)).join('; ')];
    let salida;
    try { salida = execFileSync('mysql', a, { encoding: 'utf8', stdio: ['ignore', 'pipe', 'ignore'], timeout: 8000 }); }
    catch (e) { salida = e.stdout || ''; }   // --force: what answered is still on stdout
    const r = {};
    for (const linea of salida.split('\n')) {
        const [k, v] = linea.split('\t');
        if (v === undefined || v === 'NULL') continue;
        r[k] = k === 'entidades' ? +v : v;
    }
    return Object.keys(r).length ? r : null;
}

let entrada = '';
process.stdin.on('data', d => entrada += d);
process.stdin.on('end', () => {
    const salida = {};
    for (const b of JSON.parse(entrada || '[]')) {
        if (!b.base) continue;
        const r = leerBase(b);
        if (r) salida[b.codigo] = r;
    }
    process.stdout.write(JSON.stringify(salida) + '\n');
});
