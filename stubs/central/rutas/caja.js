// Stand-in for the central's Altiro Caja endpoints over datos/caja.json (key "caja"):
// caja/api/login.php (email and password, a plain stand-in over its users), caja/api/huella.php
// (templates, porHuella, registrar), caja/api/pase.php (crear, canjear, revocar),
// caja/api/terminales.php (listar, asignar) and the company web POS page posweb/e/<id>/...
// Also the card sign-in caja/api/qr.php (card code and PIN), caja/api/pin.php (cambiar),
// caja/api/cliente-huella.php (buscar, permisos, dedos, enrolar over the companies' "personas" and
// their "huellasPersonas"), the record page app/ficha/acceso, and caja/api/licencia.php, a licence
// server that always refuses.
// Fingerprints follow the DPFP reader stand-in (stubs/DPFP): a sample is "DPFPS" + the touch, its
// template "DPFPT" + the touch's SHA-256, so the same finger matches and another does not.
'use strict';
const crypto = require('crypto');

function fallo(estado, error) {
    return { estado, tipo: 'application/json; charset=utf-8', texto: JSON.stringify({ ok: false, error }) };
}

const azar = () => crypto.randomBytes(20).toString('hex');

function usuarioDe(c, token) {
    const s = c.sesiones[String(token || '')];
    return s ? c.usuarios.find(u => u.email === s.email) : null;
}

// The session a sign-in hands out: user fields first (the callers read the first "nombre"/"rut").
function abrirSesion(c, u, equipo) {
    const token = azar();
    c.sesiones[token] = { email: u.email, equipo: String(equipo || ''), creado: new Date().toISOString() };
    return {
        ok: true, token, nombre: u.nombre, email: u.email, rut: u.rut,
        empresas: c.empresas.filter(e => u.empresas.includes(e.id))
            .map(e => ({ id: e.id, nombre: e.nombre, rsocial: e.rsocial, rut: e.rut })),
    };
}

// A reader sample (base64) as the template it enrolls: null when it is not a sample or is empty.
function plantillaDe(b64) {
    const b = Buffer.from(String(b64 || ''), 'base64');
    if (b.length <= 5 || b.toString('latin1', 0, 5) !== 'DPFPS') return null;
    const h = crypto.createHash('sha256').update(b.subarray(5)).digest();
    return Buffer.concat([Buffer.from('DPFPT', 'latin1'), h]).toString('base64');
}

// A state saved before these keys and user fields existed takes them from datos/caja.json.
function completar(c) {
    const base = JSON.parse(require('fs').readFileSync(require('path').join(__dirname, '../datos/caja.json'), 'utf8'));
    for (const k of Object.keys(base)) if (!(k in c)) c[k] = base[k];
    for (const u of c.usuarios) {
        const b = base.usuarios.find(x => x.email === u.email) || {};
        for (const k of ['tarjeta', 'pin', 'amplio']) if (!(k in u) && k in b) u[k] = b[k];
    }
    return c;
}

