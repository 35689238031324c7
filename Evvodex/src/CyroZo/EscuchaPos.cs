/*
 * Receives DigitalPersona capture callbacks and keeps the latest completed sample as Base64 text
 * in Ultima. Empezar registers the instance as the handler and starts capture, and Parar stops it.
 * Only OnComplete does any work.
 */
using System;
using System.IO;

namespace Evvodex.CyroZo
{
	internal class EscuchaPos : DPFP.Capture.EventHandler
	{
		/// <summary>
		/// Declared volatile so that a read from another thread sees the latest write. Parar never
		/// clears it, so an older sample stays here until a new one replaces it.
		/// </summary>
		public volatile string Ultima;

		private DPFP.Capture.Capture _escucha;

		private bool _andando;

		/// <summary>
		/// Reports only whether a Capture object can be constructed. It starts no capture.
		/// </summary>
		public bool Disponible()
		{
			try
			{
				DPFP.Capture.Capture prueba = new DPFP.Capture.Capture();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool Empezar()
		{
			// A repeated call while capture is running returns true without creating a second
			// Capture.
			if (_andando) return true;
			try
			{
				_escucha = new DPFP.Capture.Capture();
				_escucha.EventHandler = this;
				_escucha.StartCapture();
				// The flag is set only after StartCapture succeeds, so after a failed start a
				// later call tries again.
				_andando = true;
				return true;
			}
			catch
			{
				_escucha = null;
				return false;
			}
		}

		public void Parar()
		{
			if (!_andando) return;
			try
			{
				if (_escucha != null) _escucha.StopCapture();
			}
			catch
			{
			}
			// These fields are reset even when StopCapture throws, so Empezar can always build a
			// fresh Capture.
			_escucha = null;
			_andando = false;
		}

		public void OnReaderConnect(object sender, string serial)
		{
		}

		public void OnReaderDisconnect(object sender, string serial)
		{
		}

		public void OnFingerTouch(object sender, string serial)
		{
		}

		public void OnFingerGone(object sender, string serial)
		{
		}

		public void OnSampleQuality(object sender, string serial, DPFP.Capture.CaptureFeedback feedback)
		{
		}

		public void OnComplete(object sender, string serial, DPFP.Sample sample)
		{
			try
			{
				MemoryStream memoria = new MemoryStream();
				sample.Serialize(memoria);
				byte[] datos = memoria.ToArray();
				// An empty serialization, or any exception, leaves the previous value of Ultima
				// unchanged.
				if (datos != null && datos.Length > 0)
				{
					Ultima = Convert.ToBase64String(datos);
				}
			}
			catch
			{
			}
		}
	}
}
