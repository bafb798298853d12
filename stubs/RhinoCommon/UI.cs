// Stand-in for the host's user interface API (RhinoCommon: Rhino.UI, Rhino.UI.Controls). There is
// no window system here: the status bar prints, the file dialog asks on the console, and the
// editor sections run on the headless Eto platform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Render;

namespace Rhino.UI
{
  public class LocalizeStringPair
  {
    public LocalizeStringPair(string english, string local)
    {
      English = english;
      Local = local;
    }

    public string English { get; }
    public string Local { get; }
  }

  public static class StatusBar
  {
    public static bool ProgressMeterVisible { get; private set; }
    public static string ProgressMeterLabel { get; private set; } = "";
    public static int ProgressMeterPosition { get; private set; }

    public static void ClearMessagePane() { }

    public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
    {
      ProgressMeterVisible = true;
      ProgressMeterLabel = label;
      ProgressMeterPosition = lowerLimit;
      Console.WriteLine("[status bar] {0}: {1}..{2}", label, lowerLimit, upperLimit);
      return 1;
    }

    public static int UpdateProgressMeter(int position, bool absolute)
    {
      ProgressMeterPosition = absolute ? position : ProgressMeterPosition + position;
      Console.WriteLine("[status bar] {0}: {1}%", ProgressMeterLabel, ProgressMeterPosition);
      return 1;
    }

    public static void HideProgressMeter()
    {
      ProgressMeterVisible = false;
      Console.WriteLine("[status bar] {0}: done", ProgressMeterLabel);
    }
  }

  /// <summary>
  /// Headless: asks for the path on the console; an empty answer cancels.
  /// </summary>
  public class OpenFileDialog
  {
    public string Filter { get; set; }
    public string DefaultExt { get; set; }
    public string FileName { get; set; }

    public bool ShowOpenDialog()
    {
      Console.Write("Open file ({0}): ", Filter);
      var answer = Console.ReadLine()?.Trim();
      if (string.IsNullOrEmpty(answer))
        return false;
      FileName = answer;
      return true;
    }
  }

  public static class DrawingUtilities
  {
    /// <summary>
    /// The icon resource of the given assembly, or of the calling one, at the asked size.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static System.Drawing.Bitmap BitmapFromIconResource(string resourceName, System.Drawing.Size size, System.Reflection.Assembly assembly)
    {
      assembly = assembly ?? System.Reflection.Assembly.GetCallingAssembly();
      using (var stream = assembly.GetManifestResourceStream(resourceName))
      {
        if (stream == null)
          return null;
        using (var icon = new System.Drawing.Icon(stream, size))
          return new System.Drawing.Bitmap(icon.ToBitmap(), size);
      }
    }
  }

  public static class RhinoEtoApp
  {
    public static Eto.Forms.Window MainWindow { get; internal set; }
  }

  public static class EtoExtensions
  {
    static readonly Dictionary<string, Eto.Drawing.Point> m_positions = new Dictionary<string, Eto.Drawing.Point>();

    /// <summary>
    /// Remembers where the window was, by its type.
    /// </summary>
    public static void SavePosition(this Eto.Forms.Window window)
    {
      m_positions[window.GetType().FullName] = window.Location;
    }
  }
}

namespace Rhino.UI.Controls
{
  public static class DataSource
  {
    public static class ProviderIds
    {
      public static readonly Guid ContentSelection = new Guid("b0a0e0b4-2d07-4c55-9b38-4d5d0a4b6e01");
      public static readonly Guid ContentParam = new Guid("b0a0e0b4-2d07-4c55-9b38-4d5d0a4b6e02");
    }

    public class EventArgs : System.EventArgs
    {
      public EventArgs(Guid dataType) { DataType = dataType; }
      public Guid DataType { get; }
    }
  }

  /// <summary>
  /// The host's material editor on a selection of contents: it hands the selection to its
  /// sections and tells them when a commit changed the parameters.
  /// </summary>
  public class RdkViewModel
  {
    readonly List<EtoContentUISection2> m_sections = new List<EtoContentUISection2>();

    public RdkViewModel(IEnumerable<RenderContent> selection) { Selection = selection.ToList(); }

    public List<RenderContent> Selection { get; }

    /// <summary>
    /// Host call: shows the section in this editor and lets it display the selection.
    /// </summary>
    public void Attach(EtoContentUISection2 section)
    {
      section.ViewModel = this;
      m_sections.Add(section);
      section.OnDataChanged(DataSource.ProviderIds.ContentSelection);
    }

    public object GetData(Guid uuidData, bool bForWrite, bool bAutoChangeBracket) => new RenderContentCollection(Selection);

    public void Commit(Guid uuidData)
    {
      foreach (var section in m_sections.ToList())
        section.OnDataChanged(DataSource.ProviderIds.ContentParam);
    }
  }

  public class UndoRecord : IDisposable
  {
    public UndoRecord(string description, RdkViewModel viewModel) { Description = description; }
    public string Description { get; }
    public void Dispose() { }
  }

  public abstract class EtoContentUISection2 : Eto.Forms.Panel
  {
    public abstract LocalizeStringPair Caption { get; }
    public abstract int SectionHeight { get; }
    public RdkViewModel ViewModel { get; internal set; }

    public event EventHandler<DataSource.EventArgs> DataChanged;

    internal void OnDataChanged(Guid dataType) => DataChanged?.Invoke(this, new DataSource.EventArgs(dataType));
  }

  public enum NumericUpDownWithUnitParsingUpdateMode { OnValueChanged, EndOfEdit }

  public class NumericUpDownWithUnitParsing : Eto.Forms.NumericStepper
  {
    public NumericUpDownWithUnitParsing(bool allowUnitParsing) { AllowUnitParsing = allowUnitParsing; }

    public bool AllowUnitParsing { get; }
    public NumericUpDownWithUnitParsingUpdateMode ValueUpdateMode { get; set; }
    public string AlternateText { get; set; }
    public bool IsAlternateTextVisible { get; set; }
  }
}
