/*
 * Runs one blocking fingerprint capture. Capturar starts the reader with this object as its event
 * handler, then checks a reset event every 30 ms while pumping Windows messages. OnComplete turns
 * the sample into bytes and sets the event. Cancelar raises the cancel flag and sets the event, so
 * Capturar returns null unless a sample has already arrived.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DPFP.Capture;

namespace Evvodex.Comun {
  // Captura de huella usando el SDK DPFP. Esperamos aca y el drenado de
  // Application.DoEvents mantiene la interfaz respondiendo mientras tanto.
  internal class LectorHuella : DPFP.Capture.EventHandler {
    private Capture _lector;
    private System.Threading.ManualResetEvent _listo;
    private volatile bool _cancelado;
    private byte[] _muestra;
    private string _ultimoError;
    public Action<byte[]> AlCapturar;  // se invoca al leer la muestra

    public byte[] Capturar() {
      // All state is reset on each call, so one instance can be reused. A fresh event is needed
      // because a ManualResetEvent stays set once set.
      _muestra = null; _ultimoError = null; _cancelado = false;
      _listo = new System.Threading.ManualResetEvent(false);
      try {
        _lector = new Capture();
        _lector.EventHandler = this;
        _lector.StartCapture();
      } catch (Exception e) {
        _ultimoError = "No se pudo abrir el lector: " + e.Message;
        _listo.Close(); _listo = null;
        return null;
      }
      // DoEvents keeps the dialog's button and timer working during the wait. Cancelar sets the
      // event as well as the flag, so either check ends the loop.
      while (!_listo.WaitOne(30)) {
        Application.DoEvents();
        if (_cancelado) break;
      }
      try { _lector.StopCapture(); } catch { }
      _lector = null;
      _listo.Close(); _listo = null;
      return _muestra;
    }

    public void Cancelar() { _cancelado = true; if (_listo != null) _listo.Set(); }
    public string UltimoError { get { return _ultimoError; } }
    public bool Cancelado { get { return _cancelado; } }

    // ---- EventHandler del SDK ----
    public void OnReaderConnect(object sender, string serial) { }
    public void OnReaderDisconnect(object sender, string serial) { }
    public void OnFingerTouch(object sender, string serial) { }
    public void OnFingerGone(object sender, string serial) { }
    public void OnSampleQuality(object sender, string serial, CaptureFeedback feedback) { }

    public void OnComplete(object sender, string serial, DPFP.Sample sample) {
      try {
        using (MemoryStream ms = new MemoryStream()) {
          sample.Serialize(ms);
          _muestra = ms.ToArray();
          // Callback exceptions are swallowed so a failing subscriber cannot stop the event from
          // being set below.
          try { if (AlCapturar != null) AlCapturar(_muestra); } catch { }
          if (_listo != null) _listo.Set();
        }
      } catch (Exception e) {
        _ultimoError = "muestra ilegible: " + e.Message;
        if (_listo != null) _listo.Set();
      }
    }
  }
}
