/*
 * Matches one fingerprint reading against a list of stored templates and reports whose it is.
 * VerificadorHuella.Buscar turns the serialized sample into a verification feature set once. It
 * then checks that set against each HuellaGuardada in list order. It fills a MatchHuella with the
 * first hit's email and Rut, or with a reason in Motivo when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DPFP;
using DPFP.Capture;
using DPFP.Processing;
using DPFP.Verification;

namespace Evvodex.CyroZo
{
    // Reconoce una huella contra las guardadas de la nube.
    internal class HuellaGuardada
    {
        /// <summary>
        /// Template holds the serialized template bytes. Buscar skips any entry whose Template is
        /// null or empty.
        /// </summary>
        public string Email = "";
        public string Rut = "";
        public byte[] Template;
    }

    /// <summary>
    /// Encontrada stays false whenever Motivo is filled. On a match Motivo stays empty and Email
    /// and Rut are copied from the matching entry.
    /// </summary>
    internal class MatchHuella
    {
        public bool Encontrada;
        public double Puntaje;
        public string Email = "";
        public string Rut = "";
        public string Motivo = "";
    }

    internal static class VerificadorHuella
    {
        // Tope de huellas a comparar.
        public const int MAXIMO = 200;

        /// <summary>
        /// Empty input on either side returns at once with a reason. The reading is accepted only
        /// when the SDK feedback is Good, so a poor sample never reaches the comparison loop.
        /// </summary>
        public static MatchHuella Buscar(byte[] muestra, List<HuellaGuardada> guardadas)
        {
            MatchHuella r = new MatchHuella();
            if (muestra == null || muestra.Length == 0) { r.Motivo = "La huella vino vacia"; return r; }
            if (guardadas == null || guardadas.Count == 0) { r.Motivo = "No hay huellas registradas"; return r; }

            // La muestra que vino del lector se lee UNA vez.
            FeatureSet entrada = new FeatureSet();
            CaptureFeedback fb = CaptureFeedback.None;
            try
            {
                using (MemoryStream ms = new MemoryStream(muestra))
                {
                    Sample s = new Sample();
                    s.DeSerialize(ms);
                    FeatureExtraction ext = new FeatureExtraction();
                    ext.CreateFeatureSet(s, DataPurpose.Verification, ref fb, ref entrada);
                }
            }
            catch (Exception ex) { r.Motivo = "No se pudo leer la huella: " + ex.Message; return r; }

            if (entrada == null || fb != CaptureFeedback.Good)
            {
                r.Motivo = "La huella no tiene calidad suficiente";
                return r;
            }

            Verification ver = new Verification();
            // hechas counts entries with a non-empty template, including ones that throw while
            // being read, and stops the loop at MAXIMO. Entries skipped as null or empty do not
            // use up that limit.
            int hechas = 0;
            foreach (HuellaGuardada g in guardadas)
            {
                if (hechas >= MAXIMO) break;
                if (g == null || g.Template == null || g.Template.Length == 0) continue;
                hechas++;
                try
                {
                    using (MemoryStream ms = new MemoryStream(g.Template))
                    {
                        Template plantilla = new Template(ms);
                        Verification.Result res = new Verification.Result();
                        ver.Verify(entrada, plantilla, ref res);
                        // The first verified template wins. If the same finger is stored twice,
                        // the earlier entry in the list is the one reported.
                        if (res.Verified)
                        {
                            r.Encontrada = true;
                            r.Email = g.Email;
                            r.Rut = g.Rut;
                            return r;
                        }
                    }
                }
                catch { /* una huella mala no corta la busqueda */ }
            }

            r.Motivo = "No reconozco esa huella";
            // hechas stays zero only when every entry was null or had no template bytes.
            if (hechas == 0) r.Motivo = "Las huellas guardadas no se pudieron leer";
            return r;
        }
    }
}
