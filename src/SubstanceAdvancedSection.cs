/*
 * Shows and edits four settings for the Substance materials in the current render-content
 * selection: texture pixel size, displacement multiplier, random seed and whether the SBSAR file
 * is embedded. The constructor builds the controls, lays them out and only then subscribes to
 * events. When the view model reports a relevant data change, DisplayData reads every selected
 * material and either shows the shared value or a mixed-state marker, then ShowHideControls lets
 * each material update its own parameter visibility. A user edit is written back through the write
 * selection inside one undo record and then committed. Every handler that touches controls or
 * content first unsubscribes the control events and resubscribes afterwards, so the handlers' own
 * control updates do not start further writes.
 */
namespace Substance
{
  using Eto.Drawing;
  using Eto.Forms;

  using Rhino.UI;
  using Rhino.UI.Controls;
  using Rhino.Render;
  using Rhino.ApplicationSettings;

  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// The GUID attribute gives this section class a fixed type identifier.
  /// </summary>
  [Guid("E47A49F1-3F5E-4ADE-9134-CA7202BB8EC1")]
  class SubstanceAdvancedSection : EtoContentUISection2
  {
    /// <summary>
    /// Guards RegisterEvents and UnregisterEvents so each handler is attached at most once and
    /// detached only when attached, which makes repeated or nested calls harmless.
    /// </summary>
    private bool m_events_enabled = false;

    // Form controls
    private DropDown m_texture_size_combo;
    /// <summary>
    /// The displacement and seed editors use the EndOfEdit update mode and show "&lt;Varies&gt;" as
    /// alternate text when the selected materials disagree.
    /// </summary>
    private NumericUpDownWithUnitParsing m_edit_displacement;
    private NumericUpDownWithUnitParsing m_edit_randomseed;
    private Button m_bt_randomseed;

    private Label m_label_texture_size;
    private Label m_label_displacement;
    private Label m_label_randomseed;
    private CheckBox m_check_embed;

    private TableLayout m_core_table;

    /// <summary>
    /// Layout needs the controls to exist, and events are subscribed last so the initial
    /// SelectedKey assignments in both init methods do not write into any material.
    /// </summary>
    public SubstanceAdvancedSection()
    {
      InitializeComponents();
      InitializeLayout();

      RegisterEvents();
    }

    /// <summary>
    /// Detaches every handler before the base disposal so no event reaches a disposed section.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      UnregisterEvents();

      base.Dispose(disposing);
    }

    public override LocalizeStringPair Caption
    {
      get
      {
        string advanced_settings = "Advanced Settings";
        return new LocalizeStringPair(advanced_settings, advanced_settings);
      }
    }

    /// <summary>
    /// Returns the table height plus its vertical padding, scaled by the parent window's logical
    /// pixel size on Windows only. For example, a 120-pixel table with Padding(2) gives 120 + 4 =
    /// 124, and at a pixel size of 1.5 the section reports 186.
    /// </summary>
    public override int SectionHeight
    {
      get
      {
        float logicalpixelsize = 1.0f;

        if (Rhino.Runtime.HostUtils.RunningOnWindows)
        {
          logicalpixelsize = (ParentWindow != null) ? ParentWindow.LogicalPixelSize : 1.0f;
        }

        return (int)((m_core_table.Height + m_core_table.Padding.Size.Height) * logicalpixelsize);
      }
    }

    /// <summary>
    /// Data-provider id used both to fetch the writable selection and to commit it after an edit,
    /// so those two calls must keep using the same id.
    /// </summary>
    private static Guid ContentSelectionForSetParams => Guid.Parse("e360441e-a52c-4aea-bd17-40e7f59e278d");

    public RenderContentCollection RenderContentSelectionForRead
    {
      get
      {
        // The as-cast yields null when the provider returns no collection, and every caller skips
        // its work in that case.
        return (ViewModel.GetData(DataSource.ProviderIds.ContentSelection, false, false) as RenderContentCollection);
      }
    }

    protected RenderContentCollection RenderContentSelectionForWrite
    {
      get
      {
        // Fetched with both flags true, unlike the read selection; each edit handler commits this
        // same provider id once its loop finishes.
        return (ViewModel.GetData(ContentSelectionForSetParams, true, true) as RenderContentCollection);
      }
    }

