/*
 * Wraps native Substance graph objects (instances, descriptions, inputs, outputs, textures,
 * presets) as managed classes that each hold one native pointer and forward calls to
 * SubstanceInterface. A GraphInstance enumerates its inputs and outputs by count and index,
 * wrapping each non-null pointer in a new GraphInput or GraphOutput on every call. Output size and
 * random seed are read and written through hidden inputs whose labels start with "$". Strings come
 * back from native code through a StringHolder filled by the native call. Dispose in these classes
 * only clears the stored pointer and makes no native call.
 */
using System;
using static Substance.SubstanceInterface;
using System.Collections.Generic;

namespace Substance
{
  /// <summary>
  /// Managed view of a native graph instance; every list it returns is rebuilt from native state on
  /// each call, so wrappers are not cached or shared between calls.
  /// </summary>
  public class GraphInstance : IDisposable
  {
    IntPtr m_cpp;

    public IntPtr CppPointer => m_cpp;

    //
    // CONSTRUCTION
    //
    public GraphInstance(IntPtr p)
    {
      m_cpp = p;
    }

    ~GraphInstance()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only zeroes the pointer; no native release happens here, so disposing a wrapper leaves the
    /// native graph to its native owner.
    /// </summary>
    void Dispose(bool bDisposing)
    {
      if (m_cpp != IntPtr.Zero)
      {
        m_cpp = IntPtr.Zero;
      }
    }

    //
    // FUNCTIONS
    //
    public GraphDescription Description()
    {
      // Returns null once the pointer has been cleared by Dispose, instead of passing a zero
      // pointer to native code.
      if (m_cpp != IntPtr.Zero)
      {
        return new GraphDescription(GraphInstance_Description(m_cpp));
      }
      return null;
    }

    public List<GraphInput> Inputs()
    {
      List<GraphInput> inputs = new List<GraphInput>();
      int count = GraphInstance_InputCount(m_cpp);
      for (int i = 0; i < count; i++)
      {
        IntPtr p = GraphInstance_InputGetAt(m_cpp, i);
        if (IntPtr.Zero != p)
        {
          GraphInput g = new GraphInput(p);
          // Inputs labelled with a leading "$" are skipped because they are reached through
          // FindInput by the properties below (for example "$outputsize" and "$randomseed").
          if (g.Label().StartsWith("$"))
            continue;
          inputs.Add(g);
        }
      }
      return inputs;
    }

    public GraphInput FindInput(string label)
    {
      int count = GraphInstance_InputCount(m_cpp);
      for (int i = 0; i < count; i++)
      {
        IntPtr p = GraphInstance_InputGetAt(m_cpp, i);
        if (IntPtr.Zero != p)
        {
          GraphInput g = new GraphInput(p);
          // Uses string.Compare without options, a case-sensitive, culture-aware match; the first
          // input whose label matches wins, and "$" inputs are included.
          if (0 == string.Compare(label, g.Label()))
            return g;
        }
      }
      return null;
    }

    public List<GraphOutput> Outputs()
    {
      List<GraphOutput> outputs = new List<GraphOutput>();
      int count = GraphInstance_OutputCount(m_cpp);
      for (int i = 0; i < count; i++)
      {
        IntPtr p = GraphInstance_OutputGetAt(m_cpp, i);
        if (IntPtr.Zero != p)
        {
          GraphOutput g = new GraphOutput(p);
          outputs.Add(g);
        }
      }
      return outputs;
    }

    public List<GraphOutput> TexturedOutputs(bool only_supported = true)
    {
      List<GraphOutput> outputs = new List<GraphOutput>();
      int count = GraphInstance_TexturedOutputCount(m_cpp);
      for (int i = 0; i < count; i++)
      {
        IntPtr p = GraphInstance_TexturedOutputGetAt(m_cpp, i);
        if (IntPtr.Zero != p)
        {
          GraphOutput g = new GraphOutput(p);
          // With only_supported set, an output is kept only if Channel_IsSupported accepts its
          // channel id; otherwise every non-null textured output is returned.
          if (only_supported)
          {
            if (Channel_IsSupported(g.ChannelId()))
              outputs.Add(g);
          }
          else
            outputs.Add(g);
        }
      }
      return outputs;
    }

