/*
 * Exposes a Substance .sbsar graph as a Rhino render material. It mirrors the graph's inputs as
 * dynamic render-content fields and writes field values back into the graph. It renders the
 * graph's texture outputs to TIFF files in a cache folder named by a CRC of the field values, then
 * assigns those files to a physically based simulation. Opened file wrappers are cached statically
 * by file hash and shared by every material of this type. SimulateMaterial is the main path: it
 * gets a wrapper with fields pushed, re-renders when no images exist for the current CRC, and
 * assigns the images. GraphInstance resolves the stored package URL to a graph and rebuilds the
 * fields whenever the file or the chosen graph changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using Rhino;
using Rhino.Geometry;
using Rhino.FileIO;
using Rhino.Display;
using Rhino.Render;
using Rhino.Render.Fields;
using Rhino.Runtime;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.UI.Controls;

namespace Substance
{
  /// <summary>
  /// Rhino identifies render content classes by this GUID, so it must stay fixed for saved
  /// materials to load as this type.
  /// </summary>
  [Guid("1676F3A1-6D09-4532-BB31-A3BFF206B65D")]
  public class SubstanceMaterial : RenderMaterial
  {
    /// <summary>
    /// Any field whose name starts with this prefix is skipped by CalculateTextureHash. Changing
    /// such a field therefore keeps the same cache folder and reuses the rendered images. Output
    /// toggles and the displacement multiplier use it.
    /// </summary>
    public static readonly string tag_exclude_crc = "sub-crc-exclude-";
    public static readonly string tag_filename = "sub-filename";
    public static readonly string tag_instance = "sub-instance";
    public static readonly string tag_outputsize = "sub-outputsize";
    public static readonly string tag_preset = "sub-preset";
    /// <summary>
    /// Holds the string hash of the .sbsar source; GraphInstance compares it with a freshly
    /// computed hash to detect that the file changed on disk.
    /// </summary>
    public static readonly string tag_filehash = "sub-file-hash"; // for the sbsar file
    public static readonly string tag_random_seed = "sub-random-seed";
    /// <summary>
    /// Holds, as a decimal string, the CRC that the last successful render was cached under; read
    /// and written through PreviousTextureCrc.
    /// </summary>
    public static readonly string tag_temp_tex_crc = "sub-temp-tex-crc";
    /// <summary>
    /// Carries the exclude prefix so that rescaling displacement never forces a re-render; it is
    /// also listed as built-in so it survives RemoveAllFields.
    /// </summary>
    public static readonly string tag_displacement_multiplier = tag_exclude_crc + "displacement";
    public static readonly string tag_embed_sbsar = "sub-embed_sbsar";

    /// <summary>
    /// Keyed by the int from ComputeFileHash, so materials that point at identical file contents
    /// share one opened wrapper. Entries stay until ClearWrapperCache is called.
    /// </summary>
    static Dictionary<int, FileWrapper> m_file_wrappers = new Dictionary<int, FileWrapper>();

    /// <summary>
    /// Static, so SimulateMaterial runs for only one material at a time across all instances of
    /// this class.
    /// </summary>
    private static readonly object render_lock = new object();

    /// <summary>
    /// Disposes each cached wrapper before clearing. Any wrapper previously returned by FileWrapper
    /// must not be used after this call.
    /// </summary>
    public static void ClearWrapperCache()
    {
      foreach (var item in m_file_wrappers)
        item.Value.Dispose();
      m_file_wrappers.Clear();
    }

    /// <summary>
    /// Lists the fixed fields that exist regardless of the loaded graph. These fields survive
    /// RemoveAllFields, are skipped when old values are copied and when values are pushed to the
    /// graph, and are excluded from the CRC only when they hold strings. The comparison is
    /// case-sensitive.
    /// </summary>
    static bool IsBuiltInField(string name)
    {
      if (0 == String.Compare(tag_filename, name))
        return true;
      if (0 == String.Compare(tag_filehash, name))
        return true;
      if (0 == String.Compare(tag_instance, name))
        return true;
      if (0 == String.Compare(tag_preset, name))
        return true;
      if (0 == String.Compare(tag_outputsize, name))
        return true;
      if (0 == String.Compare(tag_random_seed, name))
        return true;
      if (0 == String.Compare(tag_temp_tex_crc, name))
        return true;
      if (0 == String.Compare(tag_embed_sbsar, name))
        return true;
      if (0 == String.Compare(tag_displacement_multiplier, name))
        return true;
      return false;
    }


    // render content overrides
    public override string TypeName { get { return "Substance"; } }
    public override string TypeDescription { get { return "Substance material"; } }

    /// <summary>
    /// Creates only the built-in fields, with defaults; the output size comes from the plugin
    /// setting. Fields specific to a graph are added later by CreateOrSetFields.
    /// </summary>
    public SubstanceMaterial()
    {
      Fields.AddFilename(tag_filename, "", "", 0);
      Fields.Add(tag_filehash, "");
      Fields.Add(tag_instance, "");
      Fields.Add(tag_preset, "");
      Fields.Add(tag_outputsize, SubstancePlugin.Instance.TexturePixelSize());
      Fields.Add(tag_displacement_multiplier, 1.0f);
      Fields.Add(tag_random_seed, 0);
      Fields.Add(tag_temp_tex_crc, "");
      Fields.Add(tag_embed_sbsar, true);

      // Adds no styles and removes the TextureSpace style from this content.
      ModifyRenderContentStyles(RenderContentStyles.None, RenderContentStyles.TextureSpace);
    }

    // helpers
    public FileWrapper FileWrapper(bool push_fields)
    {
      // Returns the shared wrapper for the stored .sbsar path, or null when the field is missing,
      // the file can't be found, or opening fails. With push_fields set, the current field values
      // are also written into the graph before the wrapper is returned.
      var filename = "";
      if (!Fields.TryGetValue(tag_filename, out filename))
        return null;
      // A stored path that doesn't exist as written is resolved with Rhino's FindFile. The search
      // runs against the material's document, or against the active document when the material
      // isn't in one.
      if (!File.Exists(filename))
      {
        //the path may be stored in a relative form, try to find the file
        filename = Rhino.Render.Utilities.FindFile((DocumentAssoc == null) ? RhinoDoc.ActiveDoc : DocumentAssoc, filename);
        if (!File.Exists(filename))
          return null;
      }

      // The cache key is the file's hash, not its path. An edited file at the same path therefore
      // gets a new wrapper, while the wrapper for its old contents stays cached.
      var hash = SubstanceUtilities.ComputeFileHash(filename);
      FileWrapper fw = null;

      if (!m_file_wrappers.TryGetValue(hash, out fw))
      {
        fw = new FileWrapper(filename);
        // A wrapper that fails to open is disposed and never cached, so the next call tries again.
        if (!fw.Open())
        {
          fw.Dispose();
          return null;
        }
        m_file_wrappers.Add(hash, fw);
      }

      // Pushing calls GraphInstance, which can rebuild the fields before their values are copied
      // into the graph.
      if (push_fields)
        PushInputFieldsToSubstance(fw);

      return fw;
    }

    public GraphInstance GraphInstance(FileWrapper file_wrapper)
    {
      // Resolves the stored package URL to a graph, falling back to the file's first graph when
      // the URL isn't found. When the graph or the file hash changed, all graph fields are
      // recreated with the graph's values, then same-named old fields of a matching type have
      // their values restored.
      if (file_wrapper == null)
        return null;

      if (file_wrapper.InstanceCount() <= 0)
        return null;

      bool file_hash_changed = false;
      bool graph_changed = false;
      string file_hash = "";

      // The stored hash is compared with a hash recomputed from the wrapper's source on every
      // call; without the field, the file is never treated as changed.
      var hash_field = Fields.GetField(tag_filehash);
      if (hash_field != null)
      {
        var current_file_hash = hash_field.GetValue<string>();

        file_hash = SubstanceUtilities.ComputeFileHashAsString(file_wrapper.Source());

        if (!current_file_hash.SequenceEqual(file_hash))
          file_hash_changed = true;
      }


      // lookup package url first
      var package_url = GraphInstanceFieldValue();
      var idx = file_wrapper.InstanceLookup(package_url);
      // A URL that isn't in the file, for example after the graph was removed from the .sbsar,
      // selects graph 0 and records its URL below.
      if (idx < 0)
      {
        idx = 0;
        graph_changed = true;
      }

      var graph_instance = file_wrapper.InstanceAt(idx);
      if (graph_instance == null)
        return null;

      if (graph_changed || file_hash_changed)
      {
        // update fields
        // copy old material
        var old = MakeCopy();
        // The whole rebuild runs under the Ignore change context, paired with the EndChange below.
        BeginChange(ChangeContexts.Ignore);
        if (graph_changed)
          Fields.Set(tag_instance, graph_instance.Description().PackageUrl());
        if (file_hash_changed)
          Fields.Set(tag_filehash, file_hash);
        // The new instance URL and hash are set first because they are built-in fields and survive
        // this removal. CreateOrSetFields with create set then adds fresh fields with the graph's
        // values.
        RemoveAllFields();
        CreateOrSetFields(graph_instance, true);

        // check if old fields can be applied
        if (old != null)
        {
          foreach (var field in old.Fields)
          {
            // Only values of type float, int, Color4f and bool are carried over. String fields
            // such as image filenames keep the new graph's value, and fields absent from the new
            // graph are dropped.
            if (!IsBuiltInField(field.Name) && Fields.ContainsField(field.Name))
            {
              object field_value = field.ValueAsObject();
              if (field_value != null)
              {
                var type = field_value.GetType();
                if (type == typeof(float))
                {
                  var value = field.GetValue<float>();
                  Fields.Set(field.Name, value);
                }
                else if (type == typeof(int))
                {
                  var value = field.GetValue<int>();
                  Fields.Set(field.Name, value);
                }
                else if (type == typeof(Color4f))
                {
                  var value = field.GetValue<Color4f>();
                  Fields.Set(field.Name, value);
                }
                else if (type == typeof(bool))
                {
                  var value = field.GetValue<bool>();
                  Fields.Set(field.Name, value);
                }
              }
            }
          }
          old.Dispose();
        }
        EndChange();
      }

      return graph_instance;
    }



    /// <summary>
    /// Returns the stored package URL, or an empty string when the field doesn't exist.
    /// </summary>
    public string GraphInstanceFieldValue()
    {
      var field = Fields.GetField(tag_instance);
      if (field == null)
        return "";
      return field.GetValue<string>();
    }

    public override bool Icon(Size size, out System.Drawing.Bitmap bitmap)
    {
      // All three icon overrides return this embedded logo at the requested size, so no preview
      // render is needed for an icon.
      bitmap = DrawingUtilities.BitmapFromIconResource("Substance.Resources.Substance_logo.ico", size, null);
      return true;
    }

    public override bool VirtualIcon(Size size, out System.Drawing.Bitmap bitmap)
    {
      return Icon(size, out bitmap);
    }

    public override bool DynamicIcon(Size size, out System.Drawing.Bitmap bitmap, DynamicIconUsage usage)
    {
      return Icon(size, out bitmap);
    }

    public override UInt64 GetUiHash()
    {
      // Returns 0 when there is no file; otherwise the UI hash changes when the wrapper's source
      // changes.
      var file_wrapper = FileWrapper(false);
      if (file_wrapper == null)
        return 0;

      // The int hash is reinterpreted as uint before widening, so -1 becomes 4294967295 rather
      // than sign-extending to 64 bits.
      return (uint)file_wrapper.Source().GetHashCode();
    }


    public static bool SelectFileDlg(ref string filename)
    {
      // The filter limits the choice to .sbsar files, and filename is written only when the user
      // confirms.
      Rhino.UI.OpenFileDialog dlg = new Rhino.UI.OpenFileDialog();
      dlg.Filter = "Substance materials (*.sbsar)|*.sbsar";
      dlg.DefaultExt = "sbsar";
      if (dlg.ShowOpenDialog())
      {
        filename = dlg.FileName;
        return true;
      }
      return false;
    }

    void RemoveAllFields()
    {
      // Names are collected first and removed afterwards, so the field collection isn't modified
      // while it is being enumerated. Built-in fields are kept.
      var list_of_fields_to_remove = new List<string>();

      // move all fields we want to remove
      var enumerator = Fields.GetEnumerator();
      while (enumerator.MoveNext())
      {
        var field = enumerator.Current;
        if (!IsBuiltInField(field.Name))
          list_of_fields_to_remove.Add(field.Name);
      }
      enumerator.Dispose();
      // now remove them
      foreach (var field in list_of_fields_to_remove)
        Fields.RemoveField(field);
    }

    public bool SetFile(String filename)
    {
      // Fields are cleared before the file is checked, so a file that fails to open leaves the
      // material with only its built-in fields.
      RemoveAllFields();

      // Uses a private wrapper rather than the cached one, only to read the first graph; it is
      // disposed at the end, and later calls to FileWrapper open the cached copy.
      var file_wrapper = new FileWrapper(filename);
      if (!file_wrapper.Open())
      {
        file_wrapper.Dispose();
        return false;
      }
      // check that the file has at least one instance
      if (file_wrapper.InstanceCount() < 0)
      {
        file_wrapper.Dispose();
        return false;
      }

      var instance = file_wrapper.InstanceAt(0);
      if (instance == null)
      {
        file_wrapper.Dispose();
        return false;
      }

      Fields.Set(tag_filename, file_wrapper.Source());
      Fields.Set(tag_filehash, SubstanceUtilities.ComputeFileHashAsString(file_wrapper.Source()));
      Fields.Set(tag_instance, instance.Description().PackageUrl());

      // The built-in fields are reset to the same defaults as the constructor uses, so nothing
      // from a previous file carries over.
      Fields.Set(tag_outputsize, SubstancePlugin.Instance.TexturePixelSize());
      Fields.Set(tag_displacement_multiplier, 1.0f);
      Fields.Set(tag_random_seed, 0);
      Fields.Set(tag_temp_tex_crc, "");
      Fields.Set(tag_embed_sbsar, true);

      var success = CreateOrSetFields(instance, true);

      // The graph's label becomes the material name only when the material has no name yet.
      if (string.IsNullOrEmpty(Name))
        Name = instance.Description().Label();


      file_wrapper.Dispose();


      return true;
    }

    public bool SetInstance(string package_url)
    {
      // Switches to another graph in the same file. Returns false when the URL isn't in the file;
      // otherwise the fields are recreated with the new graph's values and no old values are
      // carried over.
      var file_wrapper = this.FileWrapper(false);
      if (file_wrapper == null)
        return false;

      var instance_index = file_wrapper.InstanceLookup(package_url);
      if (instance_index < 0)
        return false;

      var instance = file_wrapper.InstanceAt(instance_index);
      if (instance == null)
        return false;

      // Set before RemoveAllFields, which keeps it as a built-in field.
      Fields.Set(tag_instance, instance.Description().PackageUrl());
      RemoveAllFields();
      CreateOrSetFields(instance, true);

      return true;
    }


    protected override void OnAddUserInterfaceSections()
    {
      // The general section comes first, then one automatic section per graph group except
      // "Channels", then the texture toggles, then the advanced and info sections.
      AddUserInterfaceSection(new SubstanceGeneralSection());

      var file_wrapper = this.FileWrapper(false);
      if (file_wrapper != null)
      {
        var graph_instance = this.GraphInstance(file_wrapper);
        if (graph_instance != null)
        {
          var groups = graph_instance.Groups();

          for (int i = 0; i < groups.Count(); i++)
          {
            if (0 != String.Compare(groups[i], "Channels"))
              AddAutomaticUserInterfaceSection(groups[i], i);
          }

          // The id groups.Count() matches textures_group_index in CreateOrSetFields, where the
          // output toggle fields are created.
          AddAutomaticUserInterfaceSection("Textures", groups.Count());
        }
      }

      AddUserInterfaceSection(new SubstanceAdvancedSection());
      AddUserInterfaceSection(new SubstanceInfoSection());
    }

    protected override bool OnGetDefaultsInteractive()
    {
      // When the material is created interactively, the user must pick a file; cancelling the
      // dialog returns false.
      String filename = "";
      if (!SelectFileDlg(ref filename))
        return false;

      return SetFile(filename);
    }

    public uint CalculateTextureHash()
    {
      // Folds every field into a CRC32, in field enumeration order, starting from this fixed seed;
      // the result names the texture cache folder. Fields with the exclude prefix are skipped.
      // Built-in int fields such as output size and random seed are still hashed, so changing
      // either one moves the cache. Only the string branch checks IsBuiltInField.
      uint crc = 0x12341234;

      foreach (var field in Fields)
      {
        // skip these fields
        if (field.Name.StartsWith(SubstanceMaterial.tag_exclude_crc))
          continue;

        var field_value = field.ValueAsObject();
        if (field_value != null)
        {
          var type = field_value.GetType();
          if (type == typeof(float))
          {
            float v = field.GetValue<float>();
            crc = RhinoMath.CRC32(crc, v);
          }
          else if (type == typeof(int))
          {
            int v = field.GetValue<int>();
            crc = RhinoMath.CRC32(crc, v);
          }
          else if (type == typeof(Color4f))
          {
            var v = field.GetValue<Color4f>();
            crc = RhinoMath.CRC32(crc, v.R);
            crc = RhinoMath.CRC32(crc, v.G);
            crc = RhinoMath.CRC32(crc, v.B);
            crc = RhinoMath.CRC32(crc, v.A);

            // Color fields also hash their child slot state and amount, so toggling or weighting a
            // child texture changes the CRC.
            var checked_on = ChildSlotOn(field.Name);
            crc = RhinoMath.CRC32(crc, checked_on ? 1 : 0);

            var amount = ChildSlotAmount(field.Name);
            crc = RhinoMath.CRC32(crc, amount);
          }
          else if (type == typeof(bool))
          {
            var v = field.GetValue<bool>();
            crc = RhinoMath.CRC32(crc, v ? 1 : 0);
          }

          // This is a separate check, not an else branch; only string values can reach it, for
          // example image input filenames.
          if (type == typeof(string))
          {
            // exclude built-in strings e.g. filename, they should not influence crc
            if (!IsBuiltInField(field.Name))
            {
              var str = field.GetValue<string>();
              // The text's UTF-8 bytes are hashed, not string.GetHashCode, so the cache folder
              // keyed on it is found again in a later session.
              crc = RhinoMath.CRC32(crc, System.Text.Encoding.UTF8.GetBytes(str));
            }
          }
        }
      }

      return crc;
    }

    bool IsWidgetTypeSupported(GraphInput.WidgetTypes type)
    {
      // Combobox inputs get no field, so they keep whatever value the graph holds.
      if (GraphInput.WidgetTypes.Combobox == type)
        return false;
      return true;
    }

    void GetInputMinMax(GraphInput input, out object min_out, out object max_out)
    {
      // Both outputs stay null for non-numerical inputs, for inputs without a range, and for value
      // types other than Float and Integer; a null bound creates the field without that limit.
      min_out = null;
      max_out = null;

      if (!input.IsNumerical())
        return;

      string min = "";
      string max = "";
      if (!input.MinMax(ref min, ref max))
        return;

      var value_type = input.ValueType();
      if (GraphInput.ValueTypes.Float == value_type)
      {
        List<Single> vmin = null;
        List<Single> vmax = null;
        // The bound string is split on '|' and only the first parsed value is used.
        if (SubstanceUtilities.StringToValue.TryGetFloats(min, '|', 1, out vmin))
          min_out = vmin[0];
        if (SubstanceUtilities.StringToValue.TryGetFloats(max, '|', 1, out vmax))
          max_out = vmax[0];
      }
      else if (GraphInput.ValueTypes.Integer == value_type)
      {
        List<Int32> vmin = null;
        List<Int32> vmax = null;
        if (SubstanceUtilities.StringToValue.TryGetIntegers(min, '|', 1, out vmin))
          min_out = vmin[0];
        if (SubstanceUtilities.StringToValue.TryGetIntegers(max, '|', 1, out vmax))
          max_out = vmax[0];
      }
    }


    bool CreateOrSetFields(GraphInstance instance, bool create)
    {
      if (instance == null)
        return false;

      // get all inputs
      List<GraphInput> inputs = instance.Inputs();
      if (inputs.Count() <= 0)
        return false; // no inputs no fields creation

      BeginCreateDynamicFields(true);

      List<String> groups = instance.Groups();

      foreach (var input in inputs)
      {
        GraphInput.ValueTypes input_type = input.ValueType();
        var value = input.GetValue();
        // Field names come from the input ids, which is how PushInputFieldsToSubstance and
        // ShowHideParameters find each field's input again.
        var field_id = input.IdAsStringWithPrefix();
        var field_label = input.Label();

        var group = input.Group();

        var widget_type = input.WidgetType();
        if (!IsWidgetTypeSupported(widget_type))
          continue; // we do not want to create this type of input

        // Inputs in the "Channels" group get no field, matching the group that
        // OnAddUserInterfaceSections leaves out.
        if (0 == String.Compare(group, "Channels"))
          continue; // skip channels, we have output channels

        // Inputs without a group are placed under the graph's label; when that label isn't one of
        // the groups, FindIndex fails and the input falls into section 0.
        if (String.IsNullOrEmpty(group))
          group = instance.Description().Label(); // group can be empty, show them in section with graph's name

        var group_index = groups.FindIndex(s => { return s == group; });
        if (group_index < 0)
          group_index = 0;

        if (group_index >= 0)
        {
          // Float3 and Float4 inputs get a field only when their widget is a color and the value
          // parses, so non-color vector inputs are not exposed.
          if (GraphInput.ValueTypes.Float3 == input_type)
          {
            Eto.Drawing.Color color;
            if (GraphInput.WidgetTypes.Color == widget_type && SubstanceUtilities.StringToValue.TryGetColor(value, out color))
            {
              // Eto color components are floats, so they map directly onto Color4f.
              var clr = new Color4f(color.R, color.G, color.B, color.A);
              if (create)
                CreateDynamicField(field_id, field_label, field_label, clr, null, null, group_index);
              else
              {
                if (Fields.ContainsField(field_id))
                  Fields.Set(field_id, clr);
              }
            }
          }
          else if (GraphInput.ValueTypes.Float4 == input_type)
          {
            Eto.Drawing.Color color;
            if (GraphInput.WidgetTypes.Color == widget_type && SubstanceUtilities.StringToValue.TryGetColorWithAlpha(value, out color))
            {
              var clr = new Color4f(color.R, color.G, color.B, color.A);
              if (create)
                CreateDynamicField(field_id, field_label, field_label, clr, null, null, group_index);
              else
              {
                if (Fields.ContainsField(field_id))
                  Fields.Set(field_id, clr);
              }
            }
          }
          else if (GraphInput.ValueTypes.Float == input_type)
          {
            // Parsed with the invariant culture because the graph writes '.' decimals; text that
            // isn't a number throws FormatException.
            var fval = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

            if (create)
            {
              object min = null;
              object max = null;
              GetInputMinMax(input, out min, out max);

              CreateDynamicField(field_id, field_label, field_label, fval, min, max, group_index);
            }
            else
            {
              if (Fields.ContainsField(field_id))
                Fields.Set(field_id, fval);
            }

          }
          else if (GraphInput.ValueTypes.Integer == input_type)
          {
            var ival = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            // Toggle inputs become bool fields, where any value above zero is on: "1" gives true
            // and "0" gives false. PushInputFieldsToSubstance turns them back into 1 or 0.
            if (GraphInput.WidgetTypes.Togglebutton == widget_type)
            {
              var switchval = ival > 0;

              if (create)
                CreateDynamicField(field_id, field_label, field_label, switchval, null, null, group_index);
              else
              {
                if (Fields.ContainsField(field_id))
                  Fields.Set(field_id, switchval);
              }
            }
            else
            {
              if (create)
              {
                object min = null;
                object max = null;
                GetInputMinMax(input, out min, out max);

                CreateDynamicField(field_id, field_label, field_label, ival, min, max, group_index);
              }
              else
              {
                if (Fields.ContainsField(field_id))
                  Fields.Set(field_id, ival);
              }
            }
          }
          else if (GraphInput.ValueTypes.Image == input_type)
          {
            // Image inputs are stored as string fields with a "_Filename" suffix, which
            // PushInputFieldsToSubstance strips to find the input again.
            if (create)
              CreateDynamicField(field_id + "_Filename", field_label, field_label, value, null, null, group_index);
            else
            {
              if (Fields.ContainsField(field_id + "_Filename"))
                Fields.Set(field_id + "_Filename", value);
            }
          }
        }
      }

      // One past the last graph group, matching the "Textures" section that
      // OnAddUserInterfaceSections adds.
      var textures_group_index = groups.Count();

      // each output is controlled by bool switch
      // all outputs start with tag_exclude_crc = "sub-crc-exclude-"
      var outputs = instance.TexturedOutputs(true);
      foreach (var output in outputs)
      {
        // AssignToSimulation reads the field as the texture's Enabled state.
        bool enabled = output.Enabled;
        // The toggle's name carries the exclude prefix, so switching an output on or off doesn't
        // change the cache CRC.
        string field_name = tag_exclude_crc + output.Id().ToString();
        string field_label = output.Label();
        if (create)
          CreateDynamicField(field_name, field_label, field_label, enabled, null, null, textures_group_index);
        else
        {
          if (Fields.ContainsField(field_name))
            Fields.Set(field_name, enabled);
        }
      }

      // setup visibility index
      if (create)
        ShowHideParameters();

      EndCreateDynamicFields();

      return true;
    }

    bool UpdateTextures(FileWrapper file_wrapper, PhysicallyBasedMaterial simulatedMaterial)
    {
      // Renders only when no images exist for the current CRC, then assigns either the new images
      // or the cached ones. The render's result isn't checked here, because AssignToSimulation
      // checks again that the files exist.
      if (file_wrapper == null)
        return false;

      var current_texture_crc = CalculateTextureHash();
      if (!ImagesAvailable(file_wrapper, current_texture_crc))
      {
        PushInputFieldsToSubstance(file_wrapper);
        var success = RenderTextures(simulatedMaterial, file_wrapper);
      }

      AssignToSimulation(file_wrapper, simulatedMaterial); // assign new ones or old ones
      return true;
    }

    bool PushInputFieldsToSubstance(FileWrapper file_wrapper)
    {
      int instance_count = file_wrapper.InstanceCount();
      if (instance_count <= 0)
        return false; // no instances no magic

      var instance = this.GraphInstance(file_wrapper);
      if (instance == null)
        return false;

      var inputs = instance.Inputs();

      foreach (var field in Fields)
      {
        string field_name = field.Name;
        if (IsBuiltInField(field_name))
          continue;

        // An exact id match is tried first; fields that match no input are skipped.
        GraphInput fi = inputs.Find(x => x.IdAsStringWithPrefix() == field_name);
        // above search on field name failed, try to cut the end 
        // (e.g. normal is added with suffix _Filename while graph input is just normal)
        if (fi == null)
        {
          // For example, "normal_Filename" becomes "normal"; only the last occurrence of the
          // suffix is cut.
          string addon = @"_Filename";
          if (field_name.EndsWith(addon))
            field_name = field_name.Substring(0, field_name.LastIndexOf(addon));
          fi = inputs.Find(x => x.IdAsStringWithPrefix() == field_name);
        }
        if (fi != null)
        {
          var it = fi.ValueType();
          var wt = fi.WidgetType();
          if (GraphInput.ValueTypes.Float3 == it)
          {
            var clr = field.GetValue<Color4f>();
            // A color (1, 0.5, 0.25, a) is written as "1,0.5,0.25" with alpha dropped. The
            // invariant culture keeps '.' as the decimal mark in any locale.
            var str = String.Format(System.Globalization.CultureInfo.InvariantCulture, @"{0},{1},{2}", clr.R.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat),
              clr.G.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat),
              clr.B.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));

            fi.SetValue(str);
          }
          else if (GraphInput.ValueTypes.Float4 == it)
          {
            var clr = field.GetValue<Color4f>();
            var str = String.Format(System.Globalization.CultureInfo.InvariantCulture, @"{0},{1},{2},{3}", clr.R.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat),
              clr.G.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat),
              clr.B.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat),
              clr.A.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            fi.SetValue(str);
          }
          else if (GraphInput.ValueTypes.Float == it)
          {
            var val = field.GetValue<float>();

            var str = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", val.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            fi.SetValue(str);
          }
          else if (GraphInput.ValueTypes.Integer == it)
          {
            int val = 0;
            // Toggle fields are bools and are sent to the graph as 1 or 0.
            if (GraphInput.WidgetTypes.Togglebutton == wt)
              val = field.GetValue<bool>() ? 1 : 0;
            else
              val = field.GetValue<int>();

            var str = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", val.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
            fi.SetValue(str);
          }
          else if (GraphInput.ValueTypes.Image == it)
          {
            var val = field.GetValue<string>();
            // A null image string is skipped, so the graph keeps its current image.
            if (val != null)
              fi.SetValue(val);
          }
        }
      }




      int texture_size = SubstancePlugin.Instance.TexturePixelSize();
      Fields.TryGetValue(tag_outputsize, out texture_size);

      int random_seed = 0;
      Fields.TryGetValue(tag_random_seed, out random_seed);

      // now reflect the filewrapper's data to substance
      for (int i = 0; i < instance_count; i++)
      {
        var current_instance = file_wrapper.InstanceAt(i);

        if (current_instance != null)
        {
          current_instance.TextureSize = texture_size;
          current_instance.RandomSeed = random_seed;
        }
      }
      return true;
    }

    public override IEnumerable<string> FilesToEmbed
    {
      get
      {
        // Lists the .sbsar file when embedding is on, plus the cached TIFFs for the current CRC,
        // but only when all of them already exist. No rendering happens here. FileWrapper(true)
        // still pushes the field values into the graph as a side effect.
        var files = new List<string>();
        if (EmbedSbsar)
        {
          var sbsfilename = "";
          if (this.Fields.TryGetValue(tag_filename, out sbsfilename))
            files.Add(sbsfilename);
        }

        var current_texture_crc = CalculateTextureHash();

        var file_wrapper = FileWrapper(true);

        if (file_wrapper != null && ImagesAvailable(file_wrapper, current_texture_crc))
        {
          var rendered_images = RenderedImages(file_wrapper, current_texture_crc);
          if (rendered_images != null)
          {
            foreach (string path in rendered_images)
              files.Add(path);
          }
        }

        return files;
      }
    }

    public bool SetToDefaults()
    {
      // Resets every input of the resolved graph, then copies the graph's values into the existing
      // fields without creating any. Output toggles are also re-read from each output's Enabled
      // state.
      var file_wrapper = this.FileWrapper(false);
      if (file_wrapper == null)
        return false;
      var instance = this.GraphInstance(file_wrapper);
      if (instance == null)
        return false;

      var inputs = instance.Inputs();
      foreach (var input in inputs)
        input.Reset();

      return CreateOrSetFields(instance, false);
    }

    /// <summary>
    /// Returns the stored .sbsar path as it was saved, which may be relative.
    /// </summary>
    public string SbsarFilename
    {
      get
      {
        var filename = "";
        Fields.TryGetValue(tag_filename, out filename);
        return filename;
      }
    }

    public string Instance
    {
      get
      {
        var instance = "";
        Fields.TryGetValue(tag_instance, out instance);
        return instance;
      }
    }

    public float DisplacementAmount
    {
      get
      {
        // The default of 1.0 matches the value that the constructor and SetFile store.
        var amount = 1.0f;
        Fields.TryGetValue(tag_displacement_multiplier, out amount);
        return amount;
      }
      set
      {
        Fields.Set(tag_displacement_multiplier, value);
      }
    }

    public int RandomSeed
    {
      get
      {
        var seed = 0;
        Fields.TryGetValue(tag_random_seed, out seed);
        return seed;
      }
      set
      {
        Fields.Set(tag_random_seed, value);
      }
    }

    public bool EmbedSbsar
    {
      get
      {
        var e = true;
        Fields.TryGetValue(tag_embed_sbsar, out e);
        return e;
      }
      set
      {
        Fields.Set(tag_embed_sbsar, value);
      }
    }

    public UInt32 PreviousTextureCrc
    {
      // Stored as a decimal string, for example 305402420 becomes "305402420" and back. An empty
      // string reads as 0, and non-numeric text makes Convert.ToUInt32 throw.
      get
      {
        var crc = "";
        Fields.TryGetValue(tag_temp_tex_crc, out crc);
        if (String.IsNullOrEmpty(crc))
          return 0;
        return Convert.ToUInt32(crc);
      }
      set
      {
        var str = Convert.ToString(value);
        Fields.Set(tag_temp_tex_crc, str);
      }
    }

    public int TextureSize
    {
      get
      {
        // The plugin's pixel size is used as the default when no stored size is found.
        var size = SubstancePlugin.Instance.TexturePixelSize();
        Fields.TryGetValue(tag_outputsize, out size);
        return size;
      }
      set
      {
        Fields.Set(tag_outputsize, value);
      }
    }

    public bool ApplyPreset(String preset)
    {
      var fw = this.FileWrapper(false);
      if (fw == null)
        return false;

      var idx = fw.InstanceLookup(GraphInstanceFieldValue());
      if (idx < 0)
        return false;

      var ginstance = fw.InstanceAt(idx);
      if (ginstance == null)
        return false;

      if (!fw.ApplyPreset(idx, preset))
        return false;

      return CreateOrSetFields(ginstance, false);
    }

    public void ShowHideParameters()
    {
      var fw = FileWrapper(true);
      if (fw == null)
        return;

      var inst = this.GraphInstance(fw);
      if (inst == null)
        return;

      // hide/show non-texture inputs according to GUI settings of the graph
      foreach (var input in inst.Inputs())
      {
        var rf = Fields.GetField(input.IdAsStringWithPrefix());
        if (rf != null)
        {
          var hidden = !input.IsVisible();
          if (rf.IsHiddenInAutoUI != hidden)
            rf.IsHiddenInAutoUI = hidden;
        }
      }
      // hide/show texture outputs 
      var outputs = inst.TexturedOutputs(true);
      foreach (var output in outputs)
      {
        var rf = Fields.GetField(tag_exclude_crc + output.Id().ToString());
        if (rf != null)
        {
          // if channel has unsupported input data (like image), do not show
          if (!SubstanceUtilities.IsChannelSupported(output.ChannelUsage()))
          {
            rf.IsHiddenInAutoUI = true;
          }
          else
          {
            // diffuse must be exclusively or diffuse or base color so if base color exists we hide diffuse
            if (SubstanceInterface.ChannelUse.Channel_Diffuse == output.ChannelUsage())
              rf.IsHiddenInAutoUI = (outputs.FindIndex(x => x.ChannelUsage() == SubstanceInterface.ChannelUse.Channel_BaseColor) >= 0);
            // bump must be exclusively or normal or bump so if normal exists we hide bump
            else if (SubstanceInterface.ChannelUse.Channel_Bump == output.ChannelUsage())
              rf.IsHiddenInAutoUI = (outputs.FindIndex(x => x.ChannelUsage() == SubstanceInterface.ChannelUse.Channel_Normal) >= 0);
            // displacement must be exclusively or displacement or height so if height exists we hide displacement
            else if (SubstanceInterface.ChannelUse.Channel_Displacement == output.ChannelUsage())
              rf.IsHiddenInAutoUI = (outputs.FindIndex(x => x.ChannelUsage() == SubstanceInterface.ChannelUse.Channel_Height) >= 0);
          }
        }
      }
    }

    IEnumerable<string> RenderedImages(FileWrapper file_wrapper, UInt32 texture_crc)
    {
      var instance = this.GraphInstance(file_wrapper);
      if (instance == null)
        return new string[0];


      // The label is lowercased with spaces replaced by underscores; CopyRenderedImages and
      // CreateImages build names the same way and must stay in step with this.
      var filename = instance.Description().Label();
      filename = filename.Replace(" ", "_");
      filename = filename.ToLower();

      // UInt32.GetHashCode returns the same bits as an int, and "X2" prints them as uppercase hex
      // with at least two digits, so a CRC of 0xA1 gives "A1".
      String crc_str = texture_crc.GetHashCode().ToString("X2");

      var destination_folder = SubstanceUtilities.FolderForTextures(instance, crc_str, false);

      var lst = new List<string>();

      var outputs = instance.TexturedOutputs(true);
      foreach (var output in outputs)
      {
        if (output.Enabled)
        {
          var id = output.UserFriendlyId();

          // For a label "Rust Metal", CRC "A1" and output id "n", the file is
          // "rust_metal_A1_n.tiff". AssignToSimulation recovers the id from after the last '_', so
          // the id must not contain one.
          String outputpath = destination_folder + filename + @"_" + crc_str + @"_" + id + @".tiff";

          lst.Add(outputpath);
        }
      }
      return lst;
    }

    bool CopyRenderedImages(FileWrapper file_wrapper, UInt32 source_texture_cache_crc, UInt32 destination_texture_cache_crc)
    {
      var instance = this.GraphInstance(file_wrapper);
      if (instance == null)
        return false;

      var filename = instance.Description().Label();
      filename = filename.Replace(" ", "_");
      filename = filename.ToLower();

      String old_crc_string = source_texture_cache_crc.GetHashCode().ToString("X2");
      String new_crc_string = destination_texture_cache_crc.GetHashCode().ToString("X2");

      var old_folder = SubstanceUtilities.FolderForTextures(instance, old_crc_string, false);
      var new_folder = SubstanceUtilities.FolderForTextures(instance, new_crc_string, true);

      var outputs = instance.TexturedOutputs(true);
      foreach (var output in outputs)
      {
        if (output.Enabled)
        {
          var id = output.UserFriendlyId();

          String old_path = old_folder + filename + @"_" + old_crc_string + @"_" + id + @".tiff";
          String new_path = new_folder + filename + @"_" + new_crc_string + @"_" + id + @".tiff";

          System.IO.File.Copy(old_path, new_path, true);
        }
      }

      return true;
    }

    bool AssignToSimulation(FileWrapper file_wrapper, PhysicallyBasedMaterial simulatedMaterial)
    {
      if (file_wrapper == null)
        return false;

      var current_texture_crc = this.CalculateTextureHash();
      if (!ImagesAvailable(file_wrapper, current_texture_crc))
      {
        // images are not available in the first place
        return false;
      }

      var instance = this.GraphInstance(file_wrapper);
      if (instance == null)
        return false;

      var renders = RenderedImages(file_wrapper, current_texture_crc);
      if (renders == null)
        return false;

      foreach (var render_path in renders)
      {
        var b = render_path.LastIndexOf('_');
        var e = render_path.LastIndexOf('.');
        if (b >= 0 && e >= 0)
        {
          // The text between the last '_' and the last '.' is the output id:
          // "rust_metal_A1_n.tiff" gives "n".
          var tex_type = render_path.Substring(b + 1, e - (b + 1));


          var output = instance.TexturedOutputs(true).Find(x => x.UserFriendlyId() == tex_type);

          if (output != null)
          {
            // Stays enabled when the toggle field doesn't exist.
            bool slot_enabled = true;
            var field_id = SubstanceMaterial.tag_exclude_crc + output.IdAsString();
            var field = Fields.GetField(field_id);
            if (field != null)
              slot_enabled = field.GetValue<bool>();

            Texture texture = new Texture();

            texture.Enabled = slot_enabled;
            texture.FileName = render_path;

            // Displacement strength is the multiplier, times the graph's physical depth when that
            // depth is positive, treated as centimeters and converted to model units. For example,
            // multiplier 1 and depth 2 in a meter model give 2 × 0.01 = 0.02.
            if(Rhino.Render.ParameterNames.PhysicallyBased.Displacement.CompareTo(SubstanceUtilities.ChildSlotNameFromSubstanceType(output.ChannelUsage())) == 0)
            {
              float displacement_amount = DisplacementAmount;
              float width, height, depth;
              instance.Description().PhysicalSize(out width, out height, out depth);
              if (depth > 0)
                displacement_amount *= depth;

              RhinoDoc doc = DocumentAssoc ?? RhinoDoc.ActiveDoc;
              if (doc != null)
              {
                var blend_constant_A1 = 0.0;
                var blend_constant_A2 = 0.0;
                var blend_constant_A3 = 0.0;
                var blend_constant_A4 = 0.0;
                var blend_constant_B = 0.0;
                // The existing blend values are read first so that only A1 is replaced.
                texture.GetAlphaBlendValues(out blend_constant_A1, out blend_constant_A2, out blend_constant_A3, out blend_constant_A4, out blend_constant_B);
                blend_constant_A1 = RhinoMath.UnitScale(UnitSystem.Centimeters, doc.ModelUnitSystem) * displacement_amount;
                texture.SetAlphaBlendValues(blend_constant_A1, blend_constant_A2, blend_constant_A3, blend_constant_A4, blend_constant_B);
              }
            }

            TextureType type = SubstanceUtilities.TextureTypeFromSubstanceType(output.ChannelUsage());
            if (type != TextureType.None)
              simulatedMaterial.SetTexture(texture, type);
          }
        }
      }
      return true;
    }

    bool ImagesAvailable(FileWrapper file_wrapper, uint texture_crc)
    {
      // Availability depends only on the files existing at the expected paths.
      var image_paths = RenderedImages(file_wrapper, texture_crc);
      foreach (string image_path in image_paths)
      {
        if (String.IsNullOrEmpty(image_path))
          return false;
        if (!System.IO.File.Exists(image_path))
          return false;
      }

      return true;
    }


    static bool SaveAsUncompressedTiff(string path, Bitmap bmp)
    {
      ImageCodecInfo myImageCodecInfo;
      System.Drawing.Imaging.Encoder myEncoder;
      EncoderParameter myEncoderParameter;
      EncoderParameters myEncoderParameters;

      // Get an ImageCodecInfo object that represents the TIFF codec.
      myImageCodecInfo = GetEncoder(ImageFormat.Tiff);
      if (myImageCodecInfo == null)
        return false;

      // Create an Encoder object based on the GUID

      // for the compression parameter category.
      myEncoder = System.Drawing.Imaging.Encoder.Compression;

      // Create an EncoderParameters object.
      // An EncoderParameters object has an array of EncoderParameter
      // objects. In this case, there is only one
      // EncoderParameter object in the array.
      myEncoderParameters = new EncoderParameters(1);

      // Save the bitmap as a TIFF file with no compression.
      myEncoderParameter = new EncoderParameter(myEncoder, (long)EncoderValue.CompressionNone);
      myEncoderParameters.Param[0] = myEncoderParameter;
      bmp.Save(path, myImageCodecInfo, myEncoderParameters);

      return true;
    }

    private static ImageCodecInfo GetEncoder(ImageFormat format)
    {
      // Picks the first codec whose FormatID equals the format's GUID, or null when none matches.
      var codecs = ImageCodecInfo.GetImageDecoders();
      foreach (var codec in codecs)
      {
        if (codec.FormatID == format.Guid)
        {
          return codec;
        }
      }
      return null;
    }


    bool CreateImages(FileWrapper file_wrapper, Stopwatch sw, ref long save)
    {
      var instance = this.GraphInstance(file_wrapper);
      if (instance == null)
        return false;

      var filename = instance.Description().Label();
      filename = filename.Replace(" ", "_");
      filename = filename.ToLower();

      // Computed again here, so the fields must not change between the render and this call, or
      // the files would land in a different folder from the one RenderedImages looks in.
      String crc_str = CalculateTextureHash().GetHashCode().ToString("X2");

      var destination_folder = SubstanceUtilities.FolderForTextures(instance, crc_str, true);

      var outputs = instance.TexturedOutputs(true);
      foreach (var output in outputs)
      {
        if (output.Enabled)
        {
          var texture = output.Texture();
          if (texture != null)
          {
            var id = output.UserFriendlyId();
            // The using declaration disposes each bitmap at the end of its loop pass.
            using var bmp = texture.Bitmap();
            if (bmp != null)
            {
              String outputpath = destination_folder + filename + @"_" + crc_str + @"_" + id + @".tiff";
              try
              {
                bmp.Save(outputpath, ImageFormat.Tiff);
              }
              catch (Exception ex)
              {
                HostUtils.ExceptionReport(ex);
              }
            }
          }
        }
      }
      return true;
    }

    bool RenderTextures(PhysicallyBasedMaterial simulatedMaterial, FileWrapper file_wrapper)
    {
      // maybe image metadata with hash is already available
      // quick thing is to check the texture cache for textures with right crc
      var graph_instance = this.GraphInstance(file_wrapper);
      if (graph_instance == null)
        return false;

      Stopwatch sw = null;

      uint texture_crc = 0;
      uint output_crc = 0;
      var prev_texture_crc = this.PreviousTextureCrc;

      // Checks the folder of the last successful render, not the folder for the current CRC.
      var missing_images = !ImagesAvailable(file_wrapper, prev_texture_crc);

      if (!missing_images)
      {
        // no additional rendering is necessary, just copy resulting images
        // create new folder for new images
        // copy old images to new folder with new crc
        // assign images

        var new_texture_crc = CalculateTextureHash();

        // Copying into the new hash folder lets a change that only touches excluded fields, such
        // as an output toggle or the displacement multiplier, reuse the images already rendered.
        // Images left in the new folder by an earlier partial render are overwritten.
        CopyRenderedImages(file_wrapper, prev_texture_crc, new_texture_crc);
      }

      var file_wrappers = new List<FileWrapper> { file_wrapper };
      // The render always runs, even when the cached images were copied; missing_images forces
      // every output to be rendered again, else only outputs whose inputs changed are rendered.
      var success = Renderer.Render(false, file_wrappers, missing_images, ref output_crc, ref texture_crc);
      if (!success)
        return false;



      // we know the real crc now
      this.BeginChange(ChangeContexts.Ignore);
      // Stored under the Ignore change context; the value is the field CRC that RenderedImages and
      // ImagesAvailable use to name the folder.
      this.PreviousTextureCrc = CalculateTextureHash(); // not always output_crc due to displacement scale

      this.EndChange();

      long save_timing = 0;

      // Writes the rendered bitmaps into the folder for the current CRC.
      var res = CreateImages(file_wrapper, sw, ref save_timing);

      return res;
    }

    public override void SimulateMaterial(ref Material simulation, RenderTexture.TextureGeneration tg)
    {
      // The static lock serializes texture generation across all Substance materials, because they
      // share cached wrappers.
      lock (render_lock)
      {
        using (new SubstanceUtilities.RhinoFakeWorkerThread())
        {
          // now do the hard work
          base.SimulateMaterial(ref simulation, tg);

          simulation.ToPhysicallyBased();
          var simulatedMaterial = simulation.PhysicallyBased;

          // main render path
          var file_wrapper = this.FileWrapper(true);

          if (file_wrapper != null)
          {
            switch (tg)
            {
              // Allow renders missing textures, then assigns them. Skip only assigns textures
              // that are already cached. Disallow leaves the simulation without textures.
              case RenderTexture.TextureGeneration.Allow:
                UpdateTextures(file_wrapper, simulatedMaterial);
                break;
              case RenderTexture.TextureGeneration.Skip:
                AssignToSimulation(file_wrapper, simulatedMaterial);
                break;
            }
          }
          return;
        }
      }
    }
  }
}