    public virtual void RegisterEvents()
    {
      if (m_events_enabled == false)
      {
        DataChanged += OnDataChanged;
        m_texture_size_combo.SelectedIndexChanged += OnTextureSizeChanged;
        m_edit_displacement.ValueChanged += OnDisplacementValueChanged;
        m_edit_randomseed.ValueChanged += OnRandomSeedValueChanged;
        m_bt_randomseed.Click += OnRandomSeedClicked;
        m_check_embed.CheckedChanged += OnEmbedSbsarClicked;

        m_events_enabled = true;
      }
    }

    private void UnregisterEvents()
    {
      if (m_events_enabled)
      {
        DataChanged -= OnDataChanged;
        m_texture_size_combo.SelectedIndexChanged -= OnTextureSizeChanged;
        m_edit_displacement.ValueChanged -= OnDisplacementValueChanged;
        m_edit_randomseed.ValueChanged -= OnRandomSeedValueChanged;
        m_bt_randomseed.Click -= OnRandomSeedClicked;
        m_check_embed.CheckedChanged -= OnEmbedSbsarClicked;

        m_events_enabled = false;
      }
    }

    /// <summary>
    /// Items added as plain strings get their text as their key, so SelectedKey values such as
    /// "1024" select the matching entry; this default is replaced in InitializeLayout.
    /// </summary>
    private void InitializeComponents()
    {
      m_texture_size_combo = new DropDown();
      m_texture_size_combo.Items.Add("512");
      m_texture_size_combo.Items.Add("1024");
      m_texture_size_combo.Items.Add("2048");
      m_texture_size_combo.Items.Add("4096");
      m_texture_size_combo.SelectedKey = "1024";
      m_label_texture_size = new Label { Text = "Pixel size for all textures", Wrap = WrapMode.None };
      m_label_displacement = new Label { Text = "Displacement multiplier", Wrap = WrapMode.None };
      m_label_randomseed = new Label { Text = "Random Seed", Wrap = WrapMode.None };

      // Displacement allows three decimals, steps by 0.1 and cannot go below zero.
      m_edit_displacement = new NumericUpDownWithUnitParsing(true)
      {
        MinValue = 0,
        DecimalPlaces = 3,
        Increment = 0.1,
        ValueUpdateMode = NumericUpDownWithUnitParsingUpdateMode.EndOfEdit,
        AlternateText = "<Varies>"
      };

      // Zero decimals and a step of 1 keep the seed editor on whole, non-negative numbers.
      m_edit_randomseed = new NumericUpDownWithUnitParsing(true)
      {
        MinValue = 0,
        DecimalPlaces = 0,
        Increment = 1,
        ValueUpdateMode = NumericUpDownWithUnitParsingUpdateMode.EndOfEdit,
        AlternateText = "<Varies>"
      };

      // The button icon is loaded from an embedded resource and scaled to 18 by 18 pixels.
      var random_image = Icon.FromResource("Substance.Resources.Random_number.ico").WithSize(18, 18);
      m_bt_randomseed = new Button { Text = "R", Image = random_image, Width = 25 };
      m_check_embed = new CheckBox { Text = "Embed Sbsar file in model", Checked = true };
    }
    private void InitializeLayout()
    {
      // Preselects the size the plugin currently reports, replacing the "1024" default.
      int texture_size = SubstancePlugin.Instance.TexturePixelSize();
      m_texture_size_combo.SelectedKey = texture_size.ToString();
      // The seed editor stretches while the random button keeps its fixed width.
      TableLayout tbl_seed = new TableLayout {Spacing = new Size(2,2) };
      tbl_seed.Rows.Add(new TableRow(
        new TableCell(m_edit_randomseed, true),
        new TableCell(m_bt_randomseed, false)));

      // Labels take the stretching column, so the editors stay at their natural width on the
      // right.
      TableLayout grid = new TableLayout {Spacing = new Size(2,2) };
      grid.Rows.Add(new TableRow(
       new TableCell(m_label_texture_size, true), new TableCell(m_texture_size_combo, false)));
      grid.Rows.Add(new TableRow(
       new TableCell(m_label_displacement, true), new TableCell(m_edit_displacement, false)));
      grid.Rows.Add(new TableRow(
       new TableCell(m_label_randomseed, true), new TableCell(tbl_seed, false)));

      m_core_table = new TableLayout
      {
        Padding = new Padding(2),
        Spacing = new Size(0, 2)
      };
      m_core_table.Rows.Add(grid);
      m_core_table.Rows.Add(new TableRow(new TableCell(m_check_embed, true)));
      // The trailing null row takes up leftover vertical space, keeping the rows packed at the
      // top.
      m_core_table.Rows.Add(null);

      Content = m_core_table;
    }

