/*
 * Captures one fingerprint sample from the DPFP reader and returns it serialized as bytes.
 * Capturar opens a Capture, registers this object as its event handler, then waits on a
 * ManualResetEvent in 30 ms slices while pumping window messages. The library calls OnComplete
 * with the sample, which stores it, runs AlCapturar and sets the event. Cancelar or an optional
 * deadline ends the wait early. The fields _muestra, _ultimoError and _cancelado carry the outcome
 * back, so after a null result the caller reads UltimoError and Cancelado to tell why.
 */
using System;
using System.Threading;
using DPFP;
using DPFP.Capture;

namespace Evvodex.CyroZo
{
    // Captura generica del lector, sirve para enrolar y para entrar
    internal class LectorHuella : DPFP.Capture.EventHandler
    {
        /// <summary>
        /// Optional callback that OnComplete runs with the serialized sample before the wait is
        /// released; any exception it throws is swallowed.
        /// </summary>
        public Action<byte[]> AlCapturar;

        private Capture _lector;
        private ManualResetEvent _listo;
        private volatile bool _cancelado;
        private byte[] _muestra;
        private string _ultimoError;

        /// <summary>
        /// Counts the reader as available when a Capture object can be constructed; no capture is
        /// started here.
        /// </summary>
        public bool Disponible()
        {
            try
            {
                Capture c = new Capture();
                c = null;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Espera una muestra, por defecto hasta que se cancele
        public byte[] Capturar(int segundos)
        {
            // Resetting the state on every call lets one instance serve several captures; the
            // previous event is closed and replaced.
            _muestra = null;
            _ultimoError = null;
            _cancelado = false;
            if (_listo != null) _listo.Close();
            _listo = new ManualResetEvent(false);
            try
            {
                _lector = new Capture();
                _lector.EventHandler = this;
                _lector.StartCapture();
            }
            catch (Exception e)
            {
                _ultimoError = "No se pudo abrir el lector: " + e.Message;
                return null;
            }
            // Zero or negative seconds means no deadline, so the wait lasts until a sample, an
            // error or Cancelar; 10 gives a deadline 10 seconds from now in UTC.
            DateTime? limite = segundos > 0
                ? (DateTime?)DateTime.UtcNow.AddSeconds(segundos) : null;
            // DoEvents between the short waits keeps window messages, such as a click that calls
            // Cancelar, flowing while this call blocks.
            while (!_listo.WaitOne(30))
            {
                System.Windows.Forms.Application.DoEvents();
                if (_cancelado) break;
                if (limite != null && DateTime.UtcNow >= limite.Value) break;
            }
            // Capture is stopped whichever way the loop ended; a null result with no UltimoError
            // and Cancelado false means the deadline passed.
            try { _lector.StopCapture(); } catch { }
            _lector = null;
            return _muestra;
        }

        /// <summary>
        /// Setting the event as well as the flag makes the next WaitOne return true, so the loop
        /// ends without waiting out the slice.
        /// </summary>
        public void Cancelar() { _cancelado = true; if (_listo != null) _listo.Set(); }

        public string UltimoError { get { return _ultimoError; } }
        public bool Cancelado { get { return _cancelado; } }

        public void OnReaderConnect(object sender, string serial) { }
        public void OnReaderDisconnect(object sender, string serial) { }
        public void OnFingerTouch(object sender, string serial) { }
        public void OnFingerGone(object sender, string serial) { }
        public void OnSampleQuality(object sender, string serial,
            CaptureFeedback feedback) { }

        /// <summary>
        /// The bytes are stored before the event is set, so Capturar finds them in _muestra once
        /// the wait ends.
        /// </summary>
        public void OnComplete(object sender, string serial, Sample sample)
        {
            try
            {
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                sample.Serialize(ms);
                _muestra = ms.ToArray();
                try { if (AlCapturar != null) AlCapturar(_muestra); }
                catch { }
                if (_listo != null) _listo.Set();
            }
            catch (Exception e)
            {
                _ultimoError = e.Message;
                if (_listo != null) _listo.Set();
            }
        }
    }
}