    public bool SupportsTextureSize()
    {
      GraphInput input = FindInput("$outputsize");
      if (input != null)
        return true;
      return false;
    }

    public int TextureSize
    {
      get
      {
        GraphInput input = FindInput("$outputsize");
        if (input != null)
        {
          int width, height;
          // Only the first component is used; the stored value holds log2 of the pixel size, so
          // "10,10" gives width 10, 2^10 = 1024 and a return of 1024.
          if (Substance.SubstanceUtilities.StringToValue.TryGetInt2(input.GetValue(), out width, out height))
          {
            // Clamps to the range 512 to 4096: "13,13" gives 8192 and returns 4096, "8,8" gives
            // 256 and returns 512.
            int size = (int)Math.Pow(2, width);
            if (size >= 4096)
              return 4096;
            if (size >= 2048)
              return 2048;
            if (size >= 1024)
              return 1024;
            if (size <= 512)
              return 512;
            return size;
          }
        }
        // Without a "$outputsize" input, or when the value does not parse as two integers, the
        // plugin-wide texture size is returned.
        return SubstancePlugin.Instance.TexturePixelSize();
      }
      set
      {
        GraphInput input = FindInput("$outputsize");
        if (input != null)
        {
          // Stores the exponent for both axes: 2048 gives Log2 = 11 and writes "11,11". Nothing is
          // written when the graph has no "$outputsize" input.
          int s = (int)Math.Log(value, 2);
          string s2 = string.Format("{0},{1}", s, s);
          input.SetValue(s2);
        }
      }
    }

    public bool SupportsRandomSeed()
    {
      GraphInput input = FindInput("$randomseed");
      if (input != null)
        return true;
      return false;
    }

    public int RandomSeed
    {
      get
      {
        GraphInput input = FindInput("$randomseed");
        // Convert.ToInt32 on the string value throws FormatException for non-numeric text and
        // returns 0 for a null string.
        if (input != null)
          return Convert.ToInt32(input.GetValue());
        return 0;
      }
      set
      {
        GraphInput input = FindInput("$randomseed");
        if (input != null)
          input.SetValue(Convert.ToString(value));
      }
    }

    /// <summary>
    /// Collects distinct group names in order of first appearance across all inputs, including "$"
    /// inputs.
    /// </summary>
    public List<string> Groups()
    {
      List<string> groups = new List<string>();
      int count = GraphInstance_InputCount(m_cpp);
      for (int i = 0; i < count; i++)
      {
        IntPtr p = GraphInstance_InputGetAt(m_cpp, i);
        if (IntPtr.Zero != p)
        {
          GraphInput gi = new GraphInput(p);
          if (!groups.Contains(gi.Group()))
            groups.Add(gi.Group());
        }
      }
      // Only the first empty name is found, but duplicates were already removed, so at most one
      // empty entry exists.
      int at = groups.FindIndex(s => s == "");
      if (at >= 0)
      {
        // Replace empty group name with the name of the graph instance.
        groups[at] = Description().Label();
      }

      return groups;
    }
  };
  
  /// <summary>
  /// Read access to a graph's metadata and its presets; the preset list is fetched from native code
  /// again on every PresetCount and PresetAt call.
  /// </summary>
  public class GraphDescription : IDisposable
  {
    IntPtr m_cpp;

    public IntPtr CppPointer => m_cpp;

    //
    // CONSTRUCTION
    //
    public GraphDescription(IntPtr p)
    {
      m_cpp = p;
    }

    ~GraphDescription()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    void Dispose(bool bDisposing)
    {
      if (m_cpp != IntPtr.Zero)
      {
        m_cpp = IntPtr.Zero;
      }
    }