const sinTildes = t => String(t || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').toLowerCase();

// Who the person's number names: the RUT alone, or the RUT followed by its check digit.
function esRut(x, n) {
    return n === String(x.rut) || n === String(x.rut) + String(x.rut_dv).toLowerCase();
}

module.exports = {
    '/caja/api/login.php': p => {
        const c = p.datos.caja, f = p.campos;
        const email = String(f.email || '').trim().toLowerCase();
        if (!email || !f.clave) return fallo(400, 'Falta el correo o la clave');
        const u = c.usuarios.find(x => x.email.toLowerCase() === email);
        if (!u || u.clave !== String(f.clave)) return fallo(401, 'El correo o la clave no son correctos');
        const r = abrirSesion(c, u, f.equipo);
        p.guardar();
        return r;
    },

    '/caja/api/huella.php': p => {
        const c = p.datos.caja, f = p.campos;
        if (f.accion === 'templates')
            return { ok: true, huellas: c.huellas.map(h => ({ email: h.email, rut: String(h.rut), huella: h.huella })) };
        if (f.accion === 'porHuella') {
            const t = plantillaDe(f.huella);
            if (!t) return fallo(400, 'La huella no se pudo leer');
            const h = c.huellas.find(x => x.huella === t);
            if (!h) return fallo(404, 'Esa huella no esta registrada');
            return { ok: true, email: h.email };
        }
        if (f.accion === 'registrar') {
            const u = usuarioDe(c, f.token);
            if (!u) return fallo(401, 'La sesion no es valida');
            const t = plantillaDe(f.huella);
            if (!t) return fallo(400, 'La huella no se pudo leer');
            const otro = c.huellas.find(x => x.huella === t && x.email !== u.email);
            if (otro) return fallo(409, 'Esa huella ya esta registrada por otra cuenta');
            const dedo = +f.dedo || 0;
            c.huellas = c.huellas.filter(x => !(x.email === u.email && (x.dedo === dedo || x.huella === t)));
            c.huellas.push({ email: u.email, rut: u.rut, dedo, equipo: String(f.equipo || ''), huella: t });
            p.guardar();
            return { ok: true };
        }
        return fallo(400, 'Accion desconocida');
    },

    '/caja/api/pase.php': p => {
        const c = p.datos.caja, f = p.campos;
        if (f.accion === 'crear') {
            const u = usuarioDe(c, f.token);
            if (!u) return fallo(401, 'La sesion no es valida');
            const pase = azar();
            c.pases[pase] = { email: u.email, equipo: String(f.equipo || ''), creado: new Date().toISOString() };
            p.guardar();
            return { ok: true, pase };
        }
        if (f.accion === 'canjear') {
            const dato = c.pases[String(f.pase || '')];
            const u = dato && c.usuarios.find(x => x.email === dato.email);
            if (!u) return fallo(401, 'El pase no sirve: entre con su clave');
            delete c.pases[f.pase];                  // de un uso
            const r = abrirSesion(c, u, dato.equipo);
            p.guardar();
            return r;
        }
        if (f.accion === 'revocar') {
            if (!c.sesiones[String(f.token || '')]) return fallo(401, 'La sesion no es valida');
            delete c.sesiones[f.token];
            p.guardar();
            return { ok: true };
        }
        return fallo(400, 'Accion desconocida');
    },

    '/caja/api/terminales.php': p => {
        const c = p.datos.caja, f = p.campos;
        const u = usuarioDe(c, f.token);
        if (!u) return fallo(401, 'La sesion no es valida');
        const empresa = +f.empresa || 0;
        if (!u.empresas.includes(empresa)) return fallo(403, 'La cuenta no tiene esa empresa');
        const propios = c.terminales.filter(t => t.empresa === empresa);
        if (f.accion === 'listar')
            return { ok: true, terminales: propios.map(t => ({ id: t.id, nombre: t.nombre, sucursal: t.sucursal,
                sucursalNombre: t.sucursalNombre, activo: t.activo, pc: t.pc, web: t.web })) };
        if (f.accion === 'asignar') {
            const t = propios.find(x => x.id === +f.codigo);
            if (!t) return fallo(404, 'El terminal ' + f.codigo + ' no existe en la empresa');
            if (!t.activo) return fallo(409, 'El terminal ' + t.nombre + ' no esta activo');
            if (!f.serie) return fallo(400, 'Falta la serie del equipo');
            // un equipo tiene un solo terminal por empresa
            for (const x of propios) if (x.serie === f.serie) { x.serie = ''; x.pc = ''; }
            t.serie = String(f.serie);
            t.pc = String(f.pcname || '');
            p.guardar();
            return { ok: true };
        }
        return fallo(400, 'Accion desconocida');
    },

    // The company's web POS: a plain page naming the company, terminal and user it was asked for.
    '/posweb/e/': p => {
        const c = p.datos.caja, q = p.query;
        const id = +(p.ruta.split('/')[3] || 0);
        const e = c.empresas.find(x => x.id === id);
        const pagina = (estado, titulo, cuerpo) => ({ estado, texto: '<html><head><meta charset="utf-8"><title>' +
            titulo + '</title></head><body>' + cuerpo + '</body></html>' });
        if (!e) return pagina(404, 'No existe', '<h1>La empresa ' + id + ' no existe</h1>');
        const rut = +q.rut || 0, terminal = +q.terminal || 0;
        if (q.lt) {
            const d = new Date(), dos = n => String(n).padStart(2, '0');
            const semilla = '' + id + rut + terminal + d.getFullYear() + dos(d.getMonth() + 1) + dos(d.getDate()) +
                'LANZADOR_SALT_PLACEHOLDER';
            if (crypto.createHash('md5').update(semilla).digest('hex') !== q.lt)
                return pagina(403, 'Acceso no valido', '<h1>' + e.nombre + '</h1><p>El acceso no es valido</p>');
        }
        const t = c.terminales.find(x => x.empresa === id && x.id === terminal);
        const u = c.usuarios.find(x => x.rut === rut);
        return pagina(200, e.nombre + ' - POS', '<h1>' + e.nombre + '</h1>' +
            '<p>Terminal: ' + (t ? t.nombre + ' (' + t.id + ', ' + t.sucursalNombre + ')' : 'sin asignar') + '</p>' +
            '<p>Usuario: ' + (u ? u.nombre : 'sin identificar') + '</p>');
    },

    // Card sign-in: the card's code and its PIN open a session as a sign-in does.
    '/caja/api/qr.php': p => {
        const c = completar(p.datos.caja), f = p.campos;
        const qr = String(f.qr || '').toLowerCase();
        const u = qr && c.usuarios.find(x => x.tarjeta && x.tarjeta.toLowerCase() === qr);
        if (!u) return fallo(401, 'Esa tarjeta no esta registrada');
        if (!u.pin || u.pin !== String(f.pin || '')) return fallo(401, 'El PIN no es correcto');
        const r = abrirSesion(c, u, f.equipo);
        p.guardar();
        return r;
    },

    '/caja/api/pin.php': p => {
        const c = completar(p.datos.caja), f = p.campos;
        const u = usuarioDe(c, f.token);
        if (!u) return fallo(401, 'La sesion no es valida');
        const pin = String(f.pin || '');
        if (pin.length < 4 || pin.length > 50) return fallo(400, 'El PIN debe tener entre 4 y 50 caracteres');
        u.pin = pin;
        p.guardar();
        return { ok: true, global: true, empresa: u.empresas.includes(+f.empresa) };
    },

    '/caja/api/cliente-huella.php': p => {
        const c = completar(p.datos.caja), f = p.campos;
        const u = usuarioDe(c, f.token);
        if (!u) return fallo(401, 'Sesion no valida');
        const empresa = +f.empresa || 0;
        if (!u.empresas.includes(empresa)) return fallo(403, 'La cuenta no tiene esa empresa');
        const personas = c.personas.filter(x => x.empresa === empresa);
        const huellas = c.huellasPersonas.filter(h => h.empresa === empresa);
        if (f.accion === 'permisos') return { ok: true, amplio: !!u.amplio };
        if (f.accion === 'buscar') {
            const texto = sinTildes(f.buscar || f.texto), digitos = texto.replace(/[^0-9k]/g, '');
            const hallados = personas.filter(x => x.tipo === f.filtro && (
                f.rut !== undefined ? x.rut === +f.rut :
                f.email !== undefined ? sinTildes(x.email) === sinTildes(f.email) :
                texto !== '' && (sinTildes(x.nombre).includes(texto) || String(x.codigo) === texto ||
                    (digitos.length >= 6 && esRut(x, digitos)))));
            return { ok: true, ficha: !!u.amplio, clientes: hallados.map(x => ({ codigo: x.codigo, rut: x.rut,
                rut_dv: x.rut_dv, nombre: x.nombre, tipo: x.tipo, tieneHuella: huellas.some(h => h.rut === x.rut) })) };
        }
        const persona = personas.find(x => x.rut === +f.rut);
        if (!persona) return fallo(404, 'El RUT ' + f.rut + ' no esta en la empresa');
        if (f.accion === 'dedos') {
            const dedos = [];
            for (let d = 1; d <= 10; d++) {
                const h = huellas.find(x => x.rut === persona.rut && x.dedo === d);
                dedos.push(h ? { dedo: d, listo: true, md5: h.md5, lector: h.lector, enFicha: false } : { dedo: d, listo: false });
            }
            return { ok: true, dedos };
        }
        if (f.accion === 'enrolar') {
            if (!u.amplio) return fallo(403, 'Su cuenta no puede enrolar huellas de otros');
            const dedo = +f.dedo || 0;
            if (dedo < 1 || dedo > 10) return fallo(400, 'El dedo va del 1 al 10');
            const t = Buffer.from(String(f.huella || ''), 'base64');
            if (t.length !== 37 || t.toString('latin1', 0, 5) !== 'DPFPT') return fallo(400, 'La huella no es un template');
            const b64 = t.toString('base64');
            if (huellas.some(h => h.huella === b64 && h.rut !== persona.rut))
                return fallo(409, 'Esa huella ya esta registrada para otra persona');
            c.huellasPersonas = c.huellasPersonas.filter(h => !(h.empresa === empresa && h.rut === persona.rut && h.dedo === dedo));
            c.huellasPersonas.push({ empresa, rut: persona.rut, dedo, huella: b64, lector: String(f.lector || ''),
                md5: crypto.createHash('md5').update(t).digest('hex'), pcname: String(f.pcname || ''), por: u.email });
            p.guardar();
            return { ok: true };
        }
        return fallo(400, 'Accion desconocida');
    },

    // The record of a client or employee: a plain page of the person, for a valid session of its company.
    '/app/ficha/acceso': p => {
        const c = completar(p.datos.caja), q = p.query;
        const pagina = (estado, titulo, cuerpo) => ({ estado, texto: '<html><head><meta charset="utf-8"><title>' +
            titulo + '</title></head><body>' + cuerpo + '</body></html>' });
        const u = usuarioDe(c, q.token);
        if (!u) return pagina(401, 'Sesion no valida', '<h1>Sesion no valida</h1>');
        const empresa = +q.empresa || 0;
        const x = u.empresas.includes(empresa) &&
            c.personas.find(y => y.empresa === empresa && y.rut === +q.rut && y.tipo === String(q.tipo || '').toLowerCase());
        if (!x) return pagina(404, 'No existe', '<h1>No hay ficha de ' + q.tipo + ' ' + q.rut + '</h1>');
        const dedos = c.huellasPersonas.filter(h => h.empresa === empresa && h.rut === x.rut).map(h => h.dedo);
        return pagina(200, 'Ficha de ' + x.nombre, '<h1>' + x.nombre + '</h1><p>Ficha de ' + x.tipo + '</p>' +
            '<p>RUT: ' + x.rut + '-' + x.rut_dv + '</p><p>Codigo: ' + x.codigo + '</p><p>Correo: ' + x.email + '</p>' +
            '<p>Huellas: ' + (dedos.length ? 'dedos ' + dedos.join(', ') : 'ninguna') + '</p>');
    },

    // A licence server: it refuses every request.
    '/caja/api/licencia.php': () => fallo(403, 'El servidor de licencias rechazo la autorizacion: no hay licencia vigente'),
};
