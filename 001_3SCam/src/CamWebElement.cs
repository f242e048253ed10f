/*
 * Shows a web page from the given address in an embedded browser and sizes the browser to one cell
 * of that page. Once the page reports that it has finished loading, the code looks for the element
 * with id CamViewerTd, first on the page and then in its first frame, scrolls it into view and
 * gives the browser that element's size.
 */
using System;
using System.Windows.Forms;

namespace _3S_Cam
{
    /* 
     * simple web browser to display my camera feed
     */
    public class CamWebElement : UserControl
    {

        private static WebBrowserDocumentCompletedEventHandler documentCompletedHandler;

        string _ip;
        private WebBrowser camWeb;
        private System.ComponentModel.IContainer components = null;

        private CamWebElement()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to the private constructor creates camWeb first, so these settings and Init
        /// have a browser to act on.
        /// </summary>
        public CamWebElement(string ip):this()
        {
            _ip = ip;
            camWeb.ScrollBarsEnabled = false;
            camWeb.ScriptErrorsSuppressed = true;
            Init();
        }
        private void Init()
        {
            camWeb.Navigate("http://" + _ip);
            camWeb.DocumentCompleted += new
                WebBrowserDocumentCompletedEventHandler((sender, args) => { });

            camWeb.StatusTextChanged += new
                EventHandler((sender ,args) =>
            {
                // Status text can change many times while loading and afterwards, so sizing runs
                // only on a complete document and may run more than once.
                if (camWeb.ReadyState != WebBrowserReadyState.Complete) return;
                ProcessDocument(camWeb.Document);
            });

        }

        private void ProcessDocument(HtmlDocument doc)
        {
            // sometimes the cam query bypasses the main page entirely,
            // instead putting me on the frame
            HtmlElement target = doc.GetElementById("CamViewerTd");

            if (target == null)
            {
                // If the page has no frames, the browser keeps its current size.
                if (doc.Window.Frames.Count == 0) return;
                HtmlWindow frame = doc.Window.Frames[0];
                HtmlDocument child = frame.Document;
                // This hides the frame's own scrollbars, which the browser-level setting does not
                // reach.
                child.Body.Style = "overflow:hidden";
                target = child.GetElementById("CamViewerTd");
            }

            if (target == null) return;

            target.ScrollIntoView(true);
            // The browser takes the cell's client size; for example, a 640 by 480 cell gives a 640
            // by 480 browser, and AutoSize lets the control grow around it.
            camWeb.Height = target.ClientRectangle.Height;
            camWeb.Width = target.ClientRectangle.Width;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.camWeb = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            this.camWeb.Location = new System.Drawing.Point(0, 0);
            this.camWeb.MinimumSize = new System.Drawing.Size(20, 20);
            this.camWeb.Name = "camWeb";
            this.camWeb.ScrollBarsEnabled = false;
            this.camWeb.Size = new System.Drawing.Size(250, 250);
            this.camWeb.TabIndex = 0;
            this.camWeb.WebBrowserShortcutsEnabled = false;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.camWeb);
            this.Name = "CamWebElement";
            this.Size = new System.Drawing.Size(253, 253);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
