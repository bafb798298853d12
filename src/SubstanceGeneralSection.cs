/*
 * Shows and edits the Substance archive file, graph and presets shared by the selected render
 * contents, as a section of the content editor. DisplayData reads the selection and takes the
 * first counted SubstanceMaterial as the reference. It compares each later material against that
 * reference and fills the controls, blanking or hiding a control wherever the materials differ.
 * Each user action (file combo, browse dialog, graph dropdown, preset menu) takes the writable
 * selection and records undo for every material it changes. It then applies the change and commits
 * under the same provider id. Handlers are unhooked around every refresh and write so that changes
 * made by the code itself do not start further writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;
using Rhino.Render;
using Rhino.UI.Controls;
using System.Runtime.InteropServices;
using Rhino.Runtime;

namespace Substance
{
  [Guid("705E9BC0-0D5B-4E29-A5D9-08DDC34732DF")]
  class SubstanceGeneralSection : EtoContentUISection2
  {
    /// <summary>
    /// The order matters: the controls must exist before the layout places them and before
    /// RegisterEvents subscribes to their events.
    /// </summary>
    public SubstanceGeneralSection()
      : base()
    {
      InitializeComponents();
      InitializeLayout();
      RegisterEvents();
    }

    protected override void Dispose(bool disposing)
    {
      UnregisterEvents();
      base.Dispose(disposing);
    }

    public override Rhino.UI.LocalizeStringPair Caption
    {
      get { return new LocalizeStringPair("General", "General"); }
    }

    /// <summary>
    /// The section is taller when the graph row is visible. For example, with a LogicalPixelSize of
    /// 1.5 on Windows, 80 becomes 120 and 55 becomes 82. On other platforms the scale stays at 1.
    /// </summary>
    public override int SectionHeight
    {
      get
      {
        float scale = 1.0f;
        if (HostUtils.RunningOnWindows)
        {
          scale = (null != ParentWindow) ? ParentWindow.LogicalPixelSize : 1.0f;
        }

        return (int)((m_label_instance.Visible ? 80.0f : 55.0f) * scale);
      }
    }

    /// <summary>
    /// DisplayData uses this read view of the selection. It returns null when the provider has no
    /// collection, and DisplayData then leaves every control as it is.
    /// </summary>
    public RenderContentCollection RenderContentSelectionForRead
    {
      get
      {
        return ViewModel.GetData(DataSource.ProviderIds.ContentSelection, false, false) as RenderContentCollection;
      }
    }

    /// <summary>
    /// The same id is used twice in every write handler: once to request the writable selection and
    /// once in the ViewModel.Commit call that ends it.
    /// </summary>
    private static Guid ContentSelectionForSetParams
    {
      get { return new Guid("e360441e-a52c-4aea-bd17-40e7f59e278d"); }
    }

    /// <summary>
    /// Each write handler fetches this once, changes the materials inside an UndoRecord, releases
    /// the iterator and then commits with ContentSelectionForSetParams.
    /// </summary>
    protected RenderContentCollection RenderContentSelectionForWrite
    {
      get { return ViewModel.GetData(ContentSelectionForSetParams, true, true) as RenderContentCollection; }
    }

    /// <summary>
    /// m_events_enabled makes this idempotent. A second call does not subscribe again, so each
    /// handler runs once per event. Every caller pairs it with a preceding UnregisterEvents.
    /// </summary>
    public virtual void RegisterEvents()
    {
      if (false == m_events_enabled)
      {
        DataChanged += OnDataChanged;
        m_button_presets.Click += OnPresetsClicked;
        m_button_browse.Click += OnBrowseButtonClicked;
        m_combo_instances.SelectedIndexChanged += OnInstanceChanged;
        m_combo_file.SelectedIndexChanged += OnFileChanged;
        m_combo_file.TextChanged += OnFileTextChanged;
        m_events_enabled = true;
      }
    }

    /// <summary>
    /// This is the counterpart of RegisterEvents. The flag makes a call while already unhooked a
    /// no-op, which lets nested or repeated pairs run without error.
    /// </summary>
    private void UnregisterEvents()
    {
      if (true == m_events_enabled)
      {
        DataChanged -= OnDataChanged;
        m_button_presets.Click -= OnPresetsClicked;
        m_button_browse.Click -= OnBrowseButtonClicked;
        m_combo_instances.SelectedIndexChanged -= OnInstanceChanged;
        m_combo_file.SelectedIndexChanged -= OnFileChanged;
        m_combo_file.TextChanged -= OnFileTextChanged;
        m_events_enabled = false;
      }
    }

    /// <summary>
    /// Only Windows gets a fixed size for the browse button. The presets button is wrapped in a
    /// panel because DisplayData attaches the preset context menu to that panel.
    /// </summary>
    private void InitializeComponents()
    {
      // Construct all the UI.
      {
        // Create all the internal controls.
        m_button_browse = new Button(){ Text = "..." };
        if (HostUtils.RunningOnWindows)
        {
          m_button_browse.Size = new Size(50, 24);
        }
        m_combo_file = new ComboBox();
        m_label_instance = new Label(){ Text = "Graphs", Wrap = WrapMode.None };
        m_button_presets = new Button(){ Text = "Presets >" };
        m_panel_presets = new Panel()
        {
          Content = m_button_presets
        };
        m_combo_instances = new DropDown();
      }
    }

    private void InitializeLayout()
    {
      {
        // The layout has two columns. The file combo and the graph label stretch, and the browse
        // button and dropdown keep their own width. The presets panel sits under the dropdown, and
        // the trailing null row takes up any spare height.
        TableLayout core_table = new TableLayout()
        {
          Padding = new Padding(2),
          Spacing = new Size(2, 2),
          Rows =
          {
            new TableRow(
              new TableCell(m_combo_file, true),
              new TableCell(m_button_browse, false)
            ),
            new TableRow(
              new TableCell(m_label_instance, true),
              new TableCell(m_combo_instances, false)
            ),
            new TableRow(
              null,
              m_panel_presets
            ),
            null
          }
        };
        Content = core_table;
      }
    }

    /// <summary>
    /// Guid.Empty is treated like a parameter or selection change, so the section redraws. Any
    /// other data type is ignored.
    /// </summary>
    private void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs args)
    {
      if (Guid.Empty == args.DataType ||
        DataSource.ProviderIds.ContentParam == args.DataType ||
        DataSource.ProviderIds.ContentSelection == args.DataType)
      {
        DisplayData();
      }
    }

    /// <summary>
    /// This list is static, so every instance of the section shares it. It gains each distinct file
    /// name shown and is never shortened here.
    /// </summary>
    static List<string> m_filenames = new List<string>();

    /// <summary>
    /// Returns the package URL of each graph, in the order InstanceAt gives them. DisplayData uses
    /// these strings both as dropdown items and for comparing graph lists between materials.
    /// </summary>
    public List<string> GetInstancesHelper(FileWrapper file_wrapper)
    {
      List<string> instance_list = new List<string>();
      int instance_count = file_wrapper.InstanceCount();
      for (int i = 0; i < instance_count; i++)
      {
        GraphInstance instance = file_wrapper.InstanceAt(i);
        instance_list.Add(instance.Description().PackageUrl());
      }
      return instance_list;
    }

    /// <summary>
    /// Events are off for the whole refresh. Without that, filling Items and setting SelectedKey
    /// would fire OnFileChanged or OnInstanceChanged and write the displayed values back to the
    /// materials.
    /// </summary>
    private void DisplayData()
    {
      UnregisterEvents();
      {
        m_combo_instances.Items.Clear();
        RenderContentCollection renders = RenderContentSelectionForRead;
        if (null != renders)
        {
          //update the controls
          List<string> presets = new List<string>();

          // sub_material_count goes up for every SubstanceMaterial, even one without a wrapper or
          // graph instance. The reference values are taken only when the count is exactly 1.
          int sub_material_count = 0;
          string first_file_name = "";

          List<string> instances = new List<string>();
          string first_instance = "";

          // Each flag starts false and, once set by a later material, stays true. A flag that is
          // already true skips its comparison.
          bool presets_different = false;
          bool filenames_diff = false;
          bool instances_diff = false;
          bool instance_name_diff = false;

          ContentCollectionIterator it = renders.Iterator();
          RenderContent content = it.First();
          while (null != content)
          {
            // first check if we're a mat
            SubstanceMaterial mat = content as SubstanceMaterial;
            if (null != mat)
            {
              sub_material_count++;

              FileWrapper wrapper = mat.FileWrapper(true);
              if (null != wrapper)
              {
                GraphInstance instance = mat.GraphInstance(wrapper);
                if (null != instance)
                {
                  List<Preset> new_presets = instance.Description().Presets();
                  List<string> new_instances = GetInstancesHelper(wrapper);

                  if (1 == sub_material_count)
                  {
                    presets = instance.Description().PresetsAsLabel();
                    first_file_name = mat.SbsarFilename;
                    first_instance = mat.Instance;
                    instances = new_instances;
                  }
                  else
                  {
                    // common file
                    if (!filenames_diff && first_file_name != mat.SbsarFilename)
                    {
                      filenames_diff = true;
                    }

                    // common presets
                    if (false == presets_different)
                    {
                      bool different = false;

                      // Two steps decide the difference. A count mismatch alone is enough, for
                      // example 3 against 4. With equal counts, Except reports any reference label
                      // missing from the new label list.
                      if (new_presets.Count != presets.Count)
                      {
                        different = true;
                      }

                      if (false == different)
                      {
                        if (presets.Except(instance.Description().PresetsAsLabel()).Any())
                        {
                          different = true;
                        }
                      }
                      if (true == different)
                      {
                        presets_different = true;
                      }
                    }

                    // common instance
                    if (false == instance_name_diff)
                    {
                      if (first_instance != mat.Instance)
                      {
                        instance_name_diff = true;
                      }
                    }

                    // common instance list
                    if (false == instances_diff)
                    {
                      // Graph lists use the same count-then-Except test. For example, lists [a, b]
                      // and [b, a] count as equal, because order is ignored.
                      bool different = false;
                      if (new_instances.Count != instances.Count)
                      {
                        different = true;
                      }
                      if (false == different)
                      {
                        if (instances.Except(new_instances).Any())
                        {
                          different = true;
                        }
                      }
                      if (true == different)
                      {
                        instances_diff = true;
                      }
                    }
                  }
                }
              }
            }
            content = it.Next();
          }
          // The iterator is released explicitly once the loop ends, and every write handler does
          // the same before committing.
          it.DeleteThis();

          // build the context menu
          {
            // The menu always starts with a Defaults entry whose ID is "defaults".
            // PresetsMenuCommand uses that ID to route the click, and the other entries have no
            // ID. Preset labels are added only when every compared material has the same presets.
            ContextMenu context_menu = new ContextMenu();
            PresetsMenuCommand command = new PresetsMenuCommand("Defaults", this);
            command.ID = "defaults";
            context_menu.Items.Add(command);
            if (false == presets_different)
            {
              if (presets.Count > 0)
              {
                foreach (String preset in presets)
                {
                  context_menu.Items.Add(new PresetsMenuCommand(preset, this));
                }
              }
            }
            m_panel_presets.Enabled = true;
            m_panel_presets.ContextMenu = context_menu;
          }

          // When the selected materials use different files, the combo shows no selection.
          // Otherwise the shared file joins the recent list, the list is rebuilt, and that file is
          // selected.
          if (filenames_diff)
          {
            m_combo_file.SelectedKey = "";
          }
          else
          {
            AddToRecentFiles(first_file_name);
            PopulateFilenameComboBox();
            m_combo_file.SelectedKey = first_file_name;
          }

          // The graph row appears only when the archive has two or more graphs. Example: an
          // archive with 1 graph hides the row.
          if (instances.Count > 1) // enough
          {
            m_combo_instances.Visible = true;
            m_label_instance.Visible = true;
            m_combo_instances.Enabled = !instances_diff;

            // If both the graph lists and the chosen graph differ, the row is hidden. If only the
            // lists differ, the dropdown stays visible but disabled and empty. If the lists match,
            // it is filled and enabled, and a selection is shown only when every material uses the
            // same graph.
            if (instances_diff && instance_name_diff)
            {
              m_combo_instances.Visible = false;
              m_label_instance.Visible = false;
            }
            else
            {
              if (!instances_diff)
              {
                foreach (string instance in instances)
                {
                  m_combo_instances.Items.Add(instance);
                }
              }

              if (!instance_name_diff)
              {
                m_combo_instances.SelectedKey = first_instance;
              }
            }
          }
          else
          {
            m_combo_instances.Visible = false;
            m_label_instance.Visible = false;
          }
        }
      }
      RegisterEvents();
    }

    /// <summary>
    /// Duplicates are detected with exact string equality, so paths that differ only in letter case
    /// are stored twice.
    /// </summary>
    private void AddToRecentFiles(string file)
    {
      if (!m_filenames.Contains(file))
      {
        m_filenames.Add(file);
      }
    }

    /// <summary>
    /// The combo is cleared and refilled on every call, so its items always mirror the shared
    /// static list.
    /// </summary>
    private void PopulateFilenameComboBox()
    {
      m_combo_file.Items.Clear();
      foreach (string file in m_filenames)
      {
        m_combo_file.Items.Add(file);
      }
    }
    
    /// <summary>
    /// For each material, ContentUndoHelper records the content before SetToDefaults changes it. It
    /// uses the material's own document, or the active document when the material has none. The
    /// method is public so the Defaults menu entry can call it.
    /// </summary>
    public void OnDefaultsClicked(object sender, EventArgs e)
    {
      UnregisterEvents();
      {
        RenderContentCollection renders = RenderContentSelectionForWrite;
        if (null != renders)
        {
          using (UndoRecord undo = new UndoRecord("Defaults (Substance)", this.ViewModel))
          {
            ContentCollectionIterator it = renders.Iterator();
            RenderContent content = it.First();
            while (null != content)
            {
              // first check if we're a mat
              SubstanceMaterial mat = content as SubstanceMaterial;
              if (null != mat)
              {
                using (ContentUndoHelper undo_save = new ContentUndoHelper((mat.DocumentAssoc == null ? Rhino.RhinoDoc.ActiveDoc : mat.DocumentAssoc), ""))
                {
                  undo_save.ModifyContent(content); // record the undo
                  mat.SetToDefaults();
                }
              }
              content = it.Next();
            }
            it.DeleteThis();
            ViewModel.Commit(ContentSelectionForSetParams);
          }
        }
      }
      RegisterEvents();
    }
    
    /// <summary>
    /// The selected key is read once, before the loop, and written to every selected material,
    /// whether or not that material already uses that graph.
    /// </summary>
    private void OnInstanceChanged(object sender, EventArgs e)
    {
      UnregisterEvents();
      {
        string value = m_combo_instances.SelectedKey;

        RenderContentCollection renders = RenderContentSelectionForWrite;
        if (null != renders)
        {
          using (UndoRecord undo = new UndoRecord("Graphs (Substance)", this.ViewModel))
          {
            ContentCollectionIterator it = renders.Iterator();
            RenderContent content = it.First();
            while (null != content)
            {
              // first check if we're a mat
              SubstanceMaterial mat = content as SubstanceMaterial;
              if (null != mat)
              {
                using (ContentUndoHelper undo_save = new ContentUndoHelper((mat.DocumentAssoc == null ? Rhino.RhinoDoc.ActiveDoc : mat.DocumentAssoc), ""))
                {
                  undo_save.ModifyContent(content); // record the undo
                  mat.SetInstance(value);
                }
              }
              content = it.Next();
            }
            it.DeleteThis();
            ViewModel.Commit(ContentSelectionForSetParams);
          }
        }
      }
      RegisterEvents();
    }

    private void OnFileChanged(object sender, EventArgs e)
    {
      UnregisterEvents();
      {
        // Selecting a file and typing a path both end in ChangeFilename, with events unhooked
        // around the call.
        string value = m_combo_file.SelectedKey;
        ChangeFilename(value);
      }
      RegisterEvents();
    }

    private void OnFileTextChanged(object sender, EventArgs e)
    {
      string value = m_combo_file.Text;  // For some reason SelectedKey is not yet updated.
      UnregisterEvents();
      {
        ChangeFilename(value);
      }
      RegisterEvents();
    }

    /// <summary>
    /// Empty names and paths not found on disk are ignored. This means a partly typed path writes
    /// nothing until it names an existing file.
    /// </summary>
    private void ChangeFilename(string name)
    {
      if (String.IsNullOrEmpty(name))
      {
        return;
      }

      if (!System.IO.File.Exists(name))
      {
        return;
      }
      {
        RenderContentCollection renders = RenderContentSelectionForWrite;
        if (null != renders)
        {
          using (UndoRecord undo = new UndoRecord("SBSAR file (Substance)", this.ViewModel))
          {
            ContentCollectionIterator it = renders.Iterator();
            RenderContent content = it.First();
            while (null != content)
            {
              // first check if we're a mat
              SubstanceMaterial mat = content as SubstanceMaterial;
              if (null != mat)
              {
                string filename = mat.SbsarFilename;
                // String.Compare is case-sensitive here. Only materials whose current file differs
                // get an undo entry and SetFile. The undo record and commit still happen even when
                // nothing changed.
                if (0 != String.Compare(filename, name))
                {
                  using (ContentUndoHelper undo_save = new ContentUndoHelper((mat.DocumentAssoc == null ? Rhino.RhinoDoc.ActiveDoc : mat.DocumentAssoc), ""))
                  {
                    undo_save.ModifyContent(content); // record the undo
                    mat.SetFile(name);
                  }
                }
              }
              content = it.Next();
            }
            it.DeleteThis();
            ViewModel.Commit(ContentSelectionForSetParams);
          }
        }
      }
    }

    /// <summary>
    /// The nested PresetsMenuCommand calls this, and as a nested class it can reach the private
    /// member. The label is passed unchanged to ApplyPreset on every selected material.
    /// </summary>
    private void OnPresetClicked(String preset)
    {
      UnregisterEvents();
      {
        RenderContentCollection renders = RenderContentSelectionForWrite;
        if (null != renders)
        {
          using (UndoRecord undo = new UndoRecord("Presets (Substance)", this.ViewModel))
          {
            ContentCollectionIterator it = renders.Iterator();
            RenderContent content = it.First();
            while (null != content)
            {
              // first check if we're a mat
              SubstanceMaterial mat = content as SubstanceMaterial;
              if (null != mat)
              {
                using (ContentUndoHelper undo_save = new ContentUndoHelper((mat.DocumentAssoc == null ? Rhino.RhinoDoc.ActiveDoc : mat.DocumentAssoc), ""))
                {
                  undo_save.ModifyContent(content); // record the undo
                  mat.ApplyPreset(preset);
                }
              }
              content = it.Next();
            }
            it.DeleteThis();
            ViewModel.Commit(ContentSelectionForSetParams);
          }
        }
      }
      RegisterEvents();
    }

    /// <summary>
    /// Each menu entry keeps a reference to its section. MenuText holds the preset label, which
    /// becomes the argument for ApplyPreset.
    /// </summary>
    class PresetsMenuCommand : Eto.Forms.Command
    {
      private SubstanceGeneralSection m_sec;
      public PresetsMenuCommand(String s, SubstanceGeneralSection sec) : base()
      {
        m_sec = sec;
        this.MenuText = s;
      }

      protected override void OnExecuted(EventArgs e)
      {
        base.OnExecuted(e);

        // Only the entry whose ID is "defaults" resets the materials. Every other entry, even one
        // whose text is "Defaults", applies a preset by its label.
        if (0 == String.Compare("defaults", this.ID))
        {
          m_sec.OnDefaultsClicked(this, e);
        }
        else
        {
          m_sec.OnPresetClicked(this.MenuText);
        }
      }
    }

    /// <summary>
    /// Shows the menu that DisplayData last built for the panel.
    /// </summary>
    private void OnPresetsClicked(object sender, EventArgs e)
    {
      UnregisterEvents();
      {
        if (null != m_panel_presets)
        {
          m_panel_presets.ContextMenu.Show();
        }
      }
      RegisterEvents();
    }

    /// <summary>
    /// The file chosen in the dialog is applied to every selected material. Unlike ChangeFilename,
    /// it does not check that the file exists and does not skip materials that already use it.
    /// Nothing happens when the dialog returns false.
    /// </summary>
    private void OnBrowseButtonClicked(object sender, EventArgs e)
    {
      UnregisterEvents();
      {
        string filename = "";
        if (SubstanceMaterial.SelectFileDlg(ref filename))
        {
          RenderContentCollection renders = RenderContentSelectionForWrite;
          if (null != renders)
          {
            using (UndoRecord undo = new UndoRecord("SBSAR file (Substance)", this.ViewModel))
            {
              ContentCollectionIterator it = renders.Iterator();
              RenderContent content = it.First();
              while (null != content)
              {
                // first check if we're a mat
                SubstanceMaterial mat = content as SubstanceMaterial;
                if (null != mat)
                {
                  using (ContentUndoHelper undo_save = new ContentUndoHelper((mat.DocumentAssoc == null ? Rhino.RhinoDoc.ActiveDoc : mat.DocumentAssoc), ""))
                  {
                    undo_save.ModifyContent(content); // record the undo
                    mat.SetFile(filename);
                  }
                }
                content = it.Next();
              }
              it.DeleteThis();
              ViewModel.Commit(ContentSelectionForSetParams);
            }
          }
        }
      }
      RegisterEvents();
    }

    /// <summary>
    /// m_panel_presets carries the preset context menu, and m_label_instance's visibility also
    /// decides SectionHeight.
    /// </summary>
    Panel m_panel_presets;
    Button m_button_presets;
    Button m_button_browse;

    ComboBox m_combo_file;
    DropDown m_combo_instances;
    Label m_label_instance;
    private bool m_events_enabled = false;
  }
}
