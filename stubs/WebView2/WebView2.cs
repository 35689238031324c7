/*
 * Stand-in for the Microsoft WebView2 WinForms browser control (Microsoft.Web.WebView2.WinForms),
 * a renderer that needs Windows and the Edge runtime. Only the members the Evvodex code calls.
 * The control shows the page's text plainly in a read-only text box that fills it; the engine
 * behind it (fetching, events, scripts not run) is the stand-in in CoreWebView2.cs.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox _texto = new TextBox();
        SynchronizationContext _ui;
        Task _inicio;
        Uri _pendiente;

        public WebView2()
        {
            _texto.Multiline = true;
            _texto.ReadOnly = true;
            _texto.ScrollBars = ScrollBars.Vertical;
            _texto.BorderStyle = BorderStyle.None;
            _texto.BackColor = Color.White;
            _texto.Dock = DockStyle.Fill;
            Controls.Add(_texto);
        }

        /// <summary>Null until EnsureCoreWebView2Async has finished.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return _texto.BackColor; }
            set { _texto.BackColor = value; BackColor = value; }
        }

        /// <summary>Setting it navigates there, starting the engine first when it is not yet started.</summary>
        public Uri Source
        {
            get { return CoreWebView2 == null ? _pendiente : new Uri(CoreWebView2.Source); }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                if (CoreWebView2 != null) { CoreWebView2.Navigate(value.AbsoluteUri); return; }
                _pendiente = value;
                EnsureCoreWebView2Async();
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (_inicio == null) _inicio = Iniciar(environment);
            return _inicio;
        }

        async Task Iniciar(CoreWebView2Environment entorno)
        {
            // Events go back to the thread that starts the engine (the UI thread), through its
            // WindowsFormsSynchronizationContext, which posts with BeginInvoke as the real control does.
            _ui = SynchronizationContext.Current;
            if (entorno == null) entorno = await CoreWebView2Environment.CreateAsync();
            else await Task.Yield();
            CoreWebView2 = new CoreWebView2(this, entorno);
            if (_pendiente != null) CoreWebView2.Navigate(_pendiente.AbsoluteUri);
            _pendiente = null;
        }

        internal void Mostrar(string texto)
        {
            _texto.Text = texto;
        }

        /// <summary>Runs a on the UI thread later; dropped once the control is disposed.</summary>
        internal void EnUi(Action a)
        {
            SendOrPostCallback c = delegate { if (!IsDisposed) a(); };
            if (_ui != null) _ui.Post(c, null); else c(null);
        }

        /// <summary>Runs a on the UI thread and waits for it (for answers a handler gives back).</summary>
        internal void EnUiYEsperar(Action a)
        {
            SendOrPostCallback c = delegate { if (!IsDisposed) a(); };
            if (_ui != null) _ui.Send(c, null); else c(null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Detener();
            base.Dispose(disposing);
        }
    }
}
