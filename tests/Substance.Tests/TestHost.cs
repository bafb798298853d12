using System;
using System.IO;
using Rhino;
using Rhino.PlugIns;
using Rhino.Render;
using Substance;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Substance.Tests
{
  /// <summary>
  /// Does the host's part for the tests: starts the stand-in host once, with the plug-in loaded and
  /// an empty texture cache, and makes the calling thread the UI thread.
  /// </summary>
  static class TestHost
  {
    public static readonly string Samples = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/samples"));
    public static readonly string WoodPlanks = Path.Combine(Samples, "wood_planks.sbsar");
    public static readonly string TwoGraphs = Path.Combine(Samples, "two_graphs.sbsar");
    public static readonly string Cache = Path.Combine(Path.GetTempPath(), "SubstanceSBSARPackages");

    public static RhinoDoc Doc { get; private set; }

    public static void Start()
    {
      RhinoApp.Start();
      if (Doc != null)
        return;
      if (Directory.Exists(Cache))
        Directory.Delete(Cache, true);
      Doc = RhinoDoc.Create(UnitSystem.Millimeters, null);
      string error = "";
      PlugIn.Load(out SubstancePlugin _, ref error);
    }

    public static SubstanceMaterial Import(string file)
    {
      var serializer = RenderContentSerializer.Find("sbsar");
      serializer.Reports.Clear();
      serializer.LoadMultiple(Doc, new[] { file }, RenderContentKind.Material, LoadMultipleFlags.None);
      var material = (SubstanceMaterial)serializer.Reports[0].Content;
      Doc.AddRenderContent(material);
      return material;
    }
  }
}