    private void OnDataChanged(object sender, DataSource.EventArgs args)
    {
      // An empty data type is handled like a parameter or selection change; all other data types
      // leave the section untouched.
      if (args.DataType == Guid.Empty || args.DataType == DataSource.ProviderIds.ContentParam || args.DataType == DataSource.ProviderIds.ContentSelection)
      {
        // Values are refreshed before each material is asked to update which of its parameters are
        // visible.
        DisplayData();
        ShowHideControls();
      }
    }

    /// <summary>
    /// Events are detached for the whole pass, so visibility changes cannot reach the edit
    /// handlers.
    /// </summary>
    void ShowHideControls()
    {
      UnregisterEvents();

      var selection = RenderContentSelectionForRead;
      if (selection != null)
      {
        var iter = selection.Iterator();
        for (var rc = iter.First(); rc != null; rc = iter.Next())
        {
          var substance_material = rc as SubstanceMaterial;
          if (substance_material != null)
          {
            substance_material.ShowHideParameters();
          }
        }
        // Releases the iterator once the loop has visited every item.
        iter.DeleteThis();
      }
      RegisterEvents();
    }

    void DisplayData()
    {
      UnregisterEvents();
      var selection = RenderContentSelectionForRead;
      if (selection != null)
      {
        int count = 0;
        // These defaults are shown when no selected material has a file wrapper with a graph
        // instance: size 512, displacement 1.0, seed 0 and embed checked.
        int texture_size = 512;
        float displacement = 1.0f;
        int seed = 0;
        bool random_supported = false;
        bool texturesize_supported = false;
        bool embed_flag = true;

        bool variable_texture_size = false;
        bool variable_texture_size_supported = false;
        bool variable_displacement_amount = false;
        bool variable_seed_amount = false;
        bool variable_random = false;
        bool variable_embed_flag = false;
        bool reference_set = false;

        long totallen = 0;
        var iter = selection.Iterator();
        for (var rc = iter.First(); rc != null; rc = iter.Next())
        {
          var substanceMaterial = rc as SubstanceMaterial;
          if (substanceMaterial != null)
          {
            // Counts every Substance material, including ones without a file or graph, so the
            // count in the checkbox text can be larger than the number of files summed into the
            // size.
            count++;

            //// Check if texture size is supported
            var file_wrapper = substanceMaterial.FileWrapper(true);
            if (file_wrapper != null)
            {
              var graph_instance = substanceMaterial.GraphInstance(file_wrapper);
              if (graph_instance != null)
              {
                // The byte length of the wrapper's source file is added to the total shown in the
                // embed checkbox text.
                var file_info = new System.IO.FileInfo(file_wrapper.Source());
                var filelen = file_info.Length;
                totallen += filelen;

                // The first material with a graph sets the reference values. Later materials only
                // compare against it, and each variable flag, once set, is never cleared.
                if (!reference_set)
                {
                  reference_set = true;
                  texture_size = substanceMaterial.TextureSize;
                  texturesize_supported = graph_instance.SupportsTextureSize();
                  displacement = substanceMaterial.DisplacementAmount;
                  seed = substanceMaterial.RandomSeed;
                  random_supported = graph_instance.SupportsRandomSeed();
                  // This flag means "hide the size combo": the reference graph lacks texture-size
                  // support, or a later graph differs from it. If the first graph supports it and
                  // the second does not, the flag becomes true and the combo is hidden.
                  variable_texture_size_supported = !texturesize_supported;
                  // Works the same way for the random-seed controls: set when the reference lacks
                  // seed support or support differs.
                  variable_random = !random_supported;
                  embed_flag = substanceMaterial.EmbedSbsar;
                }
                else
                {
                  if (variable_texture_size == false)
                  {
                    if (texture_size != substanceMaterial.TextureSize)
                    {
                      variable_texture_size = true;
                    }
                  }

                  if (variable_texture_size_supported == false)
                  {
                    if (texturesize_supported != graph_instance.SupportsTextureSize())
                    {
                      variable_texture_size_supported = true;
                    }
                  }

                  if (variable_displacement_amount == false)
                  {
                    // The floats are compared exactly, so any difference at all marks the
                    // displacement as mixed.
                    if (displacement != substanceMaterial.DisplacementAmount)
                    {
                      variable_displacement_amount = true;
                    }
                  }

                  if (variable_seed_amount == false)
                  {
                    if (seed != substanceMaterial.RandomSeed)
                    {
                      variable_seed_amount = true;
                    }
                  }

                  if (variable_random == false)
                  {
                    if (random_supported != graph_instance.SupportsRandomSeed())
                    {
                      variable_random = true;
                    }
                  }

                  if (variable_embed_flag == false)
                  {
                    if (embed_flag != substanceMaterial.EmbedSbsar)
                    {
                      variable_embed_flag = true;
                    }
                  }
                }
              }
            }
          }
        }
        iter.DeleteThis();

        if (variable_texture_size_supported == false) // Is texture size supported?
        {
          m_texture_size_combo.Visible = true;
          m_label_texture_size.Visible = true;
          if (variable_texture_size) // Do we have varationing texture size?
          {
            // An empty key matches no item, so the combo shows blank when sizes differ.
            m_texture_size_combo.SelectedKey = "";
          }
          else
          {
            m_texture_size_combo.SelectedKey = texture_size.ToString();
          }
        }
        else
        {
          m_texture_size_combo.Visible = false;
          m_label_texture_size.Visible = false;
        }

        if (variable_displacement_amount) // Do we have varationing displacement amount?
        {
          // With mixed values the editor shows "<Varies>" and keeps its previous number
          // underneath.
          m_edit_displacement.IsAlternateTextVisible = true;
        }
        else
        {
          m_edit_displacement.IsAlternateTextVisible = false;
          m_edit_displacement.Value = displacement;
        }

        if (variable_random == false) // Random supported?
        {
          m_bt_randomseed.Visible = true;
          m_label_randomseed.Visible = true;
          m_edit_randomseed.Visible = true;
          if (variable_seed_amount) // Do we have varationing seed?
          {
            m_edit_randomseed.IsAlternateTextVisible = true;
          }
          else
          {
            m_edit_randomseed.IsAlternateTextVisible = false;
            m_edit_randomseed.Value = seed;
          }
        }
        else
        {
          m_bt_randomseed.Visible = false;
          m_label_randomseed.Visible = false;
          m_edit_randomseed.Visible = false;
        }

        if (variable_embed_flag)
        {
          // Three-state mode is needed so that Checked can hold null, the indeterminate look for
          // mixed embed flags.
          m_check_embed.ThreeState = true;
          m_check_embed.Checked = null;
        }
        else
        {
          m_check_embed.ThreeState = false;
          m_check_embed.Checked = embed_flag;
        }

        var formatted_len = SubstanceUtilities.BytesToString(totallen);
        string e;
        // Zero or one material uses the singular wording; two or more include the count, for
        // example "Embed 3 SBSAR files (…)".
        if (count < 2)
        {
          e = string.Format("Embed SBSAR file ({0})", formatted_len);
        }
        else
        {
          e = string.Format("Embed {0} SBSAR files ({1})", count, formatted_len);
        }

        m_check_embed.Text = e;
      }
      RegisterEvents();
    }

