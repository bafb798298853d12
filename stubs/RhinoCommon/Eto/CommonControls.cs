// Part of the headless Eto platform, a stand-in for the Eto platform that the host starts.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
  /// <summary>
  /// A control with a text: setting a different Text raises TextChanged.
  /// </summary>
  public abstract class TextControlHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>, TextControl.IHandler, IMnemonicControl
    where TWidget : TextControl where TCallback : TextControl.ICallback
  {
    string text = "";

    public string Text { get => text; set => Change(ref text, value ?? "", () => Callback.OnTextChanged(Widget, EventArgs.Empty)); }
    public Color TextColor { get; set; }
    public Font Font { get; set; }
    public bool UseMnemonic { get; set; } = true;
    public bool AlwaysShowMnemonic { get; set; }
  }

  public class LabelHandler : TextControlHandler<Label, TextControl.ICallback>, Label.IHandler
  {
    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public WrapMode Wrap { get; set; } = WrapMode.Word;
    public TextTrimming Trimming { get; set; }
  }

  /// <summary>
  /// Eto's Button.PerformClick raises Click through the widget itself.
  /// </summary>
  public class ButtonHandler : TextControlHandler<Button, Button.ICallback>, Button.IHandler
  {
    public Image Image { get; set; }
    public ButtonImagePosition ImagePosition { get; set; }
    public bool ImageNextToText { get; set; } = true;
    public Size MinimumSize { get; set; }
  }

  /// <summary>
  /// Shows an image; Eto makes one for an image put straight into a table cell.
  /// </summary>
  public class ImageViewHandler : ControlHandler<ImageView, Control.ICallback>, ImageView.IHandler
  {
    public Image Image { get; set; }
  }

  public class LinkButtonHandler : TextControlHandler<LinkButton, LinkButton.ICallback>, LinkButton.IHandler
  {
    public Color DisabledTextColor { get; set; }
    public WrapMode Wrap { get; set; } = WrapMode.Word;
    public TextTrimming Trimming { get; set; }
  }

  public class CheckBoxHandler : TextControlHandler<CheckBox, CheckBox.ICallback>, CheckBox.IHandler
  {
    bool? check = false;

    /// <summary>null (indeterminate) is kept as set; ThreeState only says whether a click may give it.</summary>
    public bool? Checked { get => check; set => Change(ref check, value, () => Callback.OnCheckedChanged(Widget, EventArgs.Empty)); }
    public bool ThreeState { get; set; }
  }

  /// <summary>
  /// A list of items (Eto's DataStore) and the selected index, which follows the selected item
  /// when the list changes and becomes -1 when that item goes.
  /// </summary>
  public abstract class ListControlHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>, ListControl.IHandler
    where TWidget : ListControl where TCallback : ListControl.ICallback
  {
    IEnumerable<object> store;
    object selected;
    int index = -1;

    public IEnumerable<object> DataStore
    {
      get => store;
      set
      {
        if (store is INotifyCollectionChanged old)
          old.CollectionChanged -= StoreChanged;
        store = value;
        if (store is INotifyCollectionChanged now)
          now.CollectionChanged += StoreChanged;
        StoreChanged(null, null);
      }
    }
    public int SelectedIndex { get => index; set => Select(value); }
    public Color TextColor { get; set; }
    public Font Font { get; set; }
    public IIndirectBinding<string> ItemTextBinding { get; set; }
    public IIndirectBinding<string> ItemKeyBinding { get; set; }
    public bool ShowBorder { get; set; } = true;

    protected List<object> Items => store?.ToList() ?? new List<object>();
    protected string ItemText(object item) => ItemTextBinding != null ? ItemTextBinding.GetValue(item) : item?.ToString();

    /// <summary>Selects the item at the index (-1, or any index out of range, selects none).</summary>
    protected virtual void Select(int value)
    {
      var items = Items;
      if (value < 0 || value >= items.Count)
        value = -1;
      selected = value < 0 ? null : items[value];
      Change(ref index, value, () => Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty));
    }

    void StoreChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      int now = selected == null ? -1 : Items.IndexOf(selected);
      if (now != index)
        Select(now);
    }
  }

  public class DropDownHandler<TWidget, TCallback> : ListControlHandler<TWidget, TCallback>, DropDown.IHandler
    where TWidget : DropDown where TCallback : DropDown.ICallback { }

  public class DropDownHandler : DropDownHandler<DropDown, DropDown.ICallback> { }

  /// <summary>
  /// A drop down with an editable text. Selecting an item sets the text to the item's text; a text
  /// set from code (or typed) selects the item with that text, or none, and is kept either way.
  /// TextChanged comes before SelectedIndexChanged.
  /// </summary>
  public class ComboBoxHandler : DropDownHandler<ComboBox, ComboBox.ICallback>, ComboBox.IHandler
  {
    string text = "";

    public string Text
    {
      get => text;
      set
      {
        SetText(value);
        base.Select(Items.FindIndex(item => ItemText(item) == text));
      }
    }
    public bool ReadOnly { get; set; }
    public bool AutoComplete { get; set; }

    protected override void Select(int value)
    {
      var items = Items;
      SetText(value >= 0 && value < items.Count ? ItemText(items[value]) : "");
      base.Select(value);
    }

    void SetText(string value) => Change(ref text, value ?? "", () => Callback.OnTextChanged(Widget, EventArgs.Empty));
  }

  /// <summary>
  /// A number kept within MinValue..MaxValue; setting a different Value raises ValueChanged.
  /// </summary>
  public class NumericStepperHandler : ControlHandler<NumericStepper, NumericStepper.ICallback>, NumericStepper.IHandler
  {
    double value, min = double.MinValue, max = double.MaxValue;
    int decimalPlaces;

    public double Value { get => value; set => Change(ref this.value, Math.Max(min, Math.Min(max, value)), () => Callback.OnValueChanged(Widget, EventArgs.Empty)); }
    public double MinValue { get => min; set { min = value; max = Math.Max(min, max); Value = this.value; } }
    public double MaxValue { get => max; set { max = value; min = Math.Min(min, max); Value = this.value; } }
    public int DecimalPlaces { get => decimalPlaces; set { decimalPlaces = value; MaximumDecimalPlaces = Math.Max(MaximumDecimalPlaces, value); } }
    public int MaximumDecimalPlaces { get; set; }
    public double Increment { get; set; } = 1;
    public bool ReadOnly { get; set; }
    public bool Wrap { get; set; }
    public string FormatString { get; set; }
    public CultureInfo CultureInfo { get; set; } = CultureInfo.CurrentCulture;
    public TextAlignment TextAlignment { get; set; }
    public Color TextColor { get; set; }
    public Font Font { get; set; }
  }
}
