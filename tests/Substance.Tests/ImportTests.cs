/*
 * Loads the sample archives through the "sbsar" serializer and through the material's own methods,
 * then checks the resulting materials and fields, the deferred placeholders, the relative file
 * lookup and the icons. Serializer clears Reports first, so each test sees only its own loads. The
 * constructor starts the test host before each test.
 */
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.Render;
using Xunit;

namespace Substance.Tests
{
  public class ImportTests
  {
    public ImportTests() => TestHost.Start();

    static RenderContentSerializer Serializer()
    {
      var serializer = RenderContentSerializer.Find("sbsar");
      serializer.Reports.Clear();
      return serializer;
    }

    [Fact]
    public void LoadMultipleMakesOneMaterialPerReadableFile()
    {
      var unreadable = Path.GetTempFileName();
      File.WriteAllText(unreadable, "not an archive");
      var serializer = Serializer();

      // The load returns true even though one file is not an archive; only the readable file
      // yields a report.
      Assert.True(serializer.LoadMultiple(TestHost.Doc, new[] { TestHost.WoodPlanks, unreadable }, RenderContentKind.Material, LoadMultipleFlags.None));

      var report = Assert.Single(serializer.Reports);
      Assert.Equal(TestHost.WoodPlanks, report.FileName);
      var material = Assert.IsType<SubstanceMaterial>(report.Content);
      Assert.Equal("Wood Planks", material.Name);
      Assert.Equal("pkg://wood_planks/wood_planks", material.Instance);
      // The colour field holds a Color4f, and its three channels are compared.
      var colour = material.Fields.GetField("_1001").GetValue<Color4f>();
      Assert.Equal(new[] { 0.55f, 0.35f, 0.2f }, new[] { colour.R, colour.G, colour.B });
      Assert.Equal(0.6f, material.Fields.GetField("_1003").GetValue<float>());
      Assert.Equal(4, material.Fields.GetField("_1004").GetValue<int>());
      Assert.True(material.Fields.GetField("_1005").GetValue<bool>());
      // The file input keeps only the file name, under the input id plus "_Filename".
      Assert.Equal("grain.png", material.Fields.GetField("_1007_Filename").GetValue<string>());
      // The combobox and the "Channels" input get no field; each textured output one on/off field.
      Assert.False(material.Fields.ContainsField("_1006"));
      Assert.False(material.Fields.ContainsField("_1010"));
      // The expected order is the order in which the fields were added, not numeric order: 2003
      // comes before 2002.
      var toggles = material.Fields.Where(f => f.Name.StartsWith("sub-crc-exclude-2")).Select(f => f.Name);
      Assert.Equal(new[] { "2001", "2003", "2002", "2005", "2004", "2006", "2007" }.Select(id => "sub-crc-exclude-" + id), toggles);
    }

    [Fact]
    public void DeferredLoadReportsPlaceholdersAndOtherKindsAreRefused()
    {
      var serializer = Serializer();
      var files = new[] { TestHost.WoodPlanks, TestHost.TwoGraphs };

      // With Deferred set, each file gets a placeholder report, in input order.
      Assert.True(serializer.LoadMultiple(TestHost.Doc, files, RenderContentKind.Material, LoadMultipleFlags.Deferred));
      Assert.Equal(files, serializer.Reports.Select(r => r.FileName));
      Assert.All(serializer.Reports, r => Assert.True(r.Deferred));
      Assert.All(serializer.Reports, r => Assert.IsType<SubstanceContentIOPlugIn.SBSARTextureIODeferredContent>(r.Content));

      serializer.Reports.Clear();
      // Asking for textures is refused: the result is false and no report is added.
      Assert.False(serializer.LoadMultiple(TestHost.Doc, files, RenderContentKind.Texture, LoadMultipleFlags.None));
      Assert.Empty(serializer.Reports);
    }

    [Fact]
    public void InteractiveDefaultsAskForTheFile()
    {
      var material = new SubstanceMaterial();
      // The stub file dialog reads this path from the console; the material is then named after
      // the archive's first graph.
      System.Console.SetIn(new StringReader(TestHost.TwoGraphs + "\n"));
      Assert.True(material.GetDefaultsInteractive());
      Assert.Equal(TestHost.TwoGraphs, material.SbsarFilename);
      Assert.Equal("Brushed Metal", material.Name);

      System.Console.SetIn(new StringReader("\n"));
      // An empty answer cancels the dialog, so GetDefaultsInteractive returns false.
      Assert.False(new SubstanceMaterial().GetDefaultsInteractive());
    }

    [Fact]
    public void ArchiveStoredRelativeToTheDocumentIsFound()
    {
      // The document path lies in the samples folder, so a bare file name stored in the field
      // resolves against that folder.
      var doc = Rhino.RhinoDoc.Create(Rhino.UnitSystem.Millimeters, Path.Combine(TestHost.Samples, "model.3dm"));
      var material = new SubstanceMaterial();
      Assert.True(material.SetFile(TestHost.WoodPlanks));
      doc.AddRenderContent(material);

      material.Fields.Set(SubstanceMaterial.tag_filename, "wood_planks.sbsar");
      Assert.Equal(TestHost.WoodPlanks, material.FileWrapper(false).Source());
      material.Fields.Set(SubstanceMaterial.tag_filename, "missing.sbsar");
      // A stored name with no matching file next to the document gives null.
      Assert.Null(material.FileWrapper(false));
    }

    [Fact]
    public void IconsGiveTheLogoAtTheAskedSize()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      var size = new System.Drawing.Size(24, 24);
      Assert.True(material.Icon(size, out var icon));
      Assert.True(material.VirtualIcon(size, out var virtual_icon));
      Assert.True(material.DynamicIcon(size, out var dynamic_icon, DynamicIconUsage.General));
      // All three icon calls return true and a bitmap of exactly the asked 24 by 24 pixels.
      Assert.All(new[] { icon, virtual_icon, dynamic_icon }, b => Assert.Equal(size, b.Size));
    }
  }
}