    private void OnTextureSizeChanged(object sender, EventArgs e)
    {
      UnregisterEvents();
      // A user choice is always one of the four numeric keys, so the parse succeeds for edits made
      // through the combo.
      int selectedSize = int.Parse(m_texture_size_combo.SelectedKey);

      var selection = RenderContentSelectionForWrite;
      if (selection != null)
      {
        // All parameter writes and the commit happen inside this using block, so they form one
        // undo step with this name.
        using (new UndoRecord("Texture size (Substance)", ViewModel))
        {
          var iter = selection.Iterator();
          for (var rc = iter.First(); rc != null; rc = iter.Next())
          {
            var substanceMaterial = rc as SubstanceMaterial;
            if (substanceMaterial != null)
            {
              // Unlike the other handlers, the new size is written to every Substance material
              // without comparing it to the current value.
              rc.SetParameter(SubstanceMaterial.tag_outputsize, selectedSize);
            }
          }
          iter.DeleteThis();
          ViewModel.Commit(ContentSelectionForSetParams);
        }
      }
      RegisterEvents();
    }

    private void OnDisplacementValueChanged(object sender, EventArgs e)
    {
      UnregisterEvents();
      var newValue = (float)(m_edit_displacement.Value);

      var selection = RenderContentSelectionForWrite;
      if (selection != null)
      {
        using (new UndoRecord("Displacement (Substance)", ViewModel))
        {
          var iter = selection.Iterator();
          for (var rc = iter.First(); rc != null; rc = iter.Next())
          {
            var substanceMaterial = rc as SubstanceMaterial;
            if (substanceMaterial != null)
            {
              // Only materials that already return a displacement value are updated, and only when
              // that value differs after conversion to float.
              var set_value = rc.GetParameter(SubstanceMaterial.tag_displacement_multiplier);
              if (set_value != null)
              {
                var as_float = (float)Convert.ToDouble(set_value);
                if (as_float != newValue)
                {
                  rc.SetParameter(SubstanceMaterial.tag_displacement_multiplier, newValue);
                }
              }
            }
          }
          iter.DeleteThis();
          ViewModel.Commit(ContentSelectionForSetParams);
        }
      }
      RegisterEvents();
    }

