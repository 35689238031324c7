namespace Evvodex.Configurador
{
    // ============================================================
    // Catálogo de opciones de la caja, agrupadas para mostrar en árboles.
    // Cada fila:
    //    { grupo, NOMBRE (campo en tec_opciones), etiqueta, tipo, default }
    //
    // Tipos: bool (0/1), texto, num, lista.
    // ============================================================
    internal static class OpcionesCatalogo
    {
        // Los grupos, en el orden del árbol.
        public static readonly string[] GRUPOS = new string[] {
            "Terminal", "Ventas", "Descuentos", "Promociones", "Documentos",
            "Caja", "Vale Caja", "Medios de pago", "Transbank", "Balanza",
            "Impresión", "Guardado", "Diseño", "Pantalla", "Electrónico",
            "Folios", "Seguridad", "Ajustes de Inventario", "Abastecimiento"
        };

        // Las opciones: fila de 5 columnas {grupo, NOMBRE, etiqueta, tipo, default}.
        public static readonly string[][] OPCIONES = new string[][] {
            // ---- Terminal ----
            new string[] { "Terminal", "TERMINALPUNTOVENTAS", "Es punto de venta", "bool", "1" },
            new string[] { "Terminal", "TERMINALPUNTOVENTAS_TOTALIZASIEMPRE", "Totalizar en cada ingreso de productos", "bool", "0" },
            new string[] { "Terminal", "INC_CodigoLecturaBalanza", "Incluir código de balanza en artículos touch", "bool", "0" },

            // ---- Ventas ----
            new string[] { "Ventas", "VENTAS_LIMPIAASK", "Al limpiar la ventana a medio terminar, preguntar", "bool", "1" },
            new string[] { "Ventas", "MOVEDOCTOINITONSAVE", "Al guardar, dejar la ventana limpia para la próxima venta", "bool", "1" },
            new string[] { "Ventas", "MOVEDOCTOINITONCLEAR", "Al limpiar la ventana, volver al documento inicial", "bool", "1" },
            new string[] { "Ventas", "VENTAS_VERIFICAFECHAANTESSAVE", "Verificar fecha del documento antes de guardar", "bool", "0" },
            new string[] { "Ventas", "BolFechaSistemaDoctos", "Mantener siempre la última fecha de creación", "bool", "0" },
            new string[] { "Ventas", "VTA_PERMITE_FECHADISTINTA", "Permitir trabajar con fechas distintas", "bool", "0" },
            new string[] { "Ventas", "VTA_PERMITEUSARCOSTOS", "Permitir usar costos para clientes especiales", "bool", "0" },
            new string[] { "Ventas", "VTA_MANTIENEULTIMOCODIGO", "Mantener la última búsqueda rápida", "bool", "0" },
            new string[] { "Ventas", "VTAFAC_ACTIVACREDITOMAXIMO", "Activar crédito máximo por cliente", "bool", "1" },
            new string[] { "Ventas", "VTA_PERMITEABONOCLIENTEEMOTO", "Permitir abonos de clientes", "bool", "0" },
            new string[] { "Ventas", "VTA_MultiListasPrecios", "Documentos multi lista de precios", "bool", "0" },
            new string[] { "Ventas", "VTA_MultiListasPrecios_Show", "Mostrar listas de precios en la grilla", "bool", "0" },
            new string[] { "Ventas", "TIPO_PAGO_PORC_RECARGO_SOLOEXENTO", "Recargo por pago no efectivo solo en exentos", "bool", "1" },
            new string[] { "Ventas", "POS_STOCK_GRILLA", "Mostrar el stock del producto en la grilla", "bool", "0" },
            new string[] { "Ventas", "POS_STOCK_BUSCADOR", "Mostrar el stock del producto en el buscador", "bool", "0" },
            new string[] { "Ventas", "POS_STOCK_NOVENDER", "No vender sin stock", "bool", "0" },

            // ---- Descuentos ----
            new string[] { "Descuentos", "BLOQUEACAMBIOPRECIO", "Bloquear el cambio de precio en caja", "bool", "0" },
            new string[] { "Descuentos", "GLOBAL_PERMITEMODIFICARPRECIOSCALC", "Permitir modificar precios calculados", "bool", "1" },
            new string[] { "Descuentos", "VTA_UnirItemsGridProds", "Sumar líneas repetidas en la grilla", "bool", "1" },
            new string[] { "Descuentos", "VTA_OmiteUnirItemsGrdPrdPes", "No sumar líneas de productos pesables", "bool", "1" },
            new string[] { "Descuentos", "VTA_OmiteUnirItemsDistUnid", "No sumar líneas de distinta unidad", "bool", "0" },
            new string[] { "Descuentos", "BOLETASSOLOIVA", "Las boletas llevan solo IVA", "bool", "0" },

            // ---- Promociones ----
            new string[] { "Promociones", "VTA_PERMITE_PROMOCIONES", "Activar promociones en este terminal", "bool", "0" },
            new string[] { "Promociones", "PROMO_CALCULAALFINAL", "Calcular promociones al final", "bool", "1" },
            new string[] { "Promociones", "PROMO_CALCULAENTER", "Calcular promociones con Enter", "bool", "1" },

            // ---- Documentos ----
            new string[] { "Documentos", "GUIAELEC_MANTIENEDATOSDESP", "Mantener datos del transportista en guía", "bool", "1" },
            new string[] { "Documentos", "GUIAELEC_MANTIENEDATOSDESP_OBLIGA", "Obligar a revisar datos del transportista", "bool", "1" },
            new string[] { "Documentos", "DOCELEC_PERMITETIMBRESINCAF", "Permitir timbre sin CAF (revisar)", "bool", "0" },
            new string[] { "Documentos", "VTA_ACTIVAPREVENTA", "Activar pre-venta", "bool", "0" },

            // ---- Caja ----
            new string[] { "Caja", "SwCuadraturaCajaLocal", "Cuadratura de caja local", "bool", "1" },
            new string[] { "Caja", "ACTIVAINICIOCAJA", "Pedir apertura de caja al iniciar", "bool", "1" },
            new string[] { "Caja", "ACTINITFINCAJAXMONTO", "Pedir el monto en apertura y cierre de caja", "bool", "1" },
            new string[] { "Caja", "ACTINITFINCAJAXCANTIDAD", "Pedir la cantidad de billetes y monedas", "bool", "1" },

            // ---- Vale Caja ----
            new string[] { "Vale Caja", "POS_VALE_CAJA", "Trabajar como terminal de vales de meson", "bool", "0" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_MAXIMO", "Items maximos por codigo QR (medido en papel: 25)", "num", "25" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_PIE", "Texto al pie del vale", "texto", "Presente este vale en caja para pagar" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_COPIAS", "Cuantas copias del vale", "num", "1" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_SLOGAN", "Slogan que sale bajo el nombre del local", "texto", "" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_DESCUENTOS", "El vale acepta descuentos", "bool", "1" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_AVISO", "Mostrar el aviso \"Descuentos solo referenciales\"", "bool", "1" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_AVISO_TEXTO", "Texto del aviso", "texto", "Descuentos solo referenciales" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_FLAG", "Flag del vale (el cierre)", "texto", "90" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_FLAG_REF", "Flag de la referencia (el codigo de barras)", "texto", "91" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_ESPERA", "Segundos sin tocar nada para limpiar la pantalla", "num", "180" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_IMPRESORA", "Impresora del vale", "texto", "" },
            new string[] { "Vale Caja", "POS_VALE_CAJA_COPIAS_VALE", "Cuantas copias del vale", "num", "1" },

            // ---- Medios de pago ----
            new string[] { "Medios de pago", "TIPO_PAGO_VISIBLE_1", "Ver Efectivo en el pago", "bool", "1" },
            new string[] { "Medios de pago", "TIPO_PAGO_VISIBLE_2", "Ver T-Credito en el pago", "bool", "1" },
            new string[] { "Medios de pago", "TIPO_PAGO_VISIBLE_3", "Ver T-Debito en el pago", "bool", "1" },
            new string[] { "Medios de pago", "TIPO_PAGO_VISIBLE_4", "Ver Cheque en el pago", "bool", "1" },
            new string[] { "Medios de pago", "TIPO_PAGO_VISIBLE_5", "Ver Junaeb en el pago", "bool", "1" },
            new string[] { "Medios de pago", "TIPO_PAGO_VISIBLE_6", "Ver Transferencia en el pago", "bool", "1" },
            new string[] { "Medios de pago", "TIPO_PAGO_VISIBLE_7", "Ver Giftcard en el pago", "bool", "1" },
            new string[] { "Medios de pago", "TIPO_PAGO_PERMITEVUELTO_2", "T-Credito permite vuelto", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_PERMITEVUELTO_3", "T-Debito permite vuelto", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_PERMITEVUELTO_4", "Cheque permite vuelto", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_PERMITEVUELTO_5", "Junaeb permite vuelto", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_PERMITEVUELTO_6", "Transferencia permite vuelto", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_PERMITEVUELTO_7", "Giftcard permite vuelto", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_RECARGO_2", "Recargo en T-Credito", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_RECARGO_3", "Recargo en T-Debito", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_RECARGO_4", "Recargo en Cheque", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_RECARGO_5", "Recargo en Junaeb", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_RECARGO_6", "Recargo en Transferencia", "bool", "0" },
            new string[] { "Medios de pago", "TIPO_PAGO_RECARGO_7", "Recargo en Giftcard", "bool", "0" },

            // ---- Transbank ----
            new string[] { "Transbank", "ACTIVOTRANSBANK", "Esta caja cobra con POS Transbank", "bool", "0" },
            new string[] { "Transbank", "ACTIVOTRANSBANK_IMPVOUCHER", "Imprimir el voucher del POS", "bool", "0" },
            new string[] { "Transbank", "TIPO_PAGO_TRANSBANK_NOIMPRIMEVOUCHER", "No imprimir voucher (apagado = imprime)", "bool", "0" },
            new string[] { "Transbank", "TIPO_PAGO_TRANSBANK_PERMITESELMONTO", "Permitir cambiar el monto en el POS", "bool", "0" },
            new string[] { "Transbank", "TIPO_PAGO_TRANSBANK_PERMITESELMONTO_2", "Permitir cambiar monto · T-Credito", "bool", "0" },
            new string[] { "Transbank", "TIPO_PAGO_TRANSBANK_PERMITESELMONTO_3", "Permitir cambiar monto · T-Debito", "bool", "0" },
            new string[] { "Transbank", "SecEspera_Timeout_TransBank", "Segundos de espera del POS", "num", "30" },

            // ---- Balanza ----
            new string[] { "Balanza", "BALANZA_FLAG1_USECANT", "Flag 1: tomar el tipo 1 como pesable por peso", "bool", "0" },
            new string[] { "Balanza", "BALANZA_FLAG2_USECANT", "Flag 2: tomar el tipo 2 como pesable por cantidad", "bool", "1" },
            new string[] { "Documentos", "POS_DTE_MAX_LETTER", "Maximo de items en hoja Letter", "texto", "25" },
            new string[] { "Documentos", "POS_DTE_MAX_ROLLO_BOLETA", "Maximo de items en rollo (boletas y guias)", "texto", "600" },
            new string[] { "Documentos", "POS_DTE_MAX_ROLLO_OTROS", "Maximo de items en rollo (otros electronicos)", "texto", "60" },
            new string[] { "Balanza", "BALANZA_INCLUYENROVALE", "Incluir el número de vale en la balanza", "bool", "1" },
            new string[] { "Balanza", "BALANZA_QR_USEVENDEDOR", "El QR de la balanza lleva el vendedor", "bool", "0" },
            new string[] { "Balanza", "BALANZA_CARGATIPOTECSF", "Cargar tipos de balanza desde EVVODEX", "bool", "0" },

            // ---- Impresión ----
            new string[] { "Impresión", "IMPRIMERETIROCAJACHICA", "Imprimir el retiro de caja chica", "bool", "1" },
            new string[] { "Impresión", "DOCELEC_IMPRIMEVUELTO", "Imprimir el vuelto en el documento", "bool", "1" },
            new string[] { "Impresión", "DOCELEC_IMPRIMENOTAS", "Imprimir las notas del documento", "bool", "0" },
            new string[] { "Impresión", "IMPRIMEDOCTOSMASIVOS", "Impresión masiva de documentos", "bool", "0" },
            new string[] { "Impresión", "abrirtec_lectorsm300", "Usar lector SM300", "bool", "0" },
            new string[] { "Impresión", "abrirtec_fiscal", "Abrir gaveta en impresora fiscal", "bool", "0" },
            new string[] { "Impresión", "abrirtec_electronico", "Abrir gaveta desde el documento electronico", "bool", "0" },

            // ---- Guardado ----
            new string[] { "Guardado", "VTA_SHOWMSGSAVE", "Avisar al guardar una venta", "bool", "0" },
            new string[] { "Guardado", "VTA_SHOWASCSAVE", "Avisar guardando (pantalla)", "bool", "0" },
            new string[] { "Guardado", "VTA_SHOWMSGPRINT", "Avisar al imprimir", "bool", "0" },
            new string[] { "Guardado", "VTA_PRINTONSAVE", "Imprimir al guardar", "bool", "1" },
            new string[] { "Guardado", "VTA_GUARDADIRECTOC", "Guardar directo sin preguntar", "bool", "0" },
            new string[] { "Guardado", "VTA_PRNVOUCHERFSK", "Imprimir voucher en impresora fiscal", "bool", "0" },
            new string[] { "Caja", "GAVETAOPOS", "Usar gaveta de dinero OPOS", "bool", "0" },
            new string[] { "Caja", "SHOWGAVETAABIERTA", "Verificar si la gaveta está abierta", "bool", "0" },
            new string[] { "Caja", "AVISACAJARETIRO", "Avisar retiro de caja", "bool", "0" },
            new string[] { "Caja", "IMPRIMEETIQUETAPROD", "Imprimir etiqueta en impresora de vales", "bool", "0" },

            // ---- Diseño ----
            new string[] { "Diseño", "idBtnMenu_show", "Mostrar botón menú", "bool", "1" },
            new string[] { "Diseño", "idBtnSave_show", "Mostrar botón guardar", "bool", "1" },
            new string[] { "Diseño", "idBtnPrint_show", "Mostrar botón imprimir", "bool", "0" },
            new string[] { "Diseño", "idBtnRetiro_show", "Mostrar botón retiro", "bool", "1" },
            new string[] { "Diseño", "idBtnGaveta_show", "Mostrar botón gaveta", "bool", "1" },
            new string[] { "Diseño", "idBtnSesion_Show", "Mostrar botón inicio de sesión", "bool", "1" },
            new string[] { "Diseño", "idBtnLinManual_show", "Mostrar botón línea manual", "bool", "1" },
            new string[] { "Diseño", "MenuPrincipal_show", "Mostrar menú principal", "bool", "1" },

            // ---- Impresión (segunda tanda) ----
            new string[] { "Impresión", "FACELEC_80mmBolMIni", "Boleta en 80 mm", "bool", "0" },
            new string[] { "Impresión", "FACELEC_58mmBolMIni", "Boleta en 58 mm", "bool", "0" },
            new string[] { "Impresión", "DOCELEC_LOGOELECXCAJA", "Usar el logo de la caja en documentos electronicos", "bool", "0" },
            new string[] { "Impresión", "POS_TIMBRE_MODO", "Timbre cuando el documento no trae uno", "lista", "auto" },
            new string[] { "Impresión", "GAVETA_OPEN_NOEFECTIVO", "Abrir gaveta con pago no efectivo", "bool", "0" },
            new string[] { "Impresión", "IMPRIMEETIQUETAPROD_FULL", "Etiqueta de producto a pagina completa", "bool", "0" },

            // ---- Balanza (segunda tanda) ----
            new string[] { "Balanza", "BALANZA_ESTILO_NODEJS", "Balanza por servicio Node", "bool", "0" },
            new string[] { "Balanza", "BALANZA_ESTILO_DIGI", "Balanza DIGI", "bool", "0" },
            new string[] { "Balanza", "BALANZA_INCLUYENROVALE_ENABLED", "Incluir numero de vale de balanza", "bool", "1" },
            new string[] { "Balanza", "BALANZA_VALE_SINCIERRE", "Cada linea de balanza es un item suelto (codigo de barras 1D o digitado a mano, sin vale)", "bool", "0" },
            new string[] { "Balanza", "ACTIVO_SAVEVALEBALANZAS", "Guardar los vales de balanza usados", "bool", "0" },

            // ---- Electrónico ----
            new string[] { "Electrónico", "VTA_SUBEDOCELECFTP", "Subir documentos electronicos por FTP", "bool", "0" },
            new string[] { "Electrónico", "DOCELEC_USECONXSUCURSAL", "Usar conexion por sucursal", "bool", "0" },
            new string[] { "Electrónico", "ESHOMOLOGACIONDOCELECTRONICOS", "Modo homologacion (pruebas)", "bool", "0" },
            new string[] { "Electrónico", "SwTimbreElecLocal", "Timbre local en vez del proveedor", "bool", "0" },

            // ---- Folios por tipo de documento ----
            new string[] { "Folios", "FOLIOS_39", "Boletas electrónicas (SII 39)", "num", "5000" },
            new string[] { "Folios", "FOLIOS_41", "Boletas electrónicas exentas (SII 41)", "num", "2000" },
            new string[] { "Folios", "FOLIOS_52", "Guías de despacho (SII 52)", "num", "50" },
            new string[] { "Folios", "FOLIOS_33", "Facturas electrónicas (SII 33)", "num", "0" },
            new string[] { "Folios", "FOLIOS_34", "Facturas electrónicas exentas (SII 34)", "num", "0" },
            new string[] { "Folios", "FOLIOS_61", "Notas de crédito (SII 61)", "num", "0" },
            new string[] { "Seguridad", "SEGURIDADCAJA", "Habilitar seguridad en esta caja", "bool", "0" },
            new string[] { "Seguridad", "SEGURIDADREMOTA", "Permitir identificacion desde otro equipo", "bool", "0" },
            new string[] { "Seguridad", "SEGURIDADHUELLA", "Seguridad solo desde huella digital", "bool", "0" },
            new string[] { "Seguridad", "SEGURIDAD_QR", "Seguridad solo desde QR", "bool", "0" },
            new string[] { "Seguridad", "VERIFICASEGURIDADTERM", "Verificar seguridad en acciones de este terminal", "bool", "0" },
            new string[] { "Seguridad", "SEGMINIMALOCAL", "Seguridad minima local", "bool", "0" },
            new string[] { "Seguridad", "FICHAPRODAGREGAR", "Sin seguridad permite agregar productos", "bool", "1" },
            new string[] { "Seguridad", "FICHAPRODMODIFICAR", "Sin seguridad permite modificar productos", "bool", "1" },
            new string[] { "Seguridad", "FICHAPRODPRECIOS", "Sin seguridad permite modificar precios", "bool", "1" },
            new string[] { "Seguridad", "FICHAPRODELIMINAR", "Sin seguridad permite eliminar productos", "bool", "1" },
            new string[] { "Seguridad", "VTA_VerificaSec_Desctos", "Verificar seguridad al dar descuentos", "bool", "1" },
            new string[] { "Pantalla", "POS_SKIN", "Skin del terminal", "lista", "vb6-azul" },
            new string[] { "Pantalla", "POS_TOUCH", "Mostrar franja de articulos touch", "bool", "1" },
            new string[] { "Pantalla", "POS_LETRA", "Tipo de letra", "lista", "sistema" },
            new string[] { "Pantalla", "POS_BORDE", "Bordes de los paneles", "lista", "normal" },
            new string[] { "Pantalla", "POS_BOTON", "Estilo de los botones", "lista", "suave" },
            new string[] { "Pantalla", "POS_GRID", "Diseno de la grilla", "lista", "cebra" },
            new string[] { "Ajustes de Inventario", "USEBODLOCSUCAJUSTESINV", "Usar la bodega local de la sucursal", "bool", "1" },
            new string[] { "Ajustes de Inventario", "USEBODDESTSUCAJUSTESINV", "Usar la bodega destino de la sucursal", "bool", "1" },
            new string[] { "Ajustes de Inventario", "PERMITECAMBIARCAUSALAJUSTES", "Permitir cambiar la causal del ajuste", "bool", "1" },
            new string[] { "Ajustes de Inventario", "OBLIGARUTDOCTOSAJUSTES", "Exigir RUT en los documentos de ajuste", "bool", "0" },
            new string[] { "Ajustes de Inventario", "UNIRITEMSGRRDAJUSTES", "Unir items iguales en la grilla", "bool", "0" },
            new string[] { "Ajustes de Inventario", "RECDOCAJUSTESSERVPRIN", "Recargar los documentos al servicio principal", "bool", "0" },
            new string[] { "Ajustes de Inventario", "AJUSTESUSRDOCACTIVO_TRASF", "Ajuste de usuario activo en la transferencia", "bool", "0" },
            new string[] { "Ajustes de Inventario", "INV_AJUSTAPRECIOSVTA_AJUSTATO", "Ajustar los precios de venta al ajustar", "num", "0" },
            new string[] { "Ajustes de Inventario", "REPORTES_COLS_CAUSALESAJUSTES", "Columnas del informe de causales", "texto", "" },
            new string[] { "Abastecimiento", "IncluyeFleteEnPrecioEnCompras", "Incluir el flete en el precio de compra", "bool", "0" },
            new string[] { "Abastecimiento", "InformeDoctosPagoCompras", "Incluir documentos de pago en el informe", "bool", "0" },
            new string[] { "Abastecimiento", "RECDOCCOMPRASSERVPRIN", "Recargar los documentos al servicio principal", "bool", "0" },
            new string[] { "Abastecimiento", "REPORTES_COLS_MEDIDASCOMPRAVENTA", "Columnas del informe de medidas", "texto", "" },
        };
    }
}
