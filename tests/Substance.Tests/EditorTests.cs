/*
 * Drives the material's editor sections and the presets dialog on the headless Eto platform, and
 * checks that each control writes through to the material or to the opened archive instances. Open
 * builds the sections from the first selected material, picks one by caption and attaches it to a
 * view model over the whole selection. PresetsMenu and Choose reach the presets context menu and
 * click one of its items. ShowPresetsDialog makes its choices inside the dialog's Shown handler,
 * because ShowModal does not return until the dialog closes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Forms;
using Eto.Headless;
using Rhino.Render;
using Rhino.UI.Controls;
using Xunit;

namespace Substance.Tests
{
  public class EditorTests
  {
    public EditorTests() => TestHost.Start();

    static EtoContentUISection2 Open(string caption, params SubstanceMaterial[] selection)
    {
      // Single throws unless exactly one section has this caption, so a renamed or doubled section
      // fails here rather than later.
      var section = selection[0].CreateUserInterfaceSections().OfType<EtoContentUISection2>().Single(s => s.Caption.English == caption);
      // In the stub, Attach sets the section's ViewModel and raises DataChanged with the
      // content-selection id, so the section's controls are read only after this call.
      new RdkViewModel(selection).Attach(section);
      return section;
    }

    static ContextMenu PresetsMenu(EtoContentUISection2 general)
    {
      general.Children.OfType<Button>().Single(b => b.Text == "Presets >").PerformClick();
      // The menu is found as the one child panel that carries a context menu; IsShown confirms
      // that the click actually opened it.
      var menu = general.Children.OfType<Panel>().Single(p => p.ContextMenu != null).ContextMenu;
      Assert.True(menu.IsShown());
      return menu;
    }

    static void Choose(ContextMenu menu, string text) => menu.Items.OfType<ButtonMenuItem>().Single(i => i.Text == text).PerformClick();

    [Fact]
    public void SectionsFollowTheInputGroupsAndHideExcludedOutputs()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      var sections = material.CreateUserInterfaceSections();

      // The sections mix Eto sections and automatic ones, so the cast throws for any section that
      // is neither.
      var captions = sections.Select(s => s is EtoContentUISection2 e ? e.Caption.English : ((AutomaticUserInterfaceSection)s).Caption);
      Assert.Equal(new[] { "General", "Wood Planks", "Colour", "Surface", "Textures", "Advanced Settings", "About" }, captions);
      // Index 4 is "Textures" in the caption list asserted just above.
      var textures = (AutomaticUserInterfaceSection)sections[4];
      Assert.Equal(new[] { "Base Color", "Normal", "Height", "Roughness", "Emissive" }, material.AutomaticSectionFields(textures.SectionId).Select(f => f.Prompt));
      Assert.True(material.Fields.GetField("_1008").IsHiddenInAutoUI); // an invisible input
      Assert.False(material.Fields.GetField("_1001").IsHiddenInAutoUI);
    }

    [Fact]
    public void GeneralSectionPresetsMenuAppliesPresetsAndDefaults()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      var general = Open("General", material);
      // With a single selection, the combobox shows the archive path it was imported from.
      Assert.Equal(TestHost.WoodPlanks, general.Children.OfType<ComboBox>().Single().Text);
      // Here the graph label is hidden, while the two-graph archive in the graph-choice test shows
      // it.
      Assert.False(general.Children.OfType<Label>().Single(l => l.Text == "Graphs").Visible);

      var menu = PresetsMenu(general);
      Assert.Equal(new[] { "Defaults", "Oak", "Walnut", "Weathered" }, menu.Items.Select(i => i.Text));
      // Walnut sets _1003 to 0.35 and _1005 to false; Defaults then restores 0.6 and true, the
      // same values the import test reads right after import.
      Choose(menu, "Walnut");
      Assert.Equal(0.35f, material.Fields.GetField("_1003").GetValue<float>());
      Assert.False(material.Fields.GetField("_1005").GetValue<bool>());

      // The menu is fetched and opened again for each choice.
      Choose(PresetsMenu(general), "Defaults");
      Assert.Equal(0.6f, material.Fields.GetField("_1003").GetValue<float>());
      Assert.True(material.Fields.GetField("_1005").GetValue<bool>());
    }

    [Fact]
    public void GeneralSectionTypedOrBrowsedFileRunsSetFile()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      var general = Open("General", material);

      // Setting the combobox text counts as a typed path: the material switches archives and its
      // instance becomes the first graph of the two-graph archive.
      general.Children.OfType<ComboBox>().Single().Text = TestHost.TwoGraphs;
      Assert.Equal(TestHost.TwoGraphs, material.SbsarFilename);
      Assert.Equal("pkg://two_graphs/brushed_metal", material.Instance);

      // The stub's OpenFileDialog reads the path from the console, so the answer is queued on
      // standard input before "..." is clicked.
      System.Console.SetIn(new StringReader(TestHost.WoodPlanks + "\n"));
      general.Children.OfType<Button>().Single(b => b.Text == "...").PerformClick();
      Assert.Equal(TestHost.WoodPlanks, material.SbsarFilename);
      Assert.True(material.Fields.ContainsField("_1001"));
    }

    [Fact]
    public void GeneralSectionGraphChoiceSwitchesTheInstance()
    {
      var material = TestHost.Import(TestHost.TwoGraphs);
      var general = Open("General", material);

      // In Eto, ComboBox derives from DropDown, so it is excluded to leave only the graph list.
      var graphs = general.Children.OfType<DropDown>().Single(d => !(d is ComboBox));
      Assert.True(graphs.Visible);
      Assert.Equal(new[] { "pkg://two_graphs/brushed_metal", "pkg://two_graphs/rough_stone" }, graphs.Items.Select(i => i.Text));
      Assert.Equal("pkg://two_graphs/brushed_metal", graphs.SelectedKey);

      // The fields follow the chosen graph: _4001 appears and _3001 is gone.
      graphs.SelectedKey = "pkg://two_graphs/rough_stone";
      Assert.Equal("pkg://two_graphs/rough_stone", material.Instance);
      Assert.True(material.Fields.ContainsField("_4001"));
      Assert.False(material.Fields.ContainsField("_3001"));
    }

    [Fact]
    public void MixedSelectionShowsAsMixed()
    {
      var wood = TestHost.Import(TestHost.WoodPlanks);
      var metal = TestHost.Import(TestHost.TwoGraphs);
      // Making the two materials disagree gives the embed checkbox its mixed state.
      metal.EmbedSbsar = false;

      var general = Open("General", wood, metal);
      // With two different archives, the combobox is empty, the graph label is hidden and only
      // "Defaults" is offered.
      Assert.Equal("", general.Children.OfType<ComboBox>().Single().Text);
      Assert.False(general.Children.OfType<Label>().Single(l => l.Text == "Graphs").Visible);
      Assert.Equal(new[] { "Defaults" }, PresetsMenu(general).Items.Select(i => i.Text));

      var embed = Open("Advanced Settings", wood, metal).Children.OfType<CheckBox>().Single();
      // A null Checked is the three-state checkbox's mixed value.
      Assert.Null(embed.Checked);
      embed.Checked = false;
      embed.Checked = true;
      embed.Checked = null; // a third click back to the mixed state changes nothing
      Assert.True(wood.EmbedSbsar && metal.EmbedSbsar);
      // The label adds both archive sizes and rounds to whole KB; for example, 2560 bytes gives
      // 2.5, which Math.Round turns into 2 by rounding to even.
      var size = new FileInfo(TestHost.WoodPlanks).Length + new FileInfo(TestHost.TwoGraphs).Length;
      Assert.Equal(string.Format("Embed 2 SBSAR files ({0} KB)", (int)System.Math.Round(size / 1024.0)), embed.Text);
    }

    [Fact]
    public void AdvancedSettingsReachTheMaterial()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      var advanced = Open("Advanced Settings", material);
      var numbers = advanced.Children.OfType<NumericUpDownWithUnitParsing>().ToList();
      // The displacement stepper sits directly in the grid, while the seed stepper is nested one
      // level deeper, in a row inside that same grid.
      Assert.Same(numbers[0].Parent, numbers[1].Parent.Parent); // the seed row stays in the grid

      // The size list is keyed by the size as text.
      advanced.Children.OfType<DropDown>().Single().SelectedKey = "2048";
      Assert.Equal(2048, material.TextureSize);
      numbers[0].Value = 2.5;
      Assert.Equal(2.5f, material.DisplacementAmount);
      // "R" draws a new seed; the test checks that it is not zero and that the seed stepper shows
      // it.
      advanced.Children.OfType<Button>().Single(b => b.Text == "R").PerformClick();
      Assert.NotEqual(0, material.RandomSeed);
      Assert.Equal(numbers[1].Value, material.RandomSeed);
      var embed = advanced.Children.OfType<CheckBox>().Single();
      embed.Checked = false;
      Assert.False(material.EmbedSbsar);
    }

    [Fact]
    public void AboutShowsTwoIconsAndTwoLinks()
    {
      var about = Open("About", TestHost.Import(TestHost.WoodPlanks));
      // Only images 64 pixels wide are counted.
      Assert.Equal(2, about.Children.OfType<ImageView>().Count(i => i.Image.Width == 64));
      Assert.Equal(new[] { "Learn more about Substance", "Download more Substance materials on Substance Source" },
        about.Children.OfType<LinkButton>().Select(l => l.Text));
    }

    static bool ShowPresetsDialog(List<FileWrapper> files, string preset, string size, bool ok)
    {
      var dialog = new PresetsDlg(files);
      dialog.Shown += (s, e) =>
      {
        var lists = dialog.Children.OfType<DropDown>().ToList();
        // The preset list used is the first drop-down that offers this preset, so with duplicate
        // files only the first one's list changes.
        lists.First(l => l.Items.Any(i => i.Text == preset)).SelectedKey = preset;
        // The size list is recognised as the only drop-down offering "4096".
        lists.Single(l => l.Items.Any(i => i.Text == "4096")).SelectedKey = size;
        (ok ? dialog.DefaultButton : dialog.AbortButton).PerformClick();
      };
      // ShowModal's result tells OK (true) from cancel (false), as the two dialog tests assert.
      return dialog.ShowModal();
    }

    [Fact]
    public void PresetsDialogOkAppliesThePresetAndSizeToEachGraph()
    {
      using (var wood = new FileWrapper(TestHost.WoodPlanks))
      using (var two = new FileWrapper(TestHost.TwoGraphs))
      using (var wood_again = new FileWrapper(TestHost.WoodPlanks)) // same file name and graph label
      {
        Assert.True(wood.Open() && two.Open() && wood_again.Open());
        var files = new List<FileWrapper> { wood, two, wood_again };
        var dialog = new PresetsDlg(files);
        // Preset lists are recognised by "<Defaults>" as their first item: one per graph, four
        // here.
        var preset_lists = dialog.Children.OfType<DropDown>().Where(l => l.Items[0].Text == "<Defaults>").ToList();
        // The third list belongs to the second graph of the two-graph archive and is disabled.
        Assert.Equal(new[] { true, true, false, true }, preset_lists.Select(l => l.Enabled)); // "Rough Stone" has no presets

        Assert.True(ShowPresetsDialog(files, "Walnut", "512", true));
        Assert.Equal("0.3,0.18,0.1", wood.InstanceAt(0).FindInput("Wood Colour").GetValue());
        Assert.Equal("0.55,0.35,0.2", wood_again.InstanceAt(0).FindInput("Wood Colour").GetValue()); // its own list kept the defaults
        // The size applies to every graph of every file, including the second graph of the
        // two-graph archive.
        Assert.Equal(new[] { 512, 512, 512 }, new[] { wood.InstanceAt(0), two.InstanceAt(0), two.InstanceAt(1) }.Select(i => i.TextureSize));
      }
    }

    [Fact]
    public void PresetsDialogCancelChangesNothing()
    {
      using (var wood = new FileWrapper(TestHost.WoodPlanks))
      {
        Assert.True(wood.Open());
        // Cancel returns false, and the colour and the 1024 size stay at their defaults.
        Assert.False(ShowPresetsDialog(new List<FileWrapper> { wood }, "Walnut", "512", false));
        Assert.Equal("0.55,0.35,0.2", wood.InstanceAt(0).FindInput("Wood Colour").GetValue());
        Assert.Equal(1024, wood.InstanceAt(0).TextureSize);
      }
    }
  }
}
