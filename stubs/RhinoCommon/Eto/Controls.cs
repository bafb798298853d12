// Part of the headless Eto platform, a stand-in for the Eto platform that the host starts.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
  /// <summary>
  /// Base of the widget handlers: the typed callback into the widget, and a setter that raises
  /// the change event only when the value changes.
  /// </summary>
  public abstract class HeadlessHandler<TWidget, TCallback> : WidgetHandler<TWidget> where TWidget : Widget
  {
    protected new TCallback Callback => (TCallback)base.Callback;

    protected bool Change<T>(ref T field, T value, Action raise = null)
    {
      if (EqualityComparer<T>.Default.Equals(field, value))
        return false;
      field = value;
      raise?.Invoke();
      return true;
    }
  }

  /// <summary>
  /// Any control: keeps its state; there is no layout, so Size stays as set (-1 means automatic).
  /// </summary>
  public abstract class ControlHandler<TWidget, TCallback> : HeadlessHandler<TWidget, TCallback>, Control.IHandler
    where TWidget : Control where TCallback : Control.ICallback
  {
    Size size = new Size(-1, -1);
    bool enabled = true;

    public Size Size { get => size; set => Change(ref size, value, () => Callback.OnSizeChanged(Widget, EventArgs.Empty)); }
    public int Width { get => size.Width; set => Size = new Size(value, size.Height); }
    public int Height { get => size.Height; set => Size = new Size(size.Width, value); }
    public bool Enabled { get => enabled; set => Change(ref enabled, value, () => Callback.OnEnabledChanged(Widget, EventArgs.Empty)); }
    public bool Visible { get; set; } = true;
    public virtual Point Location { get; set; }
    public Color BackgroundColor { get; set; }
    public string ToolTip { get; set; }
    public Cursor Cursor { get; set; }
    public int TabIndex { get; set; }
    public bool TabStop { get; set; } = true;
    public bool AllowDrop { get; set; }
    public ContextMenu ContextMenu { get; set; }
    public bool HasFocus { get; private set; }
    public bool IsMouseCaptured => false;
    public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
    public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();

    public void Focus() => HasFocus = true;
    /// <summary>
    /// Invalidate and the layout calls do nothing in this stub, since nothing is drawn, whereas
    /// Eto's platforms repaint and lay out.
    /// </summary>
    public void Invalidate(bool invalidateChildren) { }
    public void Invalidate(Rectangle rect, bool invalidateChildren) { }
    public void SuspendLayout() { }
    public void ResumeLayout() { }
    public void UpdateLayout() { }
    public void OnPreLoad(EventArgs e) { }
    public void OnLoad(EventArgs e) { }
    public void OnLoadComplete(EventArgs e) { }
    public void OnUnLoad(EventArgs e) { }
    public void SetParent(Container oldParent, Container newParent) { }
    public void MapPlatformCommand(string systemCommand, Command command) { }
    /// <summary>
    /// Screen and control coordinates are treated as the same here, while Eto's platforms convert
    /// between them.
    /// </summary>
    public PointF PointFromScreen(PointF point) => point;
    public PointF PointToScreen(PointF point) => point;
    public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
    public Window GetNativeParentWindow() => null;
    /// <summary>
    /// The preferred size is the set size with -1 (automatic) read as 0, so (-1, 20) gives 0 by 20;
    /// Eto's platforms measure the content instead.
    /// </summary>
    public SizeF GetPreferredSize(SizeF availableSize) => new SizeF(Math.Max(0, size.Width), Math.Max(0, size.Height));
    /// <summary>
    /// Mouse capture always fails in this stub.
    /// </summary>
    public bool CaptureMouse() => false;
    public void ReleaseMouseCapture() { }
    public void AddGesture(Gesture item) { }
    public void RemoveGesture(Gesture item) { }
    public void ClearGestures() { }
  }

  public abstract class ContainerHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>, Container.IHandler
    where TWidget : Container where TCallback : Control.ICallback
  {
    public Size ClientSize { get => Size; set => Size = value; }
    public bool RecurseToChildren => true;
    public override IEnumerable<Control> VisualControls => Widget.Controls; // what Eto's VisualChildren walks
  }

  /// <summary>
  /// A panel keeps its content, which Eto's Children walk reads back.
  /// </summary>
  public abstract class PanelHandler<TWidget, TCallback> : ContainerHandler<TWidget, TCallback>, Panel.IHandler
    where TWidget : Panel where TCallback : Control.ICallback
  {
    public Control Content { get; set; }
    public Padding Padding { get; set; }
    public Size MinimumSize { get; set; }
  }

  public class PanelHandler : PanelHandler<Panel, Control.ICallback> { }

  public class GroupBoxHandler : PanelHandler<GroupBox, Control.ICallback>, GroupBox.IHandler
  {
    public string Text { get; set; } = "";
    public Font Font { get; set; }
    public Color TextColor { get; set; }
  }

  /// <summary>
  /// Eto's TableLayout keeps its rows and cells itself; the handler only keeps the scales.
  /// </summary>
  public class TableLayoutHandler : ContainerHandler<TableLayout, Control.ICallback>, TableLayout.IHandler
  {
    readonly HashSet<int> scaledColumns = new HashSet<int>(), scaledRows = new HashSet<int>();

    public Size Spacing { get; set; }
    public Padding Padding { get; set; }
    public Size Dimensions { get; private set; }

    public void CreateControl(int columns, int rows) => Dimensions = new Size(columns, rows);
    public bool GetColumnScale(int column) => scaledColumns.Contains(column);
    public void SetColumnScale(int column, bool scale) { if (scale) scaledColumns.Add(column); else scaledColumns.Remove(column); }
    public bool GetRowScale(int row) => scaledRows.Contains(row);
    public void SetRowScale(int row, bool scale) { if (scale) scaledRows.Add(row); else scaledRows.Remove(row); }
    /// <summary>
    /// Cell placement calls are ignored here, unlike Eto's platforms, which place the native
    /// controls.
    /// </summary>
    public void Add(Control control, int x, int y) { }
    public void Move(Control control, int x, int y) { }
    public void Remove(Control control) { }
    public void Update() { }
  }
}
