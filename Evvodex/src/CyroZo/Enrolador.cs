/*
 * Builds one enrollment fingerprint template from several scanner readings. Armar pulls serialized
 * samples from the caller's pedirMuestra delegate and turns each into an enrollment feature set.
 * It feeds each set to the SDK Enrollment object until the status is Ready, reporting progress
 * through avance. On success the finished template is serialized into ResultadoEnrolado.Template.
 */
using System;
using System.IO;
using DPFP;
using DPFP.Capture;
using DPFP.Processing;

namespace Evvodex.CyroZo
{
    internal class ResultadoEnrolado
    {
        /// <summary>
        /// LecturasBuenas is LECTURAS minus the SDK's FeaturesNeeded at the point of failure, or
        /// LECTURAS on success.
        /// </summary>
        public bool Ok;
        public byte[] Template;       // el template serializado que se manda al servidor
        public int LecturasBuenas;
        public string Motivo = "";    // por que fallo, si fallo
    }

    // Arma un template valido pasando lecturas hasta tener las 4 que pide
    // el SDK.
    internal static class Enrolador
    {
        public const int LECTURAS = 4;

        // pedirMuestra devuelve la muestra de la lectura, o null si no se pudo.
        // Llama a avance(leidas, faltan) cada vez que suma una lectura buena.
        public static ResultadoEnrolado Armar(Func<byte[]> pedirMuestra, Action<int, int> avance)
        {
            ResultadoEnrolado r = new ResultadoEnrolado();
            Enrollment enrolar = new Enrollment();
            FeatureExtraction extractor = new FeatureExtraction();

            // tope de reintentos para no quedarse colgado si el lector no deja
            int intentos = 0;
            // With LECTURAS at 4 this allows 24 samples in total. Poor readings, unreadable
            // samples and restarts all use up attempts.
            int maxIntentos = LECTURAS * 6;

            while (enrolar.TemplateStatus != Enrollment.Status.Ready && intentos < maxIntentos)
            {
                intentos++;
                byte[] muestra = pedirMuestra();
                // A null or empty sample ends enrollment at once instead of retrying, because the
                // delegate uses it to signal that no reading was taken.
                if (muestra == null || muestra.Length == 0)
                {
                    r.Motivo = "No se leyo la huella";
                    r.LecturasBuenas = LECTURAS - (int)enrolar.FeaturesNeeded;
                    return r;
                }

                FeatureSet features = new FeatureSet();
                CaptureFeedback fb = CaptureFeedback.None;
                try
                {
                    using (MemoryStream ms = new MemoryStream(muestra))
                    {
                        Sample s = new Sample();
                        s.DeSerialize(ms);
                        extractor.CreateFeatureSet(s, DataPurpose.Enrollment, ref fb, ref features);
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable sample records the reason but keeps the readings already
                    // added, and the loop asks for another sample.
                    r.Motivo = "No se pudo leer la huella: " + ex.Message;
                    continue;
                }

                if (features == null || fb != CaptureFeedback.Good)
                {
                    // A poor reading is not counted, but progress is still reported. For example,
                    // with one feature still needed the call is avance(3, 1).
                    if (avance != null) avance(LECTURAS - (int)enrolar.FeaturesNeeded, (int)enrolar.FeaturesNeeded);
                    continue;
                }

                try
                {
                    enrolar.AddFeatures(features);
                }
                catch (Exception)
                {
                    // If AddFeatures throws, every collected reading is discarded and progress
                    // restarts at (0, LECTURAS).
                    try { enrolar.Clear(); } catch { }
                    r.Motivo = "El lector rechazo esa lectura, pruebe de nuevo";
                    if (avance != null) avance(0, LECTURAS);
                    continue;
                }

                // la lectura se acepto: sube el contador o se reinicia el armado
                if (enrolar.TemplateStatus == Enrollment.Status.Failed)
                {
                    // la lectura no encajo con las anteriores: se empieza de nuevo
                    enrolar.Clear();
                    r.Motivo = "El lector no logro armar la huella, pruebe de nuevo";
                    if (avance != null) avance(0, LECTURAS);
                }
                else if (avance != null)
                {
                    avance(LECTURAS - (int)enrolar.FeaturesNeeded, (int)enrolar.FeaturesNeeded);
                }
            }

            // Reached when attempts ran out. hechas is the number of accepted readings at that
            // moment; for example, FeaturesNeeded of 2 gives "Faltaron lecturas (2 de 4)".
            if (enrolar.TemplateStatus != Enrollment.Status.Ready)
            {
                int hechas = LECTURAS - (int)enrolar.FeaturesNeeded;
                r.Motivo = hechas == 0
                    ? "La huella no se pudo leer bien, pruebe de nuevo"
                    : "Faltaron lecturas (" + hechas + " de " + LECTURAS + ")";
                r.LecturasBuenas = hechas;
                return r;
            }

            // template listo: se serializa para mandarlo al servidor
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    enrolar.Template.Serialize(ms);
                    r.Template = ms.ToArray();
                }
                r.LecturasBuenas = LECTURAS;
                r.Ok = true;
            }
            catch (Exception ex)
            {
                r.Motivo = "No se pudo leer el template: " + ex.Message;
            }
            return r;
        }
    }
}
