-- The POS company database: the tables and columns the Evvodex programs name, in plain SQL.
-- Load it into an empty company database (mysql -D <base> < esquema-pos.sql); it can run again.

-- Terminals (cash desks) and what each sells with. serieinst_pos is added by the Configurador
-- when missing (ApiCliente.ListarTerminales).
CREATE TABLE IF NOT EXISTS ent_esttrabajo (
    codigo              INT          NOT NULL PRIMARY KEY,
    nombre              VARCHAR(60)  NOT NULL DEFAULT '',
    id_empresa          INT          NOT NULL DEFAULT 0,
    codsucursal         INT          NOT NULL DEFAULT 0,
    codlista            INT          NOT NULL DEFAULT 0,
    codbodega_vta       INT          NOT NULL DEFAULT 0,
    codbodega_cmp       INT          NOT NULL DEFAULT 0,
    codbodega_ajinv     INT          NOT NULL DEFAULT 0,
    docto_defecto_vta   INT          NOT NULL DEFAULT 0,
    docto_defecto_cmp   INT          NOT NULL DEFAULT 0,
    docto_defecto_ajinv INT          NOT NULL DEFAULT 0,
    estadomod           INT          NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;

-- Per-terminal settings ("tags"): one row per terminal and setting; fecha is yyyymmdd.
CREATE TABLE IF NOT EXISTS ent_esttrabajo_tags (
    codigo    INT          NOT NULL,
    tipo      VARCHAR(80)  NOT NULL,
    valor     VARCHAR(255) NOT NULL DEFAULT '',
    valorlong TEXT         NULL,
    fecha     INT          NULL,
    UNIQUE KEY codigo_tipo (codigo, tipo)
) DEFAULT CHARSET=utf8mb4;

-- System-wide settings (the installation's apikey, the disconnected-branch flags, ...).
CREATE TABLE IF NOT EXISTS sys_predet (
    llave     VARCHAR(80)  NOT NULL PRIMARY KEY,
    valor     VARCHAR(255) NOT NULL DEFAULT '',
    fechanew  INT          NULL,
    estadonew INT          NULL
) DEFAULT CHARSET=utf8mb4;

-- Companies of the installation; a terminal belongs to one (ent_esttrabajo.id_empresa).
CREATE TABLE IF NOT EXISTS ent_empresas (
    codigo  INT          NOT NULL PRIMARY KEY,
    nombre  VARCHAR(100) NOT NULL DEFAULT '',
    rsocial VARCHAR(150) NULL
) DEFAULT CHARSET=utf8mb4;

-- Entities (clients, staff, suppliers); codigo 0 is the company itself.
CREATE TABLE IF NOT EXISTS ent_entidades (
    codigo INT          NOT NULL PRIMARY KEY,
    nombre VARCHAR(100) NOT NULL DEFAULT '',
    rut    VARCHAR(12)  NOT NULL DEFAULT '',
    rut_dv CHAR(1)      NOT NULL DEFAULT '',
    tec_db VARCHAR(64)  NULL
) DEFAULT CHARSET=utf8mb4;

-- Altiro Caja (CyroZo) and its local base. Which entities the local POS lists as clients, sellers
-- and suppliers (its /api/clientes, /api/vendedores, /api/proveedores).
ALTER TABLE ent_entidades
    ADD COLUMN IF NOT EXISTS escliente   TINYINT NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS esvendedor  TINYINT NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS esproveedor TINYINT NOT NULL DEFAULT 0;

-- Enrolled fingers (ClienteHuella.GuardarEnEsclavaLocal, BuscadorPos); huella is the template,
-- codent the company, fecha_enrola a unix time.
CREATE TABLE IF NOT EXISTS ent_huellas (
    codent       INT          NOT NULL DEFAULT 0,
    rut          INT          NOT NULL,
    rut_dv       CHAR(1)      NOT NULL DEFAULT '',
    nombre       VARCHAR(100) NOT NULL DEFAULT '',
    dedo         INT          NOT NULL,
    huella       BLOB         NOT NULL,
    md5          CHAR(32)     NOT NULL DEFAULT '',
    calidad      INT          NOT NULL DEFAULT 0,
    lector       VARCHAR(40)  NOT NULL DEFAULT '',
    activa       TINYINT      NULL DEFAULT 1,
    fecha_enrola BIGINT       NULL,
    UNIQUE KEY codent_rut_dedo (codent, rut, dedo)
) DEFAULT CHARSET=utf8mb4;

-- Documents of each module (codmodulo 200000, 400000, ...) and how a terminal prints them.
CREATE TABLE IF NOT EXISTS sys_formularios (
    codigo    INT          NOT NULL PRIMARY KEY,
    nombre    VARCHAR(80)  NOT NULL DEFAULT '',
    codmodulo INT          NOT NULL DEFAULT 0,
    docactivo TINYINT      NOT NULL DEFAULT 1
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS pos_impresion (
    codterminal    INT          NOT NULL,
    documento      INT          NOT NULL,
    nombre         VARCHAR(80)  NOT NULL DEFAULT '',
    impresora      VARCHAR(120) NOT NULL DEFAULT '',
    copias         INT          NOT NULL DEFAULT 1,
    mostrar_logo   TINYINT      NOT NULL DEFAULT 0,
    mostrar_timbre TINYINT      NOT NULL DEFAULT 0,
    abrir_gaveta   TINYINT      NOT NULL DEFAULT 0,
    pie            VARCHAR(255) NOT NULL DEFAULT '',
    PRIMARY KEY (codterminal, documento)
) DEFAULT CHARSET=utf8mb4;

-- Payment methods; their per-terminal settings are tags (TIPO_PAGO_VISIBLE_<codigo>, ...).
CREATE TABLE IF NOT EXISTS doctos_tipospagos (
    codigo INT         NOT NULL PRIMARY KEY,
    nombre VARCHAR(60) NOT NULL DEFAULT '',
    activo TINYINT     NOT NULL DEFAULT 1
) DEFAULT CHARSET=utf8mb4;

-- Products, their prices per list and their pictures: what src/actualizacion-completa.js brings
-- as catalogues, prices (prod_precios) and images (prod_imagenes).
CREATE TABLE IF NOT EXISTS prod_productos (
    codigo INT          NOT NULL PRIMARY KEY,
    nombre VARCHAR(100) NOT NULL DEFAULT ''
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS prod_precios (
    codproducto INT           NOT NULL,
    codlista    INT           NOT NULL,
    precio      DECIMAL(12,2) NOT NULL DEFAULT 0,
    PRIMARY KEY (codproducto, codlista)
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS prod_imagenes (
    codproducto INT        NOT NULL PRIMARY KEY,
    imagen      MEDIUMBLOB NOT NULL
) DEFAULT CHARSET=utf8mb4;
