/*
 * Drives native rendering of Substance files, with an option to block the caller until rendering
 * ends. A Renderer owns one native renderer, created in the constructor and deleted in Dispose.
 * The static Render either shows a modal dialog or builds a temporary renderer, adds every file,
 * runs the native render on a worker task and polls progress until the task completes. The
 * status-bar progress meter and timing results are used only when called on the UI thread.
 */
using System;
using static Substance.SubstanceInterface;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Substance
{
  public class Renderer : IDisposable
  {
    IntPtr m_cpp;
    /// <summary>
    /// Last progress value shown on the status bar, so the meter is updated only when the value
    /// changes.
    /// </summary>
    int m_render_progress = 0;


    public  IntPtr ConstPointer()
    {
      return m_cpp;
    }

    public IntPtr NonConstPointer()
    {
      return m_cpp;
    }

    //
    // CONSTRUCTION
    //
    public Renderer()
    {
      m_cpp = Renderer_New();
    }

    ~Renderer()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    void Dispose(bool disposing)
    {
      if (IntPtr.Zero != m_cpp)
      {
        // Unlike the graph wrappers, this class owns its native object and deletes it exactly
        // once; the pointer is then zeroed so a second Dispose does nothing.
        Renderer_Delete(m_cpp);
        m_cpp = IntPtr.Zero;
      }
    }

    //
    // FUNCTIONS
    //
    public void Add(FileWrapper fw)
    {
      Renderer_AddFile(m_cpp, fw.NonConstPointer());
    }

    public bool Render(bool bForceOutputRendering)
    {
      return Renderer_Render(m_cpp, bForceOutputRendering);
    }

    public int Progress()
    {
      return Renderer_Progress(m_cpp);
    }

    public int PreviousRenderProgress { get => m_render_progress; set => m_render_progress = value; }

    public void Timings(ref uint total, ref uint rendering)
    {
      Renderer_Timings(m_cpp, ref total, ref rendering);
    }

    // Render and wait for completion.
    public static bool Render(bool bModal,
      List<FileWrapper> files,
      bool bForceOutputRendering,
      ref uint total,
      ref uint rendering)
    {
      if (bModal)
        return new RenderModal(files, bForceOutputRendering).ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);

      using (var renderer = new Renderer())
      {
        foreach (var file in files)
          renderer.Add(file);

        // The status bar is used only on the UI thread; from other threads rendering runs without
        // a meter.
        bool bUseProgressBar = !Rhino.RhinoApp.InvokeRequired;

        if (bUseProgressBar)
        {
          Rhino.UI.StatusBar.ClearMessagePane();
          Rhino.UI.StatusBar.ShowProgressMeter(0, 100, "Substance - Rendering", true, true);
        }

        var task = Task.Run<bool>(() => { return renderer.Render(bForceOutputRendering); });
        // Busy-waits on the calling thread, polling native progress until the worker task
        // finishes.
        while (!task.GetAwaiter().IsCompleted)
        {
          if (bUseProgressBar)
          {
            int p = renderer.Progress();
            if (renderer.PreviousRenderProgress != p)
            {
              renderer.PreviousRenderProgress = p;
              Rhino.UI.StatusBar.UpdateProgressMeter(p, true);
            }
          }
        }
        if (bUseProgressBar)
        {
          Rhino.UI.StatusBar.HideProgressMeter();
          // Timings are read only on the UI-thread path; otherwise total and rendering keep the
          // caller's values, as they do in the modal path.
          renderer.Timings(ref total, ref rendering);
        }

        return task.Result;
      }
    }
  }
}
