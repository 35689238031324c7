// Stand-in for the central's POS terminal endpoints that the Configurador calls:
// app/api/endpoints/pos/terminal.php (one `accion` per call, the installation named by its apikey)
// over datos/configurador.json, and app/api/endpoints/pos/licencia-terminal.php, a licence server,
// which always refuses.
'use strict';

function rechazo(estado, motivo) {
    return { estado, tipo: 'application/json; charset=utf-8', texto: JSON.stringify({ ok: false, motivo }) };
}

function normalRut(s) { return String(s || '').replace(/[.\-\s]/g, '').toUpperCase(); }

function texto(v) { return v === undefined || v === null ? '' : String(v); }

const acciones = {
    seguridad: (ins) => ({ ok: true, pideSeguridad: !!ins.pideSeguridad, huella: (ins.huellas || []).length > 0 }),

    huellas: (ins) => ({ ok: true, huellas: (ins.huellas || []).map(h => ({ codent: h.codent, nombre: h.nombre, huella: h.huella })) }),

    login: (ins, c) => {
        const u = String(c.usuario || '').trim();
        const quien = (ins.usuarios || []).find(x =>
            (normalRut(x.rut) === normalRut(u) || String(x.email || '').toLowerCase() === u.toLowerCase()) && u !== '');
        if (!quien || quien.clave !== String(c.clave || '')) return rechazo(401, 'El RUT o la clave no son correctos.');
        return { ok: true, nombre: quien.nombre };
    },

    lista: (ins) => ({
        ok: true,
        terminales: Object.keys(ins.terminales).map(Number).sort((a, b) => a - b).map(k =>
            ({ codigo: k, nombre: ins.terminales[k].nombre, tieneSerie: !!ins.terminales[k].serie })),
    }),

    leer: (ins, c, t) => ({
        ok: true,
        terminal: { codigo: +c.codterminal, nombre: t.nombre, codsucursal: t.codsucursal || 0, codlista: t.codlista || 0,
                    codbodegaVta: t.codbodega_vta || 0, doctoVenta: t.docto_defecto_vta || 0 },
        catalogos: ins.catalogos,
    }),

    guardar: (ins, c, t, p) => {
        const cat = ins.catalogos;
        const revisar = [['codsucursal', 'sucursales'], ['codlista', 'listas'], ['codbodega_vta', 'bodegas'],
                         ['codbodega_cmp', 'bodegas'], ['codbodega_ajinv', 'bodegas'], ['docto_defecto_vta', 'documentos'],
                         ['docto_defecto_cmp', 'documentos'], ['docto_defecto_ajinv', 'documentos']];
        for (const [campo, seccion] of revisar) {
            const v = +c[campo] || 0;
            if (v && !cat[seccion].some(i => i.codigo === v)) return rechazo(400, campo + ' ' + v + ' no esta en ' + seccion);
        }
        if (!String(c.nombre || '').trim()) return rechazo(400, 'El terminal necesita un nombre');
        t.nombre = String(c.nombre).trim();
        for (const [campo] of revisar) t[campo] = +c[campo] || 0;
        p.guardar();
        return { ok: true };
    },

    opciones: (ins, c, t) => {
        const grupos = [];
        for (const o of ins.opciones || []) {
            let g = grupos.find(x => x.grupo === o.grupo);
            if (!g) grupos.push(g = { grupo: o.grupo, opciones: [] });
            const tiene = Object.prototype.hasOwnProperty.call(t.tags, o.clave);
            g.opciones.push({ clave: o.clave, etiqueta: o.etiqueta, tipo: o.tipo, def: o.def,
                              valor: tiene ? t.tags[o.clave] : o.def, tiene, valores: o.valores || [] });
        }
        return { ok: true, grupos };
    },

    guardaropciones: (ins, c, t, p) => guardarTags(c.cambios, t, p),
    guardarTags: (ins, c, t, p) => guardarTags(c.tags, t, p),

    tags: (ins, c, t) => ({ ok: true, tags: t.tags }),

    logo: (ins, c, t) => t.logo ? { ok: true, configurado: true, mime: t.logo.mime, base64: t.logo.base64 }
                                : { ok: true, configurado: false },

    guardarlogo: (ins, c, t, p) => {
        const m = /^data:(image\/[a-z+.-]+);base64,([A-Za-z0-9+/]+=*)$/.exec(String(c.imagen || ''));
        if (!m) return rechazo(400, 'La imagen debe venir como data URI de una imagen en base64');
        const bytes = Buffer.from(m[2], 'base64');
        if (bytes.length === 0 || bytes.length > 2 * 1024 * 1024) return rechazo(400, 'La imagen esta vacia o pasa de 2 MB');
        t.logo = { mime: m[1], base64: bytes.toString('base64') };
        p.guardar();
        return { ok: true };
    },

    borrarlogo: (ins, c, t, p) => {
        delete t.logo;
        p.guardar();
        return { ok: true };
    },
};

function guardarTags(nuevos, t, p) {
    if (!nuevos || typeof nuevos !== 'object' || !Object.keys(nuevos).length) return rechazo(400, 'No llegaron ajustes');
    for (const [k, v] of Object.entries(nuevos)) t.tags[k] = texto(v);
    p.guardar();
    return { ok: true };
}

module.exports = {
    '/app/api/endpoints/pos/terminal.php': (p) => {
        const c = p.campos;
        const ins = (p.datos.configurador.instalaciones || {})[c.apikey];
        if (!ins) return rechazo(403, 'La key de instalacion no es valida');
        const accion = acciones[c.accion];
        if (!accion) return rechazo(400, 'Accion desconocida: ' + texto(c.accion));
        let t = null;
        if (!['seguridad', 'huellas', 'login', 'lista'].includes(c.accion)) {
            // A terminal the central does not hold yet (one only in the POS's base) reads empty and
            // is created by its first save.
            const cod = Number(c.codterminal);
            if (!Number.isInteger(cod) || cod <= 0) return rechazo(400, 'Falta el codigo del terminal');
            t = ins.terminales[cod] || { nombre: '', serie: '', tags: {} };
            t.tags = t.tags || {};
            const guardar = p.guardar;
            p = Object.assign({}, p, { guardar: () => { ins.terminales[cod] = t; guardar(); } });
        }
        return accion(ins, c, t, p);
    },

    // A licence server: it never activates, whatever it is sent.
    '/app/api/endpoints/pos/licencia-terminal.php': (p) => {
        const c = p.campos;
        const ins = (p.datos.configurador.instalaciones || {})[c.apikey];
        if (!ins) return rechazo(403, 'La key de instalacion no es valida');
        return rechazo(403, 'El servidor de licencias no activo el terminal ' + texto(c.codterminal)
            + (c.serie ? ' con la serie ' + c.serie : ' (sin serie)') + ': no hay licencias disponibles para esta instalacion');
    },
};
