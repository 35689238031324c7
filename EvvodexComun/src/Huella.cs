/*
 * Identifies a staff member by fingerprint. Pedir shows a capture window through VentanaDedo and
 * receives a serialized sample. Comparar extracts verification features from that sample and tests
 * them against each object in a JSON list of stored records, returning codent and nombre from the
 * first record that verifies. Stored fingerprints may be serialized templates or raw samples; raw
 * samples are converted by ATemplate before verifying. The JSON is scanned by hand: brace matching
 * splits the records and Campo reads individual fields.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using DPFP;
using DPFP.Capture;
using DPFP.Processing;
using DPFP.Verification;

namespace Evvodex.Comun
{
    public static class Huella
    {
        /// <summary>
        /// Only construction of the capture object is tested; a missing or broken SDK surfaces as
        /// an exception and yields false. No reading is attempted.
        /// </summary>
        public static bool Disponible()
        {
            try
            {
                DPFP.Capture.Capture c = new DPFP.Capture.Capture();
                // Si se puede crear la captura, el SDK esta disponible.
                return true;
            }
            catch { return false; }
        }

        /// <summary>Pide el dedo en una ventana y compara la muestra leida con las huellas del JSON.</summary>
        public static bool Pedir(string app, string jsonHuellas, out int codent, out string nombre, out string error)
        {
            // The out values are set first so every return path leaves them defined.
            codent = 0;
            nombre = "";
            error = "";
            byte[] muestra = null;
            bool ok = VentanaDedo.Mostrar(app, out muestra, out error);
            // When the window reports failure, its own error text is passed through unchanged.
            if (!ok) return false;
            if (muestra == null || muestra.Length == 0)
            {
                // A message set by the window is kept; the default text is used only when it left
                // error empty.
                if (error == "") error = "No se leyo la huella";
                return false;
            }
            return Comparar(muestra, jsonHuellas, out codent, out nombre, out error);
        }

        private static bool Comparar(byte[] muestra, string json, out int codent, out string nombre, out string error)
        {
            codent = 0; nombre = ""; error = "";
            if (json == null || json == "")
            {
                error = "No se pudieron leer las huellas.";
                return false;
            }
            FeatureSet features = null;
            CaptureFeedback calidad = CaptureFeedback.None;
            try
            {
                Sample muestraSrv = new Sample();
                muestraSrv.DeSerialize(muestra);
                features = new FeatureSet();
                // Features are built for verification, and any feedback other than Good rejects
                // the sample before any comparison.
                new FeatureExtraction().CreateFeatureSet(muestraSrv, DataPurpose.Verification, ref calidad, ref features);
                if (calidad != CaptureFeedback.Good || features == null)
                {
                    error = "La muestra no tiene calidad suficiente. Intente de nuevo.";
                    return false;
                }
            }
            catch (Exception e) { error = "Muestra ilegible: " + e.Message; return false; }

            Verification v = new Verification();
            // probados counts records with a non-empty huella, including those that later fail to
            // decode, and the count is shown in the final error.
            int probados = 0, i = 0;
            while (true)
            {
                // cada objeto {codent, nombre, huella}
                int ini = json.IndexOf('{', i);
                if (ini < 0) break;
                // Counts brace depth so nested objects stay inside one record. For example,
                // [{"codent":5,"nombre":"A","huella":"..."}] yields one obj from '{' to the
                // matching '}'.
                int prof = 0, j = ini;
                while (j < json.Length)
                {
                    if (json[j] == '{') prof++;
                    if (json[j] == '}') { prof--; if (prof == 0) break; }
                    j++;
                }
                // An unbalanced tail with no closing brace ends the scan.
                if (j >= json.Length) break;
                string obj = json.Substring(ini, j - ini + 1);
                i = j + 1;
                string b64 = Campo(obj, "huella");
                // Records without a huella are skipped and not counted.
                if (b64 == null || b64 == "") continue;
                probados++;
                try
                {
                    byte[] crudo = Convert.FromBase64String(b64);
                    // Se lee como plantilla; si no lo es, se trata como muestra
                    // y se convierte al vuelo antes de verificar.
                    Template tpl = new Template();
                    bool esPlantilla = false;
                    // The outcome of this deserialization decides whether the bytes are treated as
                    // a template or as a raw sample.
                    try { tpl.DeSerialize(crudo); esPlantilla = true; }
                    catch { }
                    if (!esPlantilla)
                    {
                        byte[] convertida = ATemplate(crudo);
                        // A sample that cannot be converted skips just this record.
                        if (convertida == null) continue;
                        tpl.DeSerialize(convertida);
                    }
                    Verification.Result res = new Verification.Result();
                    v.Verify(features, tpl, ref res);
                    // The first verified record wins, so when several records match, their order
                    // in the JSON decides the result.
                    if (res != null && res.Verified)
                    {
                        // A non-numeric codent leaves 0, but the match is still reported as
                        // success.
                        Int32.TryParse(Campo(obj, "codent"), out codent);
                        nombre = Campo(obj, "nombre") ?? "";
                        return true;
                    }
                }
                catch { }
            }
            error = "Huella no reconocida (se probaron " + probados + ").";
            return false;
        }

        private static byte[] ATemplate(byte[] muestra)
        {
            try
            {
                Sample s = new Sample();
                s.DeSerialize(muestra);
                CaptureFeedback c = CaptureFeedback.None;
                FeatureSet features = new FeatureSet();
                // Builds enrollment-purpose features from the sample, enrolls them until the SDK
                // needs no more (feature set bytes do not read as a Template) and serializes the
                // template; any failure or feedback other than Good returns null.
                new FeatureExtraction().CreateFeatureSet(s, DataPurpose.Enrollment, ref c, ref features);
                if (c != CaptureFeedback.Good || features == null) return null;
                Enrollment en = new Enrollment();
                while (en.FeaturesNeeded > 0 && en.TemplateStatus != Enrollment.Status.Failed) en.AddFeatures(features);
                if (en.TemplateStatus != Enrollment.Status.Ready) return null;
                MemoryStream ms = new MemoryStream();
                en.Template.Serialize(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        // JSON de lo que guarda EVVODEX (solo los campos que usamos).
        internal static string Campo(string json, string nombre)
        {
            if (json == null) return null;
            int i = json.IndexOf("\"" + nombre + "\"");
            if (i < 0) return null;
            i = json.IndexOf(':', i);
            if (i < 0) return null;
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            if (i >= json.Length) return null;
            if (json[i] != '"')
            {
                int f = i;
                while (f < json.Length && json[f] != ',' && json[f] != '}' && json[f] != ' ') f++;
                return json.Substring(i, f - i).Trim();
            }
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    char d = json[i + 1];
                    if (d == '"') { sb.Append('"'); i += 2; }
                    else if (d == '\\') { sb.Append('\\'); i += 2; }
                    else if (d == '/') { sb.Append('/'); i += 2; }
                    else if (d == 'n') { sb.Append('\n'); i += 2; }
                    else if (d == 'r') { sb.Append('\r'); i += 2; }
                    else if (d == 't') { sb.Append('\t'); i += 2; }
                    else { sb.Append(d); i += 2; }
                }
                else
                {
                    if (c == '"') break;
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>Lectura HTTP simple con TLS 1.2. Devuelve null si no responde.</summary>
        private static string LeerGet(string url, int timeoutMs)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "EVVODEX-Configurador";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }

    }
}
