// Stand-in for src/actualizacion-completa.js beside CyroZo.exe (DialogoActualizar runs it with
// node/node.exe): brings the chosen groups from the company's central database into the local one.
//   node actualizacion-completa.js [--catalogos] [--precios] [--imagenes] [--forzar-local]
//   env POS_DB_HOST, POS_DB_PORT, POS_DB_NAME, POS_DB_USER, POS_DB_PASS (the local base),
//       POS_CENTRAL_APIKEY (optional: must match the central's sys_predet APIKEY)
// The central is the one src\crear-base-local.js noted in the local sys_predet (ORIGEN_CENTRAL).
// Groups: catalogos = every central table but prod_precios, prod_imagenes and sys_predet (this
// installation's own settings); precios = prod_precios; imagenes = prod_imagenes. A table's rows
// are replaced by the central's; a table the local base lacks is created only with --forzar-local
// (else skipped). Progress lines go to stdout; a failure ends with "ERROR <reason>" and exit 1.
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const bd = require('./bd');

const banderas = new Set(process.argv.slice(2));
const forzar = banderas.has('--forzar-local');
const GRUPOS = [
    ['catalogos', 'Catalogos y mantenciones', t => !['prod_precios', 'prod_imagenes', 'sys_predet'].includes(t)],
    ['precios', 'Precios', t => t === 'prod_precios'],
    ['imagenes', 'Imagenes', t => t === 'prod_imagenes'],
].filter(g => banderas.has('--' + g[0]));

const e = process.env;
const local = { host: e.POS_DB_HOST || '127.0.0.1', puerto: +e.POS_DB_PORT || 3306, base: e.POS_DB_NAME || '',
    usuario: e.POS_DB_USER || 'root', clave: e.POS_DB_PASS || '' };

const tablasDe = async c => (await bd.consulta(c, 'SELECT table_name FROM information_schema.tables ' +
    "WHERE table_schema = @p0 AND table_type = 'BASE TABLE' ORDER BY table_name", [c.base]))
    .split('\n').map(t => t.trim()).filter(t => /^[A-Za-z0-9_$]+$/.test(t));

async function main() {
    const inicio = Date.now();
    if (GRUPOS.length === 0) throw new Error('nada que bajar: use --catalogos, --precios o --imagenes');
    if (!bd.nombreValido(local.base)) throw new Error('la base local no es valida: "' + local.base + '"');
    console.log('Base local: ' + local.base + ' en ' + local.host + ':' + local.puerto + (forzar ? ' (carga completa)' : ''));
    const origen = (await bd.consulta(local, "SELECT valor FROM sys_predet WHERE llave = 'ORIGEN_CENTRAL'")).trim();
    if (!origen) throw new Error('la base local no sabe de que servidor central viene: preparela de nuevo');
    const central = JSON.parse(origen);
    if (!bd.nombreValido(central.base)) throw new Error('la base central anotada no es valida');
    console.log('Servidor central: ' + central.host + ':' + central.puerto + ', base ' + central.base);
    if (e.POS_CENTRAL_APIKEY) {
        const k = (await bd.consulta(central, "SELECT valor FROM sys_predet WHERE llave = 'APIKEY'")).trim();
        if (k !== e.POS_CENTRAL_APIKEY) throw new Error('la APIKEY de esta caja no es la del servidor central');
        console.log('APIKEY de la instalacion reconocida por el central');
    }
    const enCentral = await tablasDe(central), enLocal = new Set(await tablasDe(local));

    const carpeta = fs.mkdtempSync(path.join(os.tmpdir(), 'evvodex-actualizacion-'));
    let tablas = 0, filas = 0;
    try {
        for (const [, titulo, entra] of GRUPOS) {
            const del = enCentral.filter(entra);
            console.log(titulo + ': ' + del.length + ' tabla(s)');
            for (const t of del) {
                const nueva = !enLocal.has(t);
                if (nueva && !forzar) {
                    console.log('  ' + t + ': no esta en la base local, se salta (falta --forzar-local)');
                    continue;
                }
                const n = +(await bd.consulta(central, 'SELECT COUNT(*) FROM `' + t + '`')).trim();
                const volcado = path.join(carpeta, 'volcado.sql'), carga = path.join(carpeta, 'carga.sql');
                if (nueva) {
                    await bd.volcar(central, [t], carga, false);
                } else {
                    // the rows only, replacing the local ones in one transaction
                    await bd.volcar(central, [t], volcado, true);
                    fs.writeFileSync(carga, 'SET FOREIGN_KEY_CHECKS = 0;\nSTART TRANSACTION;\nDELETE FROM `' + t + '`;\n');
                    fs.appendFileSync(carga, fs.readFileSync(volcado));
                    fs.appendFileSync(carga, '\nCOMMIT;\n');
                }
                await bd.cargar(local, carga);
                console.log('  ' + t + ': ' + n + ' fila(s)' + (nueva ? ', tabla creada' : ''));
                tablas++; filas += n;
            }
        }
    } finally { fs.rmSync(carpeta, { recursive: true, force: true }); }
    console.log('Listo: ' + tablas + ' tabla(s), ' + filas + ' fila(s) en ' + ((Date.now() - inicio) / 1000).toFixed(1) + ' s');
}

main().catch(err => {
    console.log('ERROR ' + err.message);
    process.exitCode = 1;
});
