/*
 * Stand-in for the DigitalPersona-style DPFP fingerprint reader SDK (a device), with only the types
 * and members the Evvodex code calls.
 * The reader is a folder: DPFP_LECTOR, or /tmp/dpfp-lector when that is not set. new Capture()
 * throws when the folder is missing. Each file dropped in it is one finger touch: while a capture
 * runs, the file (once its size holds still) is read, deleted and delivered once to the handler's
 * OnComplete, from the watcher's thread. The file's content is the finger: samples carry it, and
 * feature sets and templates carry its SHA-256, so the same content verifies and other content does
 * not. An empty file is a touch with nothing readable (feedback None, no feature set).
 * Serialized bytes start with "DPFP" and a kind letter (S sample, F feature set, T template);
 * DeSerialize throws on bytes of another kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace DPFP
{
    /// <summary>Common serialized form: "DPFP", a kind letter, then the payload.</summary>
    public abstract class Data
    {
        internal byte[] Contenido = new byte[0];
        internal abstract char Tipo { get; }

        public void Serialize(Stream s)
        {
            s.Write(new byte[] { (byte)'D', (byte)'P', (byte)'F', (byte)'P', (byte)Tipo }, 0, 5);
            s.Write(Contenido, 0, Contenido.Length);
        }

        public void DeSerialize(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            DeSerialize(ms.ToArray());
        }

        public void DeSerialize(byte[] b)
        {
            if (b == null || b.Length < 5 || b[0] != 'D' || b[1] != 'P' || b[2] != 'F' || b[3] != 'P' || b[4] != Tipo)
                throw new InvalidDataException("los datos no son de tipo " + GetType().Name);
            byte[] c = new byte[b.Length - 5];
            Array.Copy(b, 5, c, 0, c.Length);
            if (Tipo != 'S' && c.Length != 32)
                throw new InvalidDataException("datos de " + GetType().Name + " incompletos");
            Contenido = c;
        }
    }

    /// <summary>A touch as the reader took it: the content of the dropped file.</summary>
    public class Sample : Data
    {
        internal override char Tipo { get { return 'S'; } }
        public Sample() { }
        public Sample(Stream s) { DeSerialize(s); }
    }

    /// <summary>Features of one finger: the SHA-256 of the touch's content.</summary>
    public class FeatureSet : Data
    {
        internal override char Tipo { get { return 'F'; } }
    }

    /// <summary>An enrolled finger: the SHA-256 shared by its feature sets.</summary>
    public class Template : Data
    {
        internal override char Tipo { get { return 'T'; } }
        public Template() { }
        public Template(Stream s) { DeSerialize(s); }
    }
}

namespace DPFP.Capture
{
    public enum CaptureFeedback { None, Good }

    public interface EventHandler
    {
        void OnComplete(object Capture, string ReaderSerialNumber, DPFP.Sample Sample);
        void OnFingerGone(object Capture, string ReaderSerialNumber);
        void OnFingerTouch(object Capture, string ReaderSerialNumber);
        void OnReaderConnect(object Capture, string ReaderSerialNumber);
        void OnReaderDisconnect(object Capture, string ReaderSerialNumber);
        void OnSampleQuality(object Capture, string ReaderSerialNumber, CaptureFeedback CaptureFeedback);
    }

    public class Capture
    {
        private readonly string _carpeta;
        private Thread _vigia;
        private volatile bool _activa;

        public EventHandler EventHandler { get; set; }

        public Capture()
        {
            string c = Environment.GetEnvironmentVariable("DPFP_LECTOR");
            _carpeta = string.IsNullOrEmpty(c) ? "/tmp/dpfp-lector" : c;
            if (!Directory.Exists(_carpeta))
                throw new InvalidOperationException("no hay lector de huellas conectado (falta " + _carpeta + ")");
        }

        public void StartCapture()
        {
            if (!Directory.Exists(_carpeta))
                throw new InvalidOperationException("el lector de huellas se desconecto (falta " + _carpeta + ")");
            StopCapture();
            _activa = true;
            _vigia = new Thread(Vigilar) { IsBackground = true, Name = "DPFP " + _carpeta };
            _vigia.Start();
        }

        public void StopCapture()
        {
            _activa = false;
            Thread t = _vigia;
            _vigia = null;
            if (t != null && t != Thread.CurrentThread) t.Join(1000);
        }

        // Polls the folder; a file is taken once its size is the same on two polls in a row.
        private void Vigilar()
        {
            string serie = Path.GetFileName(_carpeta.TrimEnd('/'));
            Dictionary<string, long> vistos = new Dictionary<string, long>();
            while (_activa)
            {
                Thread.Sleep(50);
                FileInfo[] archivos;
                try { archivos = new DirectoryInfo(_carpeta).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToArray(); }
                catch { continue; }
                Dictionary<string, long> ahora = new Dictionary<string, long>();
                foreach (FileInfo f in archivos)
                {
                    if (!_activa) return;
                    long antes;
                    if (!vistos.TryGetValue(f.FullName, out antes) || antes != f.Length) { ahora[f.FullName] = f.Length; continue; }
                    byte[] dedo;
                    try { dedo = File.ReadAllBytes(f.FullName); File.Delete(f.FullName); }
                    catch { continue; }
                    DPFP.Sample s = new DPFP.Sample();
                    s.Contenido = dedo;
                    EventHandler h = EventHandler;
                    if (h == null) continue;
                    h.OnFingerTouch(this, serie);
                    h.OnComplete(this, serie, s);
                    h.OnFingerGone(this, serie);
                }
                vistos = ahora;
            }
        }
    }
}

namespace DPFP.Processing
{
    public enum DataPurpose { Enrollment, Verification }

    public class FeatureExtraction
    {
        /// <summary>Good and the content's SHA-256 for a touch with content; None and null for an empty one.</summary>
        public void CreateFeatureSet(DPFP.Sample Sample, DataPurpose Purpose, ref DPFP.Capture.CaptureFeedback CaptureFeedback, ref DPFP.FeatureSet FeatureSet)
        {
            if (Sample == null || Sample.Contenido.Length == 0)
            {
                CaptureFeedback = DPFP.Capture.CaptureFeedback.None;
                FeatureSet = null;
                return;
            }
            using (SHA256 h = SHA256.Create())
            {
                if (FeatureSet == null) FeatureSet = new DPFP.FeatureSet();
                FeatureSet.Contenido = h.ComputeHash(Sample.Contenido);
            }
            CaptureFeedback = DPFP.Capture.CaptureFeedback.Good;
        }
    }

    /// <summary>Builds a template from 4 feature sets of one finger.</summary>
    public class Enrollment
    {
        public enum Status { Unknown, Insufficient, Failed, Ready }

        private byte[] _dedo;
        public uint FeaturesNeeded { get; private set; }
        public Status TemplateStatus { get; private set; }
        public DPFP.Template Template { get; private set; }

        public Enrollment() { Clear(); }

        public void Clear()
        {
            _dedo = null; FeaturesNeeded = 4; TemplateStatus = Status.Unknown; Template = null;
        }

        public void AddFeatures(DPFP.FeatureSet FeatureSet)
        {
            if (FeatureSet == null || FeatureSet.Contenido.Length != 32) throw new ArgumentException("conjunto de caracteristicas vacio");
            if (TemplateStatus == Status.Ready || TemplateStatus == Status.Failed)
                throw new InvalidOperationException("el enrolamiento ya termino: llame a Clear");
            if (_dedo != null && !_dedo.SequenceEqual(FeatureSet.Contenido)) { TemplateStatus = Status.Failed; return; }
            _dedo = FeatureSet.Contenido;
            FeaturesNeeded--;
            if (FeaturesNeeded > 0) { TemplateStatus = Status.Insufficient; return; }
            Template = new DPFP.Template();
            Template.Contenido = _dedo;
            TemplateStatus = Status.Ready;
        }
    }
}

namespace DPFP.Verification
{
    public class Verification
    {
        public class Result
        {
            public bool Verified { get; internal set; }
        }

        /// <summary>Verified when the feature set and the template come from the same finger.</summary>
        public void Verify(DPFP.FeatureSet FeatureSet, DPFP.Template Template, ref Result Result)
        {
            if (Result == null) Result = new Result();
            Result.Verified = FeatureSet != null && Template != null && FeatureSet.Contenido.Length == 32
                && FeatureSet.Contenido.SequenceEqual(Template.Contenido);
        }
    }
}
