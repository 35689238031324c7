// Stand-in for the local service's /api/terminal-local route (the engine stand-in servicio.js
// answers it through this module). The Configurador hands a terminal to it (ApiCliente.BajarALocal:
// terminal, nombre, codsucursal, codlista, codbodega_vta, docto_defecto_vta, tags) or only its tags
// (BajarTagsALocal: terminal, tags). It checks the X-Evvodex-Token header against the engine's
// token, then writes the terminal into ent_esttrabajo and each tag into ent_esttrabajo_tags of the
// local POS database through Debian's mysql client; values travel as hex literals, never as SQL.
//   const { estado, json } = require('./terminal-local.js')(cuerpoJson, req.headers, token, conexion);
// token: the engine's own (none configured: no check); conexion: the engine's database as the
// registry keeps it (HKLM\SOFTWARE\EVVODEX\Conexion: Servidor, Puerto, Usuario, Clave, Base).
'use strict';
const { execFileSync } = require('child_process');

const texto = s => "CONVERT(X'" + Buffer.from(String(s === undefined || s === null ? '' : s), 'utf8').toString('hex') + "' USING utf8mb4)";

module.exports = function terminalLocal(campos, cabeceras, token, conf) {
    const no = (estado, motivo) => ({ estado, json: { ok: false, motivo } });
    if (token && ((cabeceras || {})['x-evvodex-token'] || '') !== token) return no(401, 'token invalido');
    conf = conf || {};
    if (!conf.Base) return no(503, 'el servicio no tiene base de datos');
    const c = campos || {};
    const t = Number(c.terminal);
    if (!Number.isInteger(t) || t <= 0) return no(400, 'falta el numero de terminal');

    const sql = [];
    if (c.nombre !== undefined) {
        const n = {};
        for (const k of ['codsucursal', 'codlista', 'codbodega_vta', 'docto_defecto_vta']) {
            n[k] = Number(c[k] || 0);
            if (!Number.isInteger(n[k])) return no(400, k + ' no es un numero');
        }
        sql.push('INSERT INTO ent_esttrabajo (codigo, nombre, codsucursal, codlista, codbodega_vta, docto_defecto_vta, estadomod) '
            + `VALUES (${t}, ${texto(c.nombre)}, ${n.codsucursal}, ${n.codlista}, ${n.codbodega_vta}, ${n.docto_defecto_vta}, 1) `
            + 'ON DUPLICATE KEY UPDATE nombre = VALUES(nombre), codsucursal = VALUES(codsucursal), codlista = VALUES(codlista), '
            + 'codbodega_vta = VALUES(codbodega_vta), docto_defecto_vta = VALUES(docto_defecto_vta), estadomod = 1');
    }
    const hoy = new Date().toISOString().slice(0, 10).replace(/-/g, '');
    for (const [k, v] of Object.entries(c.tags && typeof c.tags === 'object' ? c.tags : {})) {
        if (!k.trim()) continue;
        sql.push(`INSERT INTO ent_esttrabajo_tags (codigo, tipo, valor, valorlong, fecha) VALUES (${t}, ${texto(k)}, ${texto(v)}, '', ${hoy}) `
            + 'ON DUPLICATE KEY UPDATE valor = VALUES(valor), valorlong = \'\', fecha = VALUES(fecha)');
    }
    if (!sql.length) return no(400, 'no llego nada que guardar');

    try {
        execFileSync('mysql', ['--protocol=TCP', '-h', conf.Servidor || '127.0.0.1', '-P', String(conf.Puerto || 3306),
            '-u', conf.Usuario || '', '--password=' + (conf.Clave || ''), '-D', conf.Base,
            '--default-character-set=utf8mb4', '-e', sql.join(';\n')], { encoding: 'utf8', stdio: ['ignore', 'pipe', 'pipe'] });
    } catch (e) {
        return no(500, String(e.stderr || e.message).trim());
    }
    return { estado: 200, json: { ok: true, terminal: t, sentencias: sql.length } };
};
