/*
 * Builds a maximized dialog with a coloured header (title, status line, close button), an embedded
 * WebView2 filling the rest, and a loading panel laid over it. Armar must build every control
 * before Cargar runs, because Cargar, AlPedirVentana and AlTerminarCarga all use _web, _estado and
 * _cargando. Once the form is shown, Cargar creates a browser environment whose user data folder
 * sits under the application directory and navigates to the address. Pop-up requests are sent into
 * the same view. A finished navigation either hides the overlay or leaves an error in the status
 * line.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Evvodex.CyroZo
{
	/// <summary>
	/// Ficha del cliente o funcionario.
	///
	/// Ventana aparte que muestra la ficha dentro de un WebView2 (Microsoft Edge
	/// embebido). Al cerrarla, la ventana que la abrio sigue igual.
	/// </summary>
	public sealed class DialogoFicha : Form
	{
		private readonly string _url;

		private readonly string _titulo;

		private WebView2 _web;

		private Label _estado;

		private Panel _cargando;

		public DialogoFicha(string url, string titulo)
		{
			// A null address becomes an empty string, and a null title falls back to "Ficha",
			// which appears both in the caption and in the header.
			_url = url ?? "";
			_titulo = titulo ?? "Ficha";
			Armar();
		}

		private void Armar()
		{
			Text = _titulo;
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.Sizable;
			WindowState = FormWindowState.Maximized;
			MinimizeBox = true;
			MaximizeBox = true;
			BackColor = Color.FromArgb(245, 248, 252);
			Font = new Font("Segoe UI", 9f);
			MinimumSize = new Size(900, 600);
			DoubleBuffered = true;

			Panel cabecera = new Panel();
			cabecera.Dock = DockStyle.Top;
			cabecera.Height = 56;
			cabecera.BackColor = Paleta.Acento;
			cabecera.Padding = new Padding(0);

			Panel zonaBoton = new Panel();
			zonaBoton.Dock = DockStyle.Right;
			zonaBoton.Width = 128;
			zonaBoton.BackColor = Color.Transparent;
			zonaBoton.Padding = new Padding(0, 12, 16, 12);

			Button cerrar = new Button();
			cerrar.Text = "Cerrar";
			cerrar.Dock = DockStyle.Fill;
			cerrar.FlatStyle = FlatStyle.Flat;
			cerrar.FlatAppearance.BorderSize = 1;
			cerrar.FlatAppearance.BorderColor = Color.FromArgb(230, 200, 140);
			cerrar.BackColor = Color.FromArgb(255, 252, 245);
			cerrar.ForeColor = Color.FromArgb(90, 66, 20);
			cerrar.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
			cerrar.Cursor = Cursors.Hand;
			cerrar.Click += (s, e) => Close();
			zonaBoton.Controls.Add(cerrar);

			Label titulo = new Label();
			titulo.Text = _titulo;
			titulo.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
			titulo.ForeColor = Color.White;
			titulo.AutoSize = false;
			titulo.Location = new Point(20, 10);
			titulo.Size = new Size(900, 22);
			titulo.AutoEllipsis = false;
			titulo.BackColor = Color.Transparent;
			// Neither header label is docked, so both keep their fixed positions and stretch with
			// the header's width.
			titulo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

			_estado = new Label();
			_estado.Text = "";
			_estado.Font = new Font("Segoe UI", 8f);
			_estado.ForeColor = Color.FromArgb(245, 235, 215);
			_estado.AutoSize = false;
			_estado.Location = new Point(22, 32);
			_estado.Size = new Size(900, 16);
			_estado.AutoEllipsis = false;
			_estado.BackColor = Color.Transparent;
			_estado.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

			cabecera.Controls.Add(titulo);
			cabecera.Controls.Add(_estado);
			cabecera.Controls.Add(zonaBoton);
			Controls.Add(cabecera);

			_web = new WebView2();
			_web.Dock = DockStyle.Fill;
			_web.DefaultBackgroundColor = Color.White;
			Controls.Add(_web);
			// Bringing the browser ahead of the header in z-order lays out the header's Top dock
			// first, so the browser fills only the space below it.
			_web.BringToFront();

			_cargando = new Panel();
			_cargando.Dock = DockStyle.Fill;
			_cargando.BackColor = Color.FromArgb(248, 250, 253);

			Label aviso = new Label();
			aviso.Text = "Abriendo la ficha...";
			aviso.Font = new Font("Segoe UI", 11f);
			aviso.ForeColor = Color.FromArgb(130, 145, 165);
			aviso.AutoSize = false;
			aviso.TextAlign = ContentAlignment.MiddleCenter;
			aviso.Dock = DockStyle.Fill;
			_cargando.Controls.Add(aviso);
			Controls.Add(_cargando);
			// The overlay goes on top of everything and hides the browser until AlTerminarCarga
			// reports a successful navigation.
			_cargando.BringToFront();

			// KeyPreview lets the form receive Escape before the focused child control does.
			KeyPreview = true;
			KeyDown += (s, e) =>
			{
				if (e.KeyCode == Keys.Escape) Close();
			};
			// Loading begins on Shown, so the dialog is already visible with the overlay while the
			// browser starts.
			Shown += async (s, e) => await Cargar();
		}

		private async Task Cargar()
		{
			try
			{
				_estado.Text = "Abriendo...";
				// The user data folder is the application directory plus "tec_cyrozo.WebView2" plus
				// "ficha". Errors while creating it are ignored here, so any real problem surfaces
				// in the environment creation below.
				string carpeta = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tec_cyrozo.WebView2"), "ficha");
				try
				{
					Directory.CreateDirectory(carpeta);
				}
				catch
				{
				}
				// A null browser folder selects the installed WebView2 runtime, and null options
				// keep the defaults.
				CoreWebView2Environment entorno = await CoreWebView2Environment.CreateAsync(null, carpeta, null);
				// CoreWebView2 is null until this await finishes, so the handlers can only be
				// attached after it.
				await _web.EnsureCoreWebView2Async(entorno);
				_web.CoreWebView2.NewWindowRequested += AlPedirVentana;
				_web.CoreWebView2.NavigationCompleted += AlTerminarCarga;
				_web.CoreWebView2.Navigate(_url);
			}
			catch (Exception ex)
			{
				_estado.Text = "No se pudo abrir la ficha.";
				_cargando.Visible = false;
				Bitacora.Anotar("ficha: " + ex.Message);
				Aviso.Mostrar(this, "No se pudo abrir la ficha", "El navegador interno no arranco.\n\n" + ex.Message, TipoAviso.Error);
			}
		}

		// No abrir ventanas nuevas: que la ficha se quede aqui.
		private void AlPedirVentana(object sender, CoreWebView2NewWindowRequestedEventArgs e)
		{
			// Marking the request handled stops a separate window from opening. The requested
			// address then replaces the current page in this view.
			e.Handled = true;
			try
			{
				_web.CoreWebView2.Navigate(e.Uri);
			}
			catch
			{
			}
		}

		private void AlTerminarCarga(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			// This also fires for pages opened through AlPedirVentana. On failure the overlay
			// stays visible and only the status line and the log change.
			if (e.IsSuccess)
			{
				_estado.Text = "";
				try
				{
					_cargando.Visible = false;
					_web.BringToFront();
				}
				catch
				{
				}
			}
			else
			{
				_estado.Text = "No se pudo cargar. Revise la conexion.";
				Bitacora.Anotar("ficha: fallo la carga " + e.WebErrorStatus);
			}
		}
	}
}
