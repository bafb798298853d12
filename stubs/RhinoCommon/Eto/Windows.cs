// Part of the headless Eto platform, a stand-in for the Eto platform that the host starts.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
  /// <summary>
  /// A window that is never drawn: showing it completes its loading and raises Shown at once;
  /// Close raises Closing and, unless cancelled, Closed. Visible tells whether it is shown.
  /// </summary>
  public abstract class WindowHandler<TWidget, TCallback> : PanelHandler<TWidget, TCallback>, Window.IHandler
    where TWidget : Window where TCallback : Window.ICallback
  {
    WindowState windowState;

    protected WindowHandler() { Visible = false; }

    /// <summary>The owner given by Eto (Window.Owner, or the owner of ShowModal).</summary>
    public Window Owner { get; private set; }
    public override Point Location
    {
      get => base.Location;
      set { if (value != base.Location) { base.Location = value; Callback.OnLocationChanged(Widget, EventArgs.Empty); } }
    }
    public Rectangle Bounds { get => new Rectangle(Location, Size); set { Location = value.Location; Size = value.Size; } }
    public Rectangle RestoreBounds => Bounds;
    public WindowState WindowState { get => windowState; set => Change(ref windowState, value, () => Callback.OnWindowStateChanged(Widget, EventArgs.Empty)); }
    public WindowStyle WindowStyle { get; set; } = WindowStyle.Default;
    public string Title { get; set; } = "";
    public Icon Icon { get; set; }
    public ToolBar ToolBar { get; set; }
    public MenuBar Menu { get; set; }
    public double Opacity { get; set; } = 1;
    public bool Resizable { get; set; } = true;
    public bool Maximizable { get; set; } = true;
    public bool Minimizable { get; set; } = true;
    public bool Closeable { get; set; } = true;
    public bool ShowInTaskbar { get; set; } = true;
    public bool Topmost { get; set; }
    public bool MovableByWindowBackground { get; set; }
    public bool AutoSize { get; set; }
    public float LogicalPixelSize => 1;
    public Screen Screen => null;

    public void SetOwner(Window owner) => Owner = owner;
    public void BringToFront() { }
    public void SendToBack() { }

    protected void Display()
    {
      Visible = true;
      Callback.OnLoadComplete(Widget, EventArgs.Empty);
      Callback.OnShown(Widget, EventArgs.Empty);
    }

    public void Close()
    {
      var closing = new CancelEventArgs();
      Callback.OnClosing(Widget, closing);
      if (closing.Cancel)
        return;
      Visible = false;
      Callback.OnClosed(Widget, EventArgs.Empty);
    }
  }

  /// <summary>
  /// ShowModal raises Shown and returns: the dialog's Result is what Close(result) set while it was
  /// shown (for example by a Shown handler, or a click on its DefaultButton), else its current one.
  /// </summary>
  public class DialogHandler : WindowHandler<Dialog, Window.ICallback>, Dialog.IHandler
  {
    public Button DefaultButton { get; set; }
    public Button AbortButton { get; set; }
    public DialogDisplayMode DisplayMode { get; set; }

    public void ShowModal() => Display();
    public Task ShowModalAsync() { Display(); return Task.FromResult(true); }
    public void InsertDialogButton(bool positive, int index, Button item) { }
    public void RemoveDialogButton(bool positive, int index, Button item) { }
  }

  public class FormHandler : WindowHandler<Form, Window.ICallback>, Form.IHandler
  {
    public bool ShowActivated { get; set; } = true;
    public bool CanFocus { get; set; } = true;

    public void Show() => Display();
  }

  /// <summary>
  /// No message loop: Invoke and AsyncInvoke run the action at once on the calling thread, Run
  /// raises Initialized (which shows the main form of Run(form)) and returns, Open prints the url.
  /// </summary>
  public class ApplicationHandler : HeadlessHandler<Application, Application.ICallback>, Application.IHandler
  {
    public bool QuitIsSupported => true;
    public Keys CommonModifier => Keys.Control;
    public Keys AlternateModifier => Keys.Alt;
    public string BadgeLabel { get; set; }
    public bool IsActive => true;
    public Theme Theme { get; set; }

    public void Attach(object context) { }
    public void Run() => Callback.OnInitialized(Widget, EventArgs.Empty);
    public void Quit() => Callback.OnTerminating(Widget, new CancelEventArgs());
    public void Restart() { }
    public void RunIteration() { }
    public void OnMainFormChanged() { }
    public void Open(string url) => Console.WriteLine("[open] " + url);
    public void Invoke(Action action) => action();
    public void AsyncInvoke(Action action) => action();
  }
}
