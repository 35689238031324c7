/*
 * Holds the shared colour palette as mutable static fields that drawing code reads directly. Both
 * AplicarModulo and Usar overwrite the same accent group, so whichever ran last wins. Controls
 * painted earlier keep the old colours until they repaint. Text, red and notice colours are never
 * changed by either method.
 */
using System;
using System.Drawing;

namespace Evvodex.CyroZo
{
    static class Paleta
    {
        /// <summary>
        /// A null module returns early and leaves the current palette untouched. Example with
        /// colour (189,146,54): PestanaInactiva becomes (166,128,47), Hueso (247,244,236), and
        /// Borde darkens that to (227,224,217).
        /// </summary>
        public static void AplicarModulo(Modulo m)
        {
            if (m == null) return;
            Acento = m.Color;
            Oscuro = m.ColorOscuro;
            Claro = m.ColorClaro;
            PestanaInactiva = Oscurecer(m.Color, 0.88f);
            // Keeps the accent hue but at alpha 120, giving a translucent glow.
            Halo = Color.FromArgb(120, m.Color);
            Hueso = AclararHueso(m.Color);
            Borde = Oscurecer(AclararHueso(m.Color), 0.92f);
        }
        /// <summary>
        /// Scales each RGB channel by factor with truncation and clamps to 0–255, keeping alpha;
        /// factors below 1 only darken.
        /// </summary>
        static Color Oscurecer(Color c, float factor)
        {
            return Color.FromArgb(c.A, Math.Max(0, Math.Min(255, (int)(c.R * factor))),
                Math.Max(0, Math.Min(255, (int)(c.G * factor))), Math.Max(0, Math.Min(255, (int)(c.B * factor))));
        }
        /// <summary>
        /// Moves a near-white base only 5.5% of the way toward the colour, so each channel always
        /// stays within byte range (about 233 to 250) and needs no clamp.
        /// </summary>
        static Color AclararHueso(Color c)
        {
            int r = 250 - (int)((250 - c.R) * 0.055f);
            int g = 249 - (int)((249 - c.G) * 0.055f);
            int b = 246 - (int)((246 - c.B) * 0.055f);
            return Color.FromArgb(255, r, g, b);
        }

        public static void Usar(string modulo)
        {
            // Null, blank and unmatched names fall to the default gold set; matching ignores case
            // and surrounding spaces.
            switch ((modulo ?? "").Trim().ToLowerInvariant())
            {
                case "abastecimiento":
                    Acento = Color.FromArgb(106, 122, 44); Oscuro = Color.FromArgb(82, 95, 33); Claro = Color.FromArgb(140, 158, 72);
                    PestanaInactiva = Color.FromArgb(92, 106, 38); Halo = Color.FromArgb(120, 106, 122, 44);
                    Hueso = Color.FromArgb(249, 250, 245); Borde = Color.FromArgb(220, 226, 205);
                    break;
                case "funcionarios":
                    Acento = Color.FromArgb(107, 76, 154); Oscuro = Color.FromArgb(84, 60, 120); Claro = Color.FromArgb(141, 114, 182);
                    PestanaInactiva = Color.FromArgb(94, 67, 135); Halo = Color.FromArgb(120, 107, 76, 154);
                    Hueso = Color.FromArgb(250, 249, 252); Borde = Color.FromArgb(226, 220, 235);
                    break;
                case "pos":
                    Acento = Color.FromArgb(29, 78, 216); Oscuro = Color.FromArgb(23, 62, 173); Claro = Color.FromArgb(80, 120, 230);
                    PestanaInactiva = Color.FromArgb(50, 90, 200); Halo = Color.FromArgb(120, 29, 78, 216);
                    Hueso = Color.FromArgb(245, 247, 250); Borde = Color.FromArgb(214, 221, 230);
                    break;
                // These values equal the field initialisers, so an unknown name restores the
                // startup palette.
                default:
                    Acento = Color.FromArgb(189, 146, 54); Oscuro = Color.FromArgb(132, 102, 38); Claro = Color.FromArgb(222, 178, 90);
                    PestanaInactiva = Color.FromArgb(158, 122, 45); Halo = Color.FromArgb(120, 189, 146, 54);
                    Hueso = Color.FromArgb(250, 249, 246); Borde = Color.FromArgb(228, 220, 205);
                    break;
            }
        }

        // Base
        public static Color Blanco = Color.White;
        public static Color Hueso = Color.FromArgb(250, 249, 246);
        public static Color Borde = Color.FromArgb(228, 220, 205);
        public static Color Texto = Color.FromArgb(50, 44, 34);
        public static Color Tenue = Color.FromArgb(140, 132, 120);
        public static Color Rojo = Color.FromArgb(192, 57, 43);
        // Aviso bien / mal
        public static Color AvisoBien = Color.FromArgb(56, 142, 96);
        public static Color AvisoMal = Color.FromArgb(192, 76, 63);
        public static Color AvisoInfo = Color.FromArgb(120, 108, 88);

        // Acento (modificada en runtime por Usar() y AplicarModulo())
        public static Color Acento = Color.FromArgb(189, 146, 54);
        public static Color Oscuro = Color.FromArgb(132, 102, 38);
        public static Color Claro = Color.FromArgb(222, 178, 90);
        public static Color PestanaInactiva = Color.FromArgb(158, 122, 45);
        public static Color Halo = Color.FromArgb(120, 189, 146, 54);

        // Texto sobre acento
        public static Color TextoSobreAcento = Color.White;
        public static Color TextoTenueSobreAcento = Color.FromArgb(252, 246, 232);
    }
}