    private void OnRandomSeedValueChanged(object sender, EventArgs e)
    {
      UnregisterEvents();
      // Convert.ToInt32 rounds the editor's double value to the nearest integer.
      var newValue = Convert.ToInt32(m_edit_randomseed.Value);

      var selection = RenderContentSelectionForWrite;
      if (selection != null)
      {
        using (new UndoRecord("Random seed (Substance)", ViewModel))
        {
          var iter = selection.Iterator();
          for (var rc = iter.First(); rc != null; rc = iter.Next())
          {
            var substanceMaterial = rc as SubstanceMaterial;
            if (substanceMaterial != null)
            {
              // The seed goes through the material's RandomSeed property rather than SetParameter,
              // and unchanged materials are skipped.
              if (substanceMaterial.RandomSeed != newValue)
              {
                substanceMaterial.RandomSeed = newValue;
              }
            }
          }
          iter.DeleteThis();
          ViewModel.Commit(ContentSelectionForSetParams);
        }
      }
      RegisterEvents();
    }

    /// <summary>
    /// Events stay attached here, so the new seed reaches the materials only through the editor's
    /// own ValueChanged handling. Random.Next returns a non-negative value, which fits the editor's
    /// minimum of zero.
    /// </summary>
    private void OnRandomSeedClicked(object sender, EventArgs e)
    {
      var random = new System.Random();

      var newValue = random.Next();
      m_edit_randomseed.Value = newValue;
      // Clears any "<Varies>" marker so the generated seed is visible even when the selection was
      // mixed.
      m_edit_randomseed.IsAlternateTextVisible = false;
    }

    private void OnEmbedSbsarClicked(object sender, EventArgs e)
    {
      // The indeterminate state only shows mixed flags; it has no value to apply.
      if (m_check_embed.Checked == null)
        return;
      UnregisterEvents();
      var newValue = (bool)(m_check_embed.Checked);

      // The cast above is valid because the null state returned early, so only a plain checked or
      // unchecked value is applied.
      var selection = RenderContentSelectionForWrite;
      if (selection != null)
      {
        using (new UndoRecord("Embed (Substance)", ViewModel))
        {
          var iter = selection.Iterator();
          for (var rc = iter.First(); rc != null; rc = iter.Next())
          {
            var substanceMaterial = rc as SubstanceMaterial;
            if (substanceMaterial != null)
            {
              // Only materials whose embed flag differs are written.
              if (newValue != substanceMaterial.EmbedSbsar)
              {
                substanceMaterial.EmbedSbsar = newValue;
              }
            }
          }
          iter.DeleteThis();
          ViewModel.Commit(ContentSelectionForSetParams);
        }
      }
      RegisterEvents();
    }
  }
}
