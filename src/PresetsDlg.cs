/*
 * Modal dialog that lets the user pick a preset for each graph instance in a set of files, plus
 * one texture pixel size for all of them, and returns true when applied. The constructor stores
 * the files and creates the lookup before InitializeControls builds the size dropdown and buttons,
 * which InitializeLayout then places. InitializeLayout adds a row per instance and records each
 * dropdown that offers real presets under the key (file, index). OnOkClick walks the same files
 * and indices, applies any non-default choice, sets every instance's texture size and closes with
 * true. Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI.Forms;
using System.IO;

namespace Substance
{
    public class PresetsDlg : Eto.Forms.Dialog<bool>
    {
        public PresetsDlg(List<FileWrapper> files)
        {
            m_files = files;

            this.WindowState = WindowState.Normal;
            this.Title = "Substance Importer";
            this.Icon = Eto.Drawing.Icon.FromResource("Substance.Resources.Substance_logo.ico");
            // Minimum width is 400, and a height of 0 sets no minimum height.
            this.MinimumSize = new Eto.Drawing.Size(400, 0);
            this.Resizable = false;
            this.Result = false;

            // Must exist before InitializeLayout runs, because that method fills it.
            m_preset_lookup = new Dictionary<(FileWrapper, int), DropDown>();

            InitializeControls();
            InitializeLayout();
        }

        private void InitializeControls()
        {
            m_texture_size_combo = new Eto.Forms.DropDown();
            m_texture_size_combo.Items.Add("512");
            m_texture_size_combo.Items.Add("1024");
            m_texture_size_combo.Items.Add("2048");
            m_texture_size_combo.Items.Add("4096");
            // InitializeLayout replaces this default with the stored plug-in setting.
            m_texture_size_combo.SelectedKey = "1024";

            m_link_button = new Eto.Forms.LinkButton { Text = "Learn more about Substance" };
            m_link_button.Click += OnHyperlinkClicked;
            
            // The default button reads OK on Windows and Apply elsewhere. InitializeLayout also
            // orders the buttons per platform.
            this.DefaultButton = new Eto.Forms.Button { Text = Rhino.Runtime.HostUtils.RunningOnWindows ? "OK" : "Apply" };
            this.DefaultButton.Click += OnOkClick;
            this.AbortButton = new Eto.Forms.Button { Text = "Cancel" };
            this.AbortButton.Click += delegate {Close(false);};
        }

        private void OnHyperlinkClicked(object sender, EventArgs e)
        {
            Application.Instance.Open("https://www.substance3d.com/");
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            // The keys are the item texts added in InitializeControls, so this parses to 512,
            // 1024, 2048 or 4096.
            int new_size = int.Parse(m_texture_size_combo.SelectedKey);
            foreach (FileWrapper file in m_files)
            {
                for (int i = 0, c = file.InstanceCount(); i < c; ++i)
                {
                    GraphInstance instance = file.InstanceAt(i);
                    if (null != instance)
                    {
                        // This key must be built the same way as in InitializeLayout: the file
                        // and the instance's index in it.
                        var key = (file, i);

                        DropDown preset_dropdown = null;
                        if( m_preset_lookup.TryGetValue(key, out preset_dropdown) )
                        {
                            string preset = preset_dropdown.SelectedKey;
                            // Each dropdown's first entry is the default placeholder, so leaving
                            // it selected skips ApplyPreset and keeps the instance's current
                            // values.
                            if ( 0 != preset.CompareTo(m_default_preset) )
                            {
                                file.ApplyPreset(i, preset);
                            }
                        }
                        // Set after the preset so the chosen size wins. Instances with no recorded
                        // dropdown still get the new size.
                        instance.TextureSize = new_size;
                    }
                }
            }
            Close(true);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Records the dialog's window position as it closes.
            Rhino.UI.EtoExtensions.SavePosition(this);
             
        }

        private void InitializeLayout()
        {
            var groupLayout = new Eto.Forms.TableLayout()
            {
                Spacing = new Eto.Drawing.Size(20, 5),
                Padding = new Eto.Drawing.Padding(5),
            };

            var dimensions_layout = new Eto.Forms.TableLayout
            {
                Spacing = new Eto.Drawing.Size(20, 5),
                Padding = new Eto.Drawing.Padding(5),
                Rows =
                {
                    new Eto.Forms.TableRow( new Eto.Forms.TableCell[] { new Eto.Forms.Label { Text = "Pixel size for all textures" }, m_texture_size_combo } )
                }
            };

            // The stored setting, which is 1024 unless changed, overrides the selection made in
            // InitializeControls.
            int pixelSize = SubstancePlugin.Instance.TexturePixelSize();
            m_texture_size_combo.SelectedKey = pixelSize.ToString();

            foreach (FileWrapper file in m_files)
            {
                for (int i = 0, c = file.InstanceCount(); i < c; ++i)
                {
                    GraphInstance instance = file.InstanceAt(i);
                    if (null != instance)
                    {
                        string instance_name = instance.Description().Label();

                        DropDown preset_dropdown = new DropDown();

                        groupLayout.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell[]
                        {
                            new TableCell(new Label { Text = instance_name }, false),
                            new TableCell(preset_dropdown, false),
                        }));
                        
                        // The placeholder goes first, so index 0, selected below, always means
                        // keep defaults.
                        preset_dropdown.Items.Add(m_default_preset);

                        foreach (Preset preset_it in instance.Description().Presets())
                        {
                            preset_dropdown.Items.Add(preset_it.Label());
                        }
                        // A count of 1 means the description had no presets. The dropdown is then
                        // disabled and left out of the lookup, so OnOkClick only sets that
                        // instance's size.
                        if( 1 == preset_dropdown.Items.Count )
                        {
                            preset_dropdown.Enabled = false;
                        }
                        else
                        {
                            // The key must match the (file, i) key that OnOkClick builds for the
                            // same instance.
                            m_preset_lookup.Add((file, i), preset_dropdown);
                        }

                        preset_dropdown.SelectedIndex = 0;
                    }
                }
            }

            var final = new Eto.Forms.TableLayout
            {
                Padding = new Eto.Drawing.Padding(5, 5, 5, 0),
                Spacing = new Eto.Drawing.Size(5, 5),
            };

            // Windows puts OK before Cancel, and other platforms put Cancel before Apply. The link
            // cell scales, which pushes the buttons to the right.
            if (Rhino.Runtime.HostUtils.RunningOnWindows)
            {
                final.Rows.Add(new Eto.Forms.TableRow(
                    new Eto.Forms.TableCell[] {
                            new Eto.Forms.TableCell(m_link_button, true),
                            DefaultButton,
                            AbortButton }
                    ));
            }
            else
            {
                final.Rows.Add(new Eto.Forms.TableRow(
                    new Eto.Forms.TableCell[] {
                            new Eto.Forms.TableCell(m_link_button, true),
                            AbortButton,
                            DefaultButton }
                    ));
            }

            // Places the presets group on top, the texture size below it, then the button row. The
            // trailing null row takes up any extra height.
            this.Content = new Eto.Forms.TableLayout
            {
                Padding = new Eto.Drawing.Padding(5),
                Spacing = new Eto.Drawing.Size(5, 10),
                Rows =
                {
                    new Eto.Forms.GroupBox{ Text = "Presets", Content = groupLayout},
                    new Eto.Forms.GroupBox{ Text = "Texture Size", Content = dimensions_layout },
                    final,
                    null,
                }
            };
        }

        /// <summary>
        /// Placeholder label shown as each dropdown's first item and compared against in OnOkClick.
        /// </summary>
        private readonly string m_default_preset = "<Defaults>";
        /// <summary>
        /// Keyed by file and instance index, matching the loops in InitializeLayout and OnOkClick.
        /// </summary>
        private Dictionary<(FileWrapper, int), DropDown> m_preset_lookup;
        private List<FileWrapper> m_files;
        private DropDown m_texture_size_combo;
        private Eto.Forms.LinkButton m_link_button;
    }
}
