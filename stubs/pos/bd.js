// Shared by the Node.js programs that stand in for the POS's (server.js, crear-base-local.js,
// actualizacion-completa.js): MariaDB through Debian's command-line client, no npm packages.
// A connection is { host, puerto, base, usuario, clave }; the password goes in MYSQL_PWD, never
// on the command line. Values reach the SQL as parameters: each becomes a user variable @p0, @p1...
// set from its hex form, so no value is ever spliced into the statement text.
'use strict';
const { execFile } = require('child_process');
const fs = require('fs');

function opciones(c) {
    return ['--protocol=TCP', '-h', c.host || '127.0.0.1', '-P', String(c.puerto || 3306), '-u', c.usuario || 'root'];
}
function entorno(c) { return Object.assign({}, process.env, { MYSQL_PWD: c.clave || '' }); }

function correr(programa, args, c, entrada) {
    return new Promise((ok, mal) => {
        const h = execFile(programa, args, { env: entorno(c), maxBuffer: 256 << 20 }, (e, salida, err) => {
            if (!e) return ok(salida);
            // the client's last line, without its own "ERROR " (callers print their own)
            mal(new Error(String(err || e.message).trim().split('\n').pop().replace(/^ERROR /, '')));
        });
        h.stdin.on('error', () => { });
        if (entrada) fs.createReadStream(entrada).pipe(h.stdin); else h.stdin.end();
    });
}

// Runs SQL (on c.base when given) and gives its raw output: tab-separated rows, no header.
function consulta(c, sql, valores) {
    const previas = (valores || []).map((v, i) =>
        'SET @p' + i + " = CONVERT(X'" + Buffer.from(String(v), 'utf8').toString('hex') + "' USING utf8mb4);").join('');
    return correr('mysql', opciones(c).concat(c.base ? ['-D', c.base] : [],
        ['--default-character-set=utf8mb4', '-N', '-B', '-r', '-e', previas + sql]), c);
}

// A query whose single value is JSON (JSON_OBJECT, JSON_ARRAYAGG): the parsed value, or vacio for NULL.
async function json(c, sql, valores, vacio) {
    const t = (await consulta(c, sql, valores)).trim();
    return t === '' || t === 'NULL' ? vacio : JSON.parse(t);
}

// Dumps tables of c.base to a file (mysqldump), with their structure or only their rows.
function volcar(c, tablas, archivo, soloFilas) {
    return correr('mysqldump', opciones(c).concat(['--single-transaction', '--skip-triggers', '--no-tablespaces',
        '--default-character-set=utf8mb4', '--hex-blob', '--result-file=' + archivo],
        soloFilas ? ['--no-create-info', '--skip-add-locks', '--skip-disable-keys'] : [], [c.base], tablas), c);
}

// Loads a SQL file into c.base.
function cargar(c, archivo) {
    return correr('mysql', opciones(c).concat(['-D', c.base, '--default-character-set=utf8mb4']), c, archivo);
}

// A database name as the code makes them: letters, digits, _ $ -.
const nombreValido = n => /^[A-Za-z0-9_$-]{1,64}$/.test(n || '');

module.exports = { consulta, json, volcar, cargar, nombreValido };
