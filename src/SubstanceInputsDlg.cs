/*
 * Shows a modal dialog over a native inputs handle where the user picks a texture pixel size and,
 * for each material in each loaded file, one of its presets. The constructor stores the handle and
 * builds the size drop down and the buttons. It then walks files and materials through
 * SubstanceWrapper, giving each material a labelled drop down and reading the current texture size
 * into the size drop down. OK writes the chosen size and presets back through the same handle and
 * closes with true, while Cancel closes with false and writes nothing. Both walks visit files and
 * materials in the same index order, and that order is what ties each drop down to its material.
 */
using System;
using Rhino;
using System.IO;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Collections.Generic;

using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;


namespace Substance
{
    class SubstanceInputsDlg : Dialog<bool>
    {
        /// <summary>
        /// Holds only materials that offer at least one real preset; disabled drop downs are never
        /// added, so OK leaves those materials untouched. Keyed by file and material index, so
        /// materials with the same name in different files keep their own drop downs.
        /// </summary>
        private Dictionary<(int, int), DropDown> m_preset_lookup;
        /// <summary>
        /// Its keys are the pixel sizes as text, and OnOkClick parses the selected key back into an
        /// int.
        /// </summary>
        private DropDown m_texture_size_combo = null;
        private LinkButton m_link_button = null;
        /// <summary>
        /// Native inputs handle passed in by the caller; the dialog reads and writes through it but
        /// never destroys it, and when it is zero every native call is skipped.
        /// </summary>
        IntPtr m_pInputs = IntPtr.Zero;
        /// <summary>
        /// First entry of every preset drop down, selected at start; OnOkClick sends it to native
        /// code as an empty string instead of this label.
        /// </summary>
        private readonly string m_default_preset = "<Defaults>";

        /// <summary>
        /// Order matters here: m_pInputs must be set and InitializeControls must run before
        /// InitializeLayout, which reads the handle and places the controls created there.
        /// </summary>
        public SubstanceInputsDlg(IntPtr inputs)
        {
            m_pInputs = inputs;
            WindowState = WindowState.Normal;
            Title = "Substance Inputs";
            Icon = Icon.FromResource("Substance.Resources.Substance_logo.ico");
            // Width is held to at least 400, while a height of 0 leaves the height to the content.
            MinimumSize = new Size(400, 0);
            Resizable = false;
            Result = false;//The dialog return value is whether or not the user canceled

            //control <(file, material), combobox> mapping for material presets
            m_preset_lookup = new Dictionary<(int, int), DropDown>();

            //Initialize the inputs controls
            InitializeControls();
            //Set up the controls on the form
            InitializeLayout();
        }

        /// <summary>
        /// Creates the controls that do not depend on the native inputs; the size drop down starts
        /// on 1024, and InitializeLayout later replaces that with the stored value.
        /// </summary>
        private void InitializeControls()
        {
            //texture resolution combo box
            m_texture_size_combo = new DropDown();
            // Items are added as plain strings, so each item's key equals its text; that lets
            // SelectedKey take "1024" and lets int.Parse read the key back later.
            m_texture_size_combo.Items.Add("512");
            m_texture_size_combo.Items.Add("1024");
            m_texture_size_combo.Items.Add("2048");
            m_texture_size_combo.Items.Add("4096");
            m_texture_size_combo.SelectedKey = "1024";
            //LinkButtons - Website, Help
            m_link_button = new LinkButton() { Text = "Learn more about Substance" };
            m_link_button.Click += OnHyperlinkClicked;
            //buttons, okay, apply, cancel
            DefaultButton = new Button() { Text = Rhino.Runtime.HostUtils.RunningOnWindows ? "OK" : "Apply" };
            DefaultButton.Click += OnOkClick;
            AbortButton = new Button() { Text = "Cancel" };
            // Cancel closes with false and leaves the native inputs untouched.
            AbortButton.Click += (sender, e) => { Close(false); };
        }

        private void OnHyperlinkClicked(object sender, EventArgs e)
        {
            Application.Instance.Open("https://www.substance3d.com/");
        }

        /// <summary>
        /// Writes the texture size and the chosen presets into the native inputs, then closes with
        /// true; with a zero handle nothing is written but the dialog still closes with true.
        /// </summary>
        private void OnOkClick(object sender, EventArgs e)
        {
            if (IntPtr.Zero != m_pInputs)
            {
                // The key is one of the size strings, so for example "2048" becomes 2048 before it
                // is stored.
                int texture_size = int.Parse(m_texture_size_combo.SelectedKey);
                SubstanceWrapper.InputsSetTextureSize(m_pInputs, texture_size);

                int file_count = SubstanceWrapper.InputsFileCount(m_pInputs);
                // Walks files and materials in the same order as InitializeLayout so the indexes
                // resolve to the drop downs built there.
                for (int file_i = 0; file_count > file_i; ++file_i)
                {
                    IntPtr pFile = SubstanceWrapper.InputsFileAt(m_pInputs, file_i);
                    // Null files are skipped exactly as in InitializeLayout, so file_i here means
                    // the same file as in the lookup keys.
                    if (IntPtr.Zero == pFile)
                    {
                        continue;
                    }

                    int material_count = SubstanceWrapper.InputsMaterialCount(pFile);
                    for (int material_i = 0; material_count > material_i; ++material_i)
                    {
                        IntPtr pMaterial = SubstanceWrapper.InputsMaterialAt(pFile, material_i);
                        if (IntPtr.Zero == pMaterial)
                        {
                            continue;
                        }

                        DropDown control;
                        // TryGetValue decides whether the material had a preset list.
                        if (m_preset_lookup.TryGetValue((file_i, material_i), out control))
                        {
                            string key = control.SelectedKey;
                            // A "<Defaults>" choice is sent as an empty string, and any other
                            // choice is sent by its preset name.
                            if (key.CompareTo(m_default_preset) == 0)
                            {
                                key = "";
                            }
                            SubstanceWrapper.InputsSelectPreset(pMaterial, key);
                        }
                    }
                }
            }

            Close(true);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            //nothing to do
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Stores the window position through the Rhino UI extension on every close, whether by
            // OK, Cancel or the window frame.
            this.SavePosition();
        }

