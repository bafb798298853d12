// Part of the headless Eto platform, a stand-in for the Eto platform that the host starts.
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
  /// <summary>
  /// An Eto platform without a window system: controls keep their values and raise their change
  /// events, windows "show" at once, and there is no message loop (Invoke runs the action directly
  /// on the calling thread). Start it once per process with <see cref="Start"/>.
  /// </summary>
  public class HeadlessPlatform : Platform
  {
    public override string ID => "Headless";
    public override bool IsDesktop => true;

    /// <summary>
    /// The process's Eto application: the one already created, or a new one on this platform.
    /// Eto allows one Application per process, so a second start reuses the first.
    /// </summary>
    public static Application Start() => Application.Instance ?? new Application(new HeadlessPlatform());

    public HeadlessPlatform()
    {
      Add<Application.IHandler>(() => new ApplicationHandler());
      Add<Panel.IHandler>(() => new PanelHandler());
      Add<TableLayout.IHandler>(() => new TableLayoutHandler());
      Add<GroupBox.IHandler>(() => new GroupBoxHandler());
      Add<Label.IHandler>(() => new LabelHandler());
      Add<Button.IHandler>(() => new ButtonHandler());
      Add<ImageView.IHandler>(() => new ImageViewHandler());
      Add<LinkButton.IHandler>(() => new LinkButtonHandler());
      Add<CheckBox.IHandler>(() => new CheckBoxHandler());
      Add<DropDown.IHandler>(() => new DropDownHandler());
      Add<ComboBox.IHandler>(() => new ComboBoxHandler());
      Add<NumericStepper.IHandler>(() => new NumericStepperHandler());
      Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
      Add<ButtonMenuItem.IHandler>(() => new ButtonMenuItemHandler());
      Add<Dialog.IHandler>(() => new DialogHandler());
      Add<Form.IHandler>(() => new FormHandler());
      Add<Bitmap.IHandler>(() => new BitmapHandler());
      Add<Icon.IHandler>(() => new IconHandler());
      Add<IconFrame.IHandler>(() => new IconFrameHandler());
    }
  }

  /// <summary>
  /// What a person would do that Eto itself offers no call for.
  /// </summary>
  public static class HeadlessExtensions
  {
    /// <summary>Whether the menu was shown (Show was called) and not closed since.</summary>
    public static bool IsShown(this ContextMenu menu) => ((ContextMenuHandler)menu.Handler).IsShown;
  }
}
