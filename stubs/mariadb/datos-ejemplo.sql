-- Stand-in data for a sample company's POS database (loaded by stubs/entorno.sh into
-- evvodex_ejemplo after Evvodex/src/esquema-pos.sql): one company, three terminals, the
-- installation's apikey (the one stubs/central/datos/configurador.json knows).
INSERT IGNORE INTO ent_empresas (codigo, nombre, rsocial) VALUES (1, 'El Ejemplo', 'Comercial El Ejemplo SpA');
INSERT IGNORE INTO ent_entidades (codigo, nombre, rut, rut_dv, tec_db) VALUES (0, 'Comercial El Ejemplo SpA', '76123456', '7', 'evvodex_ejemplo');
INSERT IGNORE INTO ent_esttrabajo (codigo, nombre, id_empresa, codsucursal, codlista, codbodega_vta, codbodega_cmp, codbodega_ajinv, docto_defecto_vta)
VALUES (1, 'Caja 1', 1, 1, 1, 1, 1, 1, 39), (2, 'Caja 2', 1, 2, 2, 2, 2, 2, 33), (3, 'Caja 3', 1, 1, 1, 1, 1, 1, 39);
INSERT IGNORE INTO ent_esttrabajo_tags (codigo, tipo, valor, valorlong, fecha) VALUES (1, 'IMPRESORA', 'POS-80', '', 20250101);
INSERT IGNORE INTO sys_predet (llave, valor) VALUES ('APIKEY', 'ejemplo-5f2c9a7e41b8d3c6a0e9');
-- Altiro Caja: sellers (Ana Rojas and Beto Soto, users of stubs/central/datos/caja.json), clients,
-- suppliers, one enrolled finger (the DPFP stand-in's template of a touch whose content is
-- "indice-ana-rojas"), the documents and payment methods of the module settings, a few products.
INSERT IGNORE INTO ent_entidades (codigo, nombre, rut, rut_dv, escliente, esvendedor, esproveedor) VALUES
    (101, 'Ana Rojas', '12345678', '5', 0, 1, 0), (102, 'Beto Soto', '9876543', '3', 0, 1, 0),
    (201, 'Carla Munoz', '15222333', '1', 1, 0, 0), (202, 'Diego Pena', '16444555', '0', 1, 0, 0),
    (203, 'Elena Carrasco', '17666777', 'K', 1, 0, 0),
    (301, 'Distribuidora Austral Ltda', '76555444', '6', 0, 0, 1), (302, 'Molinos del Sur SpA', '77888999', '4', 1, 0, 1);
INSERT IGNORE INTO ent_huellas (codent, rut, rut_dv, nombre, dedo, huella, md5, calidad, lector, activa, fecha_enrola) VALUES
    (1, 12345678, '5', 'Ana Rojas', 2, FROM_BASE64('RFBGUFQJi3QgnBKGLr5f7GsnrOg8Eyvv3l8mo0n9jKbL8lP3NA=='),
     MD5(FROM_BASE64('RFBGUFQJi3QgnBKGLr5f7GsnrOg8Eyvv3l8mo0n9jKbL8lP3NA==')), 0, 'U.are.U', 1, 1735700000);
INSERT IGNORE INTO sys_formularios (codigo, nombre, codmodulo, docactivo) VALUES
    (39, 'Boleta electronica', 200000, 1), (33, 'Factura electronica', 200000, 1), (52, 'Guia de despacho', 200000, 0),
    (901, 'Cierre de caja', 400000, 1), (902, 'Arqueo de caja', 400000, 1);
INSERT IGNORE INTO pos_impresion (codterminal, documento, nombre, impresora, copias, mostrar_logo, mostrar_timbre, abrir_gaveta, pie)
    VALUES (1, 39, '39', 'POS-80', 1, 1, 1, 1, 'Gracias por su compra');
INSERT IGNORE INTO doctos_tipospagos (codigo, nombre, activo) VALUES
    (1, 'Efectivo', 1), (2, 'Tarjeta de debito', 1), (3, 'Tarjeta de credito', 1), (4, 'Cheque', 0), (5, '', 1);
INSERT IGNORE INTO ent_esttrabajo_tags (codigo, tipo, valor, valorlong, fecha) VALUES (1, 'TIPO_PAGO_RECARGO_3', '2', '', 20250101);
INSERT IGNORE INTO prod_productos (codigo, nombre) VALUES (1, 'Pan amasado'), (2, 'Leche entera 1 L'), (3, 'Cafe molido 250 g');
INSERT IGNORE INTO prod_precios (codproducto, codlista, precio) VALUES (1, 1, 1990), (1, 2, 1790), (2, 1, 1150), (3, 1, 3490);
INSERT IGNORE INTO prod_imagenes (codproducto, imagen) VALUES
    (1, FROM_BASE64('iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=='));
