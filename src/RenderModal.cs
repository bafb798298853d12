using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace Substance
{
    /// <summary>
    /// Renders a list of FileWrapper, which must all have the same pixel dimensions.
    /// Makes the entire window collapse to 1 pixel and just hides on the corner of the screen.
    /// </summary>
    public class RenderModal : Eto.Forms.Dialog<bool>
    {
        private List<FileWrapper> m_files;
        private bool m_bForceOutputRendering;

        public RenderModal(List<FileWrapper> files, bool bForceOutputRendering)
        {
            m_files = files;
            m_bForceOutputRendering = bForceOutputRendering;

            // A 1x1 borderless window at the origin keeps the modal invisible while it blocks
            // input.
            Size = new Eto.Drawing.Size(1, 1);
            Location = new Point(0, 0);
            this.WindowState = WindowState.Normal;
            this.WindowStyle = Eto.Forms.WindowStyle.None;
            this.Resizable = false;
            this.Result = false;

            Shown += OnShown;
        }
        
        /// <summary>
        /// Once the window is shown we will do our thing and close it once that is done, returning result
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnShown(object sender, EventArgs e)
        {
            using (Renderer renderer = new Renderer())
            {
                foreach (FileWrapper file in m_files)
                {
                    renderer.Add(file);
                }
                // Rendering runs on a worker thread while the UI thread keeps pumping Rhino
                // messages, so the hidden dialog stays responsive.
                System.Threading.Tasks.Task<bool> render_task = System.Threading.Tasks.Task.Run(() => {
                    return renderer.Render(m_bForceOutputRendering);
                });
                while (!render_task.GetAwaiter().IsCompleted)
                {
                    Rhino.RhinoApp.Wait();
                }

                // Result reads only after completion; a render that threw closes the dialog with
                // false.
                if (!render_task.IsFaulted && render_task.Result)
                {
                    // The renderer is disposed when the using block ends, after the dialog has
                    // already been closed.
                    Close(true);
                }
                else
                {
                    Close(false);
                }
            }
        }
    }
}