        /// <summary>
        /// Builds three stacked sections: the preset list, the texture size and the buttons. Each
        /// material gets a row holding its name and a drop down of "&lt;Defaults&gt;" followed by
        /// its preset names. A material with no readable presets gets a disabled drop down and no
        /// lookup entry.
        /// </summary>
        private void InitializeLayout()
        {
            TableLayout SubstanceMaterialListLayout = new TableLayout();
            SubstanceMaterialListLayout.Spacing = new Size(20, 5);
            SubstanceMaterialListLayout.Padding = new Padding(5);

            TableLayout TextureResolutionLayout = new TableLayout();
            TextureResolutionLayout.Spacing = new Size(20, 5);
            TextureResolutionLayout.Padding = new Padding(5);

            TextureResolutionLayout.Rows.Add(
                new TableRow(
                    new TableCell[]
                    {
                        /*0*/new Label() { Text = "Pixel size for all textures"}, m_texture_size_combo
                    }
                )
            );

            if (IntPtr.Zero != m_pInputs)
            {
                

                int texture_size = SubstanceWrapper.InputsTextureSize(m_pInputs);
                // Shows the size currently stored in the inputs, replacing the 1024 set in
                // InitializeControls.
                m_texture_size_combo.SelectedKey = texture_size.ToString();

                int file_count = SubstanceWrapper.InputsFileCount(m_pInputs);
                for (int file_i = 0; file_count > file_i; ++file_i)
                {
                    IntPtr pFile = SubstanceWrapper.InputsFileAt(m_pInputs, file_i);
                    if (IntPtr.Zero == pFile)
                    {
                        continue;
                    }

                    int material_count = SubstanceWrapper.InputsMaterialCount(pFile);
                    for (int material_i = 0; material_count > material_i; ++material_i)
                    {
                        IntPtr pMaterial = SubstanceWrapper.InputsMaterialAt(pFile, material_i);
                        if (IntPtr.Zero == pMaterial)
                        {
                            continue;
                        }

                        string material_name = SubstanceWrapper.InputsMaterialName(pMaterial);
                        // A drop down is created for every non-null material, even one that ends
                        // up disabled, so every such material is listed.
                        DropDown control = new DropDown();

                        SubstanceMaterialListLayout.Rows.Add(
                            new TableRow(
                                new TableCell[]
                                {
                                    /*0*/ new TableCell(new Label() {Text= material_name}),
                                          new TableCell(control)
                                }
                            )
                        );

                        //populate the combo box
                        //add the 'default' value to the combo
                        control.Items.Add(m_default_preset);

                        int preset_count = SubstanceWrapper.InputsPresetCount(pMaterial);
                        for (int preset_i = 0; preset_count > preset_i; ++preset_i)
                        {
                            IntPtr pPreset = SubstanceWrapper.InputsPresetAt(pMaterial, preset_i);
                            // Null preset handles are skipped, so a material whose presets all
                            // come back null ends with only the default entry.
                            if (IntPtr.Zero == pPreset)
                            {
                                continue;
                            }

                            string preset_name = SubstanceWrapper.InputsPresetName(pPreset);
                            control.Items.Add(preset_name);
                        }//Presets

                        // A count of 1 means only "<Defaults>" was added. For example, a
                        // preset_count of 3 with one null handle gives 3 items, so the drop down
                        // stays enabled and is registered under (file_i, material_i).
                        if (1 == control.Items.Count)
                        {
                            control.Enabled = false;
                        }
                        else
                        {
                            m_preset_lookup.Add((file_i, material_i), control);
                        }

                        // Every drop down starts on "<Defaults>"; the material's own current
                        // preset is never read.
                        control.SelectedIndex = 0;
                    }//Materials
                } //Files
            }

            TableLayout buttonLayout = new TableLayout()
            {
                Padding = new Padding(5, 5, 5, 0),
                Spacing = new Size(5, 5)
            };

            // Buttons run OK then Cancel on Windows and Cancel then Apply elsewhere; the link cell
            // is set to scale, so it takes the spare width and pushes the buttons to the right.
            if (Rhino.Runtime.HostUtils.RunningOnWindows)
            {
                buttonLayout.Rows.Add(new TableRow(new TableCell(m_link_button, true), DefaultButton, AbortButton));
            }
            else
            {
                buttonLayout.Rows.Add(new TableRow(new TableCell(m_link_button, true), AbortButton, DefaultButton));
            }

            TableLayout topmost_layout = new TableLayout()
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 10)
            };

            topmost_layout.Rows.Add(new GroupBox { Text = "Presets", Content = SubstanceMaterialListLayout });
            topmost_layout.Rows.Add(new GroupBox { Text = "Texture Size", Content = TextureResolutionLayout });
            topmost_layout.Rows.Add(buttonLayout);
            topmost_layout.Rows.Add(null);//give towards the bottom

            Content = topmost_layout;
        }
    }
}