    //
    // FUNCTIONS
    //
    public string Label()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      GraphDescription_Label(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public string PackageUrl()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      GraphDescription_PackageUrl(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public void PhysicalSize(out float x, out float y, out float z)
    {
      // The outputs are zeroed before being passed by ref, so callers see 0,0,0 for any component
      // the native call does not set.
      x = 0;
      y = 0;
      z = 0;
      GraphDescription_PhysicalSize(m_cpp, ref x, ref y, ref z);
    }

    public void SetPhysicalSize(float x, float y, float z)
    {
      GraphDescription_SetPhysicalSize(m_cpp, x, y, z);
    }

    public int PresetCount()
    {
      return Presets_Count(GraphDescription_Presets(m_cpp));
    }

    public Preset PresetAt(int index)
    {
      // Does not check the index range here; the index goes straight to Presets_GetAt.
      return new Preset(Presets_GetAt(GraphDescription_Presets(m_cpp), index));
    }

    public List<Preset> Presets()
    {
      List<Preset> presets = new List<Preset>();
      int count = PresetCount();
      for (int i = 0; i < count; i++)
      {
        Preset p = PresetAt(i);
        presets.Add(p);
      }
      return presets;
    }

    public List<string> PresetsAsLabel()
    {
      List<string> presets = new List<string>();
      int count = PresetCount();
      for (int i = 0; i < count; i++)
      {
        Preset p = PresetAt(i);
        presets.Add(p.Label());
      }
      return presets;
    }
  };

  /// <summary>
  /// One native graph input; its type and widget codes are converted to the enums below, and its
  /// value is exchanged as a string.
  /// </summary>
  public class GraphInput : IDisposable
  {
    #region Types
    /// <summary>
    /// Values match the integer codes returned by Input_ValueType, with Unset for any code not
    /// listed.
    /// </summary>
    public enum ValueTypes
    {
      Unset = -1,
      Float = 0,
      Float2 = 1,
      Float3 = 2,
      Float4 = 3,
      Integer = 4,
      Image = 5,
      String = 6,
      Font = 7,
      Integer2 = 8,
      Integer3 = 9,
      Integer4 = 10
    };
    public enum WidgetTypes
    {
      NoWidget = 0,
      Slider = 1,
      Angle = 2,
      Color = 3,
      Togglebutton = 4,
      Combobox = 5,
      Image = 6,
      Position = 7
    };
    #endregion

    IntPtr m_cpp;

    public IntPtr CppPointer => m_cpp;
    //
    // CONSTRUCTION
    //
    public GraphInput(IntPtr p)
    {
      m_cpp = p;
    }

    ~GraphInput()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    void Dispose(bool bDisposing)
    {
      if (m_cpp != IntPtr.Zero)
      {
        m_cpp = IntPtr.Zero;
      }
    }

    //
    // FUNCTIONS
    //
    public string Label()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      Input_Label(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public string Group()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      Input_Group(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public uint Id()
    {
      return Input_Id(m_cpp);
    }

    public string IdAsString()
    {
      return Id().ToString();
    }

    public string IdAsStringWithPrefix()
    {
      return "_" + Id().ToString();
    }

    public string UserFriendlyId()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      Input_UserFriendlyId(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public void Reset()
    {
      Input_Reset(m_cpp);
    }

    /// <summary>
    /// Maps codes 0 to 10 onto the matching enum members; any other code, including negatives,
    /// yields Unset.
    /// </summary>
    public ValueTypes ValueType()
    {
      int valueType = Input_ValueType(m_cpp);
      if (0 == valueType)
        return ValueTypes.Float;
      if (1 == valueType)
        return ValueTypes.Float2;
      if (2 == valueType)
        return ValueTypes.Float3;
      if (3 == valueType)
        return ValueTypes.Float4;
      if (4 == valueType)
        return ValueTypes.Integer;
      if (5 == valueType)
        return ValueTypes.Image;
      if (6 == valueType)
        return ValueTypes.String;
      if (7 == valueType)
        return ValueTypes.Font;
      if (8 == valueType)
        return ValueTypes.Integer2;
      if (9 == valueType)
        return ValueTypes.Integer3;
      if (10 == valueType)
        return ValueTypes.Integer4;
      return ValueTypes.Unset;
    }

    public string GetValue()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      Input_GetValue(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public void SetValue(string s)
    {
      // For image inputs the string is a file path; if no file exists at that path the call does
      // nothing.
      if (ValueTypes.Image == ValueType())
      {
        if (System.IO.File.Exists(s))
        {
          int cs = Substance.SubstanceUtilities.ComputeFileHash(s);
          var cs2 = Input_ImageUserData(this.m_cpp);
          // The file hash is compared with the one stored by the last upload, so setting the same
          // unchanged file again skips decoding and copying.
          if (cs == cs2)
            return;

          IntPtr ptr = IntPtr.Zero;
          try
          {
            // The file is decoded and re-encoded as JPEG, whatever its original format, before
            // being handed to native code.
            using var image = new Eto.Drawing.Bitmap(s);
            var buffer = image.ToByteArray(Eto.Drawing.ImageFormat.Jpeg);
            // SizeOf on a byte is 1, so size equals buffer.Length; an empty buffer makes buffer[0]
            // throw, which the catch below absorbs.
            int size = System.Runtime.InteropServices.Marshal.SizeOf(buffer[0]) * buffer.Length;
            ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            System.Runtime.InteropServices.Marshal.Copy(buffer, 0, ptr, buffer.Length);
            // The hash is passed with the bytes so the next SetValue can compare against it.
            Input_SetValueAsImage(m_cpp, ptr, size, cs);
          }
          catch (Exception)
          {
            // An image loading error will end up here.
          }
          finally
          {
            // The unmanaged copy is freed whether or not the native call or the decoding failed.
            if (IntPtr.Zero != ptr)
              System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
          }
        }
      }
      else
        Input_SetValue(m_cpp, s);
    }

    /// <summary>
    /// min and max are left unchanged when the native call returns false; on success both are
    /// overwritten with the native strings.
    /// </summary>
    public bool MinMax(ref string min, ref string max)
    {
      SubstanceUtilities.StringHolder smin = new SubstanceUtilities.StringHolder();
      SubstanceUtilities.StringHolder smax = new SubstanceUtilities.StringHolder();
      bool rc = Input_MinMax(m_cpp, smin.NonConstPointer(), smax.NonConstPointer());
      if (rc)
      {
        min = smin.ToString();
        max = smax.ToString();
      }
      return rc;
    }

    public bool IsVisible()
    {
      return Input_IsVisible(m_cpp);
    }

    public bool IsNumerical()
    {
      return Input_IsNumerical(m_cpp);
    }

    public WidgetTypes WidgetType()
    {
      // Codes 0 to 7 map to the enum members of the same value; any other code falls back to
      // NoWidget.
      int w = Input_GuiWidget(m_cpp);
      if (0 == w) return WidgetTypes.NoWidget;
      if (1 == w) return WidgetTypes.Slider;
      if (2 == w) return WidgetTypes.Angle;
      if (3 == w) return WidgetTypes.Color;
      if (4 == w) return WidgetTypes.Togglebutton;
      if (5 == w) return WidgetTypes.Combobox;
      if (6 == w) return WidgetTypes.Image;
      if (7 == w) return WidgetTypes.Position;
      return WidgetTypes.NoWidget;
    }
  };

  /// <summary>
  /// One native graph output; its channel code is exposed raw, as a ChannelUse, and as a slot name.
  /// </summary>
  public class GraphOutput : IDisposable
  {
    IntPtr m_cpp;

    public IntPtr CppPointer => m_cpp;
    //
    // CONSTRUCTION
    //
    public GraphOutput(IntPtr p)
    {
      m_cpp = p;
    }

    ~GraphOutput()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    void Dispose(bool bDisposing)
    {
      if (m_cpp != IntPtr.Zero)
      {
        m_cpp = IntPtr.Zero;
      }
    }

    //
    // FUNCTIONS
    //
    public string Label()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      Output_Label(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public uint Id()
    {
      return Output_Id(m_cpp);
    }

    public string IdAsString()
    {
      return Id().ToString();
    }

    public string UserFriendlyId()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      Output_UserFriendlyId(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public string Channel()
    {
      // Casts the native channel code to ChannelUse and converts it to a slot name.
      return Substance.SubstanceUtilities.ChildSlotNameFromSubstanceType((ChannelUse)Output_Channel(m_cpp));
    }

    public int ChannelId()
    {
      return Output_Channel(m_cpp);
    }

    public ChannelUse ChannelUsage()
    {
      return (ChannelUse)Output_Channel(m_cpp);
    }

    public bool Enabled
    {
      get
      {
        return Output_IsEnabled(m_cpp);
      }
      set
      {
        Output_Enable(m_cpp, value);
      }
    }

    // Returns null if texture does not exist.
    public OutputTexture Texture()
    {
      IntPtr p = Output_Texture(m_cpp);
      if (IntPtr.Zero == p)
        return null;
      return new OutputTexture(p);
    }
  };

  /// <summary>
  /// Pixel data of a rendered output, copied out of native memory on request.
  /// </summary>
  public class OutputTexture : IDisposable
  {
    #region Types
    /// <summary>
    /// Values match the integer codes from Texture_ChannelOrder; unknown codes map to Unset.
    /// </summary>
    public enum ChannelOrders
    {
      Unset = 0,
      RGBA = 1,
      BGRA = 2,
      ABGR = 3,
      ARGB = 4
    };
    #endregion

    IntPtr m_cpp;

    public IntPtr CppPointer => m_cpp;
    //
    // CONSTRUCTION
    //
    public OutputTexture(IntPtr p)
    {
      m_cpp = p;
    }

    ~OutputTexture()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    void Dispose(bool bDisposing)
    {
      if (m_cpp != IntPtr.Zero)
      {
        m_cpp = IntPtr.Zero;
      }
    }

    //
    // FUNCTIONS
    //
    public ChannelOrders ChannelOrder()
    {
      int order = Texture_ChannelOrder(m_cpp);
      if (0 == order) return ChannelOrders.Unset;
      if (1 == order) return ChannelOrders.RGBA;
      if (2 == order) return ChannelOrders.BGRA;
      if (3 == order) return ChannelOrders.ABGR;
      if (4 == order) return ChannelOrders.ARGB;
      return ChannelOrders.Unset;
    }

    public void Size(ref int width, ref int height)
    {
      Texture_Size(m_cpp, ref width, ref height);
    }

    public int BufferSize()
    {
      return Texture_BufferSize(m_cpp);
    }

    // Returns null if no buffer or size <= 0.
    public byte[] Buffer()
    {
      // The size is checked before the pointer is read, so a texture with no data yields null
      // without touching the buffer pointer.
      int size = Texture_BufferSize(m_cpp);
      if (size <= 0)
        return null;
      IntPtr p = Texture_Buffer(m_cpp);
      if (IntPtr.Zero == p)
        return null;
      byte[] buffer = new byte[size];
      // Copies into a managed array, so the returned bytes stay valid after the native buffer
      // changes.
      System.Runtime.InteropServices.Marshal.Copy(p, buffer, 0, size);
      return buffer;
    }

    // Returns null if no buffer or size <= 0.
    public System.Drawing.Bitmap Bitmap()
    {
      int width = 0;
      int height = 0;
      Size(ref width, ref height);
      // A texture with a zero or negative dimension yields null before any buffer is read.
      if (height <= 0 || width <= 0)
        return null;
      int size = BufferSize();
      if (size <= 0)
        return null;
      IntPtr p = Texture_Buffer(m_cpp);
      if (IntPtr.Zero == p)
        return null;
      byte[] buffer = new byte[size];
      System.Runtime.InteropServices.Marshal.Copy(p, buffer, 0, size);

      // The bitmap is always 32 bits per pixel ARGB, regardless of ChannelOrder.
      System.Drawing.Bitmap image = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      System.Drawing.Rectangle rect = System.Drawing.Rectangle.FromLTRB(0,0,width,height);

      System.Drawing.Imaging.BitmapData bd1 = image.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, image.PixelFormat);
      // The native bytes are copied as one block into the locked area with no per-row stride
      // handling, so the buffer length must not exceed the bitmap's stride times height.
      System.Runtime.InteropServices.Marshal.Copy(buffer, 0, bd1.Scan0, buffer.Length);
      image.UnlockBits(bd1);

      return image;
    }
  };

  public class Preset : IDisposable
  {
    IntPtr m_cpp;

    public IntPtr CppPointer => m_cpp;
    //
    // CONSTRUCTION
    //
    public Preset(IntPtr p)
    {
      m_cpp = p;
    }

    ~Preset()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    void Dispose(bool bDisposing)
    {
      if (m_cpp != IntPtr.Zero)
      {
        m_cpp = IntPtr.Zero;
      }
    }

    //
    // FUNCTIONS
    //
    public string Label()
    {
      SubstanceUtilities.StringHolder holder = new SubstanceUtilities.StringHolder();
      Preset_Label(m_cpp, holder.NonConstPointer());
      return holder.ToString();
    }

    public void Apply(GraphInstance gi)
    {
      // Applies the preset's values to the given graph instance through its native pointer.
      Preset_Apply(m_cpp, gi.CppPointer);
    }
  };

}
