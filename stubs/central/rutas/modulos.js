// Stand-in for the central's map of module settings, equipo/configuracion-modulos.php, over
// datos/modulos.json (key "modulos": the central's current configuracion-modulos.json).
//   ?v=1      {"ok":true,"version":"<12 hex>"}: the first 6 bytes of the MD5 of the map's text, as
//             ConfiguracionModulos.Huella reckons it for the saved file, so they match when equal
//   else      the map's text (application/json)
'use strict';
const crypto = require('crypto');

module.exports = {
    '/equipo/configuracion-modulos.php': p => {
        const texto = JSON.stringify(p.datos.modulos, null, 2);
        if (p.query.v !== undefined) {
            const version = crypto.createHash('md5').update(texto, 'utf8').digest('hex').slice(0, 12);
            return { ok: true, version };
        }
        return { estado: 200, tipo: 'application/json; charset=utf-8', texto };
    },
};
