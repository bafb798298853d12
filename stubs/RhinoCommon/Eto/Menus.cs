// Part of the headless Eto platform, a stand-in for the Eto platform that the host starts.
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
  /// <summary>
  /// A context menu is never drawn: Show marks it shown (IsShown). Its items are kept;
  /// a click on one is the item's PerformClick, which runs its Command.
  /// </summary>
  public class ContextMenuHandler : HeadlessHandler<ContextMenu, ContextMenu.ICallback>, ContextMenu.IHandler
  {
    public List<MenuItem> Items { get; } = new List<MenuItem>();
    public bool IsShown { get; private set; }
    public ContextMenuSystemItems IncludeSystemItems { get; set; }

    public void AddMenu(int index, MenuItem item) => Items.Insert(index, item);
    public void RemoveMenu(MenuItem item) => Items.Remove(item);
    public void Clear() => Items.Clear();

    public void Show(Control relativeTo, PointF? location)
    {
      Callback.OnOpening(Widget, EventArgs.Empty);
      IsShown = true;
    }
  }

  public class ButtonMenuItemHandler : HeadlessHandler<ButtonMenuItem, MenuItem.ICallback>, ButtonMenuItem.IHandler
  {
    public List<MenuItem> Items { get; } = new List<MenuItem>();
    public string Text { get; set; } = "";
    public string ToolTip { get; set; }
    public Keys Shortcut { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public Image Image { get; set; }

    public void CreateFromCommand(Command command) { }
    public void AddMenu(int index, MenuItem item) => Items.Insert(index, item);
    public void RemoveMenu(MenuItem item) => Items.Remove(item);
    public void Clear() => Items.Clear();
  }
}
