/*
 * The list of engine processes the tray shows (SendPOS, CaptPOS, Balanza, Servidor) and the
 * settings every dialog reads and writes. Settings are values under HKLM\SOFTWARE\EVVODEX\Servicios:
 * switches as DWORD 1/0, numbers as DWORD, texts as strings. Leer rereads the switches and rewrites
 * each entry's detail; Guardar writes one switch back. Esclavas lists the company databases that
 * live on this machine, and Icono draws the tray glyph from how many services are on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Microsoft.Win32;

namespace Evvodex.Servicios
{
    // Los procesos del motor que el tray prende y apaga, y la configuración que
    // guardan las ventanas, todo en el registro bajo EVVODEX.
    internal class Servicios
    {
        const string CLAVE = @"SOFTWARE\EVVODEX\Servicios";

        /// <summary>
        /// Each entry's Nombre is also the prefix of its settings: SendPOS_Activo, CaptPOS_Minutos,
        /// Balanza_Puerto, Servidor_Puerto.
        /// </summary>
        public Servicio SendPOS  = new Servicio("SendPOS",  "Baja las mantenciones y catálogos del central a las bases locales", true);
        public Servicio CaptPOS  = new Servicio("CaptPOS",  "Sube los documentos de las bases locales a su central", true);
        public Servicio Balanza  = new Servicio("Balanza",  "Lee el peso de la balanza por el puerto serie", false);
        public Servicio Servidor = new Servicio("Servidor", "El servidor local que atiende al POS, al panel y a este tray", true);
        public List<Servicio> Todos;

        public Servicios()
        {
            Todos = new List<Servicio> { SendPOS, CaptPOS, Balanza, Servidor };
            Leer();
        }

        // Vuelve a leer del registro lo que está prendido y lo que muestra cada uno.
        public void Leer()
        {
            foreach (Servicio s in Todos) s.Activo = LeerSiNo(s.Nombre + "_Activo", s.PorDefecto);

            SendPOS.Detalle  = "cada " + LeerNumero("SendPOS_Minutos", 15) + " min";
            CaptPOS.Detalle  = "cada " + LeerNumero("CaptPOS_Minutos", 5) + " min";
            string puerto = LeerTexto("Balanza_Puerto", "");
            Balanza.Detalle  = puerto != "" ? puerto : "sin puerto";
            Servidor.Detalle = "puerto " + LeerNumero("Servidor_Puerto", 17777);
        }

        public void Guardar(Servicio s)
        {
            Escribir(s.Nombre + "_Activo", s.Activo);
        }

        /// <summary>
        /// Company databases under HKLM\SOFTWARE\EVVODEX\Empresa whose EsclavaLocal is exactly "1",
        /// as { code, database } pairs; entries without a database are left out.
        /// </summary>
        public List<string[]> Esclavas()
        {
            List<string[]> lista = new List<string[]>();
            try
            {
                using (RegistryKey raiz = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVVODEX\Empresa"))
                {
                    if (raiz == null) return lista;
                    foreach (string cod in raiz.GetSubKeyNames())
                    {
                        using (RegistryKey k = raiz.OpenSubKey(cod))
                        {
                            if (k == null || Convert.ToString(k.GetValue("EsclavaLocal")) != "1") continue;
                            string baseDatos = Convert.ToString(k.GetValue("DbBase")).Trim();
                            if (baseDatos != "") lista.Add(new string[] { cod, baseDatos });
                        }
                    }
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// A round glyph with an E: green when every service is on, amber when some are, grey when
        /// all are off. There is no icon file; it is drawn at the size asked for.
        /// </summary>
        public Icon Icono(int tam)
        {
            int prendidos = 0;
            foreach (Servicio s in Todos) if (s.Activo) prendidos++;
            Color color = prendidos == Todos.Count ? Color.FromArgb(0x2e, 0x7d, 0x32)
                : prendidos > 0 ? Color.FromArgb(0xb7, 0x79, 0x1f)
                : Color.FromArgb(0x9e, 0x9e, 0x9e);

            using (Bitmap b = new Bitmap(tam, tam))
            {
                using (Graphics g = Graphics.FromImage(b))
                using (SolidBrush fondo = new SolidBrush(color))
                using (Font letra = new Font("Segoe UI", tam * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat centro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    g.FillEllipse(fondo, 1, 1, tam - 2, tam - 2);
                    g.DrawString("E", letra, Brushes.White, new RectangleF(0, 0, tam, tam), centro);
                }

                // Se arma el .ico en memoria (un cuadro de 32 bits) para que el Icon sea dueño de
                // su imagen: uno sacado de un handle no se libera nunca, y el tray lo rehace cada
                // cinco segundos.
                using (MemoryStream m = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(m))
                {
                    int mascara = ((tam + 31) / 32) * 4 * tam;
                    int datos = 40 + tam * tam * 4 + mascara;
                    w.Write((short)0); w.Write((short)1); w.Write((short)1);
                    w.Write((byte)tam); w.Write((byte)tam); w.Write((short)0);
                    w.Write((short)1); w.Write((short)32); w.Write(datos); w.Write(22);
                    // BITMAPINFOHEADER: double height (colour rows, then the AND mask), bottom-up rows.
                    w.Write(40); w.Write(tam); w.Write(tam * 2); w.Write((short)1); w.Write((short)32);
                    w.Write(0); w.Write(datos - 40); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                    for (int y = tam - 1; y >= 0; y--)
                        for (int x = 0; x < tam; x++) w.Write(b.GetPixel(x, y).ToArgb());
                    w.Write(new byte[mascara]);
                    m.Position = 0;
                    return new Icon(m);
                }
            }
        }

        // ---------- la configuración, en el registro ----------

        public static string LeerTexto(string nombre, string porDefecto)
        {
            // A missing key or value, or any registry error, gives porDefecto.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(CLAVE))
                {
                    object v = k == null ? null : k.GetValue(nombre);
                    if (v != null) return v.ToString();
                }
            }
            catch { }
            return porDefecto;
        }

        public static int LeerNumero(string nombre, int porDefecto)
        {
            int n;
            return int.TryParse(LeerTexto(nombre, ""), out n) ? n : porDefecto;
        }

        public static bool LeerSiNo(string nombre, bool porDefecto)
        {
            string t = LeerTexto(nombre, "").Trim().ToLowerInvariant();
            if (t == "1" || t == "true" || t == "si") return true;
            if (t == "0" || t == "false" || t == "no") return false;
            return porDefecto;
        }

        /// <summary>
        /// bool and int go in as DWORD (a switch as 1 or 0), anything else as text. Returns false
        /// when the registry can't be written, e.g. without administrator rights.
        /// </summary>
        public static bool Escribir(string nombre, object valor)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(CLAVE))
                {
                    if (valor is bool) k.SetValue(nombre, (bool)valor ? 1 : 0, RegistryValueKind.DWord);
                    else if (valor is int) k.SetValue(nombre, (int)valor, RegistryValueKind.DWord);
                    else k.SetValue(nombre, Convert.ToString(valor), RegistryValueKind.String);
                }
                return true;
            }
            catch { return false; }
        }
    }
}
