// Stand-in for src\crear-base-local.js beside CyroZo.exe (EsclavaLocal.CrearBaseCompleta runs it
// with node): builds the company's local database from the company's database on its server.
//   node crear-base-local.js --base=B --local-puerto=P --local-usuario=U --local-clave=C
//        --remoto-host=H --remoto-puerto=P --remoto-base=B --remoto-usuario=U --remoto-clave=C
//        [--apikey=K]
// It creates B on 127.0.0.1:P and copies every table of the remote base into it (structure and
// rows, one table at a time through a dump file, so a remote that is this same database comes out
// unchanged), then notes in the local sys_predet where it came from (ORIGEN_CENTRAL, which
// src/actualizacion-completa.js reads) and the installation's APIKEY when given. Progress goes to
// stdout as "PASO <text>" lines; a failure as one "ERROR <reason>" line and exit code 1.
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const bd = require('./bd');

const a = {};
for (const x of process.argv.slice(2)) {
    const m = /^--([^=]+)=?([\s\S]*)$/.exec(x);
    if (m) a[m[1]] = m[2];
}
const paso = t => console.log('PASO ' + t);

async function main() {
    const local = { host: '127.0.0.1', puerto: +a['local-puerto'] || 3306, usuario: a['local-usuario'] || 'root',
        clave: a['local-clave'] || '' };
    if (!bd.nombreValido(a.base)) throw new Error('el nombre de la base no es valido: "' + (a.base || '') + '"');
    paso('Revisando el motor local (127.0.0.1:' + local.puerto + ')...');
    const version = (await bd.consulta(local, 'SELECT VERSION()')).trim();
    paso('Motor local: ' + version);

    if (!a['remoto-host'] || !a['remoto-base'])
        throw new Error('no hay una conexion al servidor de la empresa de donde copiar la base');
    const remoto = { host: a['remoto-host'], puerto: +a['remoto-puerto'] || 3306, base: a['remoto-base'],
        usuario: a['remoto-usuario'] || 'root', clave: a['remoto-clave'] || '' };
    if (!bd.nombreValido(remoto.base)) throw new Error('el nombre de la base remota no es valido: "' + remoto.base + '"');
    paso('Conectando con el servidor de la empresa (' + remoto.host + ':' + remoto.puerto + ', base ' + remoto.base + ')...');
    const tablas = (await bd.consulta(remoto, 'SELECT table_name FROM information_schema.tables ' +
        "WHERE table_schema = @p0 AND table_type = 'BASE TABLE' ORDER BY table_name", [remoto.base]))
        .split('\n').map(t => t.trim()).filter(Boolean);
    if (tablas.length === 0) throw new Error('la base ' + remoto.base + ' del servidor no existe o no tiene tablas');
    paso('La base del servidor tiene ' + tablas.length + ' tablas');

    paso('Creando la base local ' + a.base + '...');
    await bd.consulta(local, 'CREATE DATABASE IF NOT EXISTS `' + a.base + '` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci');
    local.base = a.base;

    const carpeta = fs.mkdtempSync(path.join(os.tmpdir(), 'evvodex-base-'));
    try {
        for (let i = 0; i < tablas.length; i++) {
            paso('Copiando ' + tablas[i] + ' (' + (i + 1) + ' de ' + tablas.length + ')...');
            const archivo = path.join(carpeta, 'tabla.sql');
            await bd.volcar(remoto, [tablas[i]], archivo, false);
            await bd.cargar(local, archivo);
        }
    } finally { fs.rmSync(carpeta, { recursive: true, force: true }); }

    paso('Anotando de donde viene la base...');
    const hoy = new Date().toISOString().slice(0, 10).replace(/-/g, '');
    const anotar = 'INSERT INTO sys_predet (llave, valor, fechanew, estadonew) VALUES (@p0, @p1, @p2, 1) ' +
        'ON DUPLICATE KEY UPDATE valor = @p1';
    await bd.consulta(local, anotar, ['ORIGEN_CENTRAL', JSON.stringify(remoto), hoy]);
    if (a.apikey) await bd.consulta(local, anotar, ['APIKEY', a.apikey, hoy]);
    paso('Base local lista: ' + tablas.length + ' tablas copiadas de ' + remoto.host);
}

main().catch(e => {
    console.log('ERROR ' + e.message);
    process.exitCode = 1;
});
