// Stand-in for the Rhino host API (RhinoCommon): the application, the document, the plug-in's
// persistent settings and the math helpers the plug-in calls. The real host cannot be had here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Rhino
{
  public enum UnitSystem { None, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

  public static class RhinoApp
  {
    static int m_ui_thread = -1;
    static readonly ConcurrentQueue<Action> m_pending = new ConcurrentQueue<Action>();

    /// <summary>
    /// Host start: starts the Eto platform and the main window once, and makes the calling thread
    /// the UI thread.
    /// </summary>
    public static void Start()
    {
      m_ui_thread = Thread.CurrentThread.ManagedThreadId;
      Eto.Headless.HeadlessPlatform.Start().UIThreadCheckMode = Eto.Forms.UIThreadCheckMode.None;
      if (UI.RhinoEtoApp.MainWindow == null)
        UI.RhinoEtoApp.MainWindow = new Eto.Forms.Form { Title = "Rhino" };
    }

    public static bool InvokeRequired => Thread.CurrentThread.ManagedThreadId != m_ui_thread;

    /// <summary>
    /// Runs the method at once on the UI thread; from another thread it is queued until the UI
    /// thread next waits, so a worker never blocks on a busy UI thread.
    /// </summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
      if (InvokeRequired)
        m_pending.Enqueue(() => method.DynamicInvoke(args));
      else
        method.DynamicInvoke(args);
    }

    /// <summary>
    /// Pumps the work queued for the UI thread, then yields a little.
    /// </summary>
    public static void Wait()
    {
      if (!InvokeRequired)
      {
        while (m_pending.TryDequeue(out var action))
          action();
      }
      Thread.Sleep(1);
    }
  }

  public class RhinoDoc
  {
    public static RhinoDoc ActiveDoc { get; private set; }

    public UnitSystem ModelUnitSystem { get; set; }
    public string Path { get; set; }
    public List<Render.RenderContent> RenderContents { get; } = new List<Render.RenderContent>();

    /// <summary>
    /// Host call: makes a new document the active one.
    /// </summary>
    public static RhinoDoc Create(UnitSystem units, string path)
    {
      ActiveDoc = new RhinoDoc { ModelUnitSystem = units, Path = path };
      return ActiveDoc;
    }

    /// <summary>
    /// Host call: adds a content to the document and associates it with the document.
    /// </summary>
    public void AddRenderContent(Render.RenderContent content)
    {
      content.DocumentAssoc = this;
      RenderContents.Add(content);
    }
  }

  public static class RhinoMath
  {
    static readonly uint[] m_table = BuildTable();

    static uint[] BuildTable()
    {
      var table = new uint[256];
      for (uint n = 0; n < 256; n++)
      {
        uint c = n;
        for (int k = 0; k < 8; k++)
          c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        table[n] = c;
      }
      return table;
    }

    /// <summary>
    /// Continues a CRC-32 from currentRemainder over the bytes of the value.
    /// </summary>
    public static uint CRC32(uint currentRemainder, byte[] buffer)
    {
      uint crc = currentRemainder ^ 0xFFFFFFFF;
      foreach (byte b in buffer)
        crc = m_table[(crc ^ b) & 0xFF] ^ (crc >> 8);
      return crc ^ 0xFFFFFFFF;
    }

    public static uint CRC32(uint currentRemainder, int value) => CRC32(currentRemainder, BitConverter.GetBytes(value));
    public static uint CRC32(uint currentRemainder, float value) => CRC32(currentRemainder, BitConverter.GetBytes(value));
    public static uint CRC32(uint currentRemainder, double value) => CRC32(currentRemainder, BitConverter.GetBytes(value));

    static double Meters(UnitSystem units)
    {
      switch (units)
      {
        case UnitSystem.Millimeters: return 0.001;
        case UnitSystem.Centimeters: return 0.01;
        case UnitSystem.Kilometers: return 1000.0;
        case UnitSystem.Inches: return 0.0254;
        case UnitSystem.Feet: return 0.3048;
        default: return 1.0;
      }
    }

    /// <summary>
    /// The factor that turns a length in the first unit system into the second.
    /// </summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);
  }

  public class PersistentSettings
  {
    readonly Dictionary<string, int> m_integers = new Dictionary<string, int>();
    readonly HashSet<string> m_hidden = new HashSet<string>();

    /// <summary>
    /// A missing setting is created with the default.
    /// </summary>
    public int GetInteger(string key, int defaultValue)
    {
      if (!m_integers.TryGetValue(key, out int value))
        m_integers[key] = value = defaultValue;
      return value;
    }

    public bool TryGetInteger(string key, out int value) => m_integers.TryGetValue(key, out value);
    public void SetInteger(string key, int value) => m_integers[key] = value;
    public void HideSettingFromUserInterface(string key) => m_hidden.Add(key);
    public bool IsHiddenFromUserInterface(string key) => m_hidden.Contains(key);
  }
}

// src/ names these namespaces in a using only.
namespace Rhino.Geometry { internal static class Namespace { } }
namespace Rhino.ApplicationSettings { internal static class Namespace { } }
namespace Rhino.UI.Forms { internal static class Namespace { } }

namespace Rhino.Runtime
{
  public static class HostUtils
  {
    public static bool RunningOnWindows => false;

    public static void ExceptionReport(Exception ex) => Console.Error.WriteLine("Exception: " + ex);
  }
}

namespace Rhino.PlugIns
{
  public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }
  public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

  public abstract class PlugIn
  {
    public Guid Id => GetType().GUID;
    public PersistentSettings Settings { get; } = new PersistentSettings();
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    protected virtual void OnShutdown() { }

    /// <summary>
    /// Host call: constructs the plug-in and runs its OnLoad.
    /// </summary>
    public static LoadReturnCode Load<T>(out T plugIn, ref string errorMessage) where T : PlugIn, new()
    {
      plugIn = new T();
      return plugIn.OnLoad(ref errorMessage);
    }

    /// <summary>
    /// Host call: shuts the plug-in down.
    /// </summary>
    public void Shutdown() => OnShutdown();
  }
}

namespace Rhino.Commands
{
  public enum Result { Success, Cancel, Nothing, Failure }
  public enum RunMode { Interactive, Scripted }

  [Flags]
  public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4 }

  [AttributeUsage(AttributeTargets.Class)]
  public class CommandStyleAttribute : Attribute
  {
    public CommandStyleAttribute(Style styles) { Styles = styles; }
    public Style Styles { get; }
  }

  public abstract class Command
  {
    public abstract string EnglishName { get; }
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// <summary>
    /// Host call: runs the command on the document.
    /// </summary>
    public Result Execute(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
  }
}
