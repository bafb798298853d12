// The start: does the host program's part, and no more, through the stand-in host in
// stubs/RhinoCommon. Usage: dotnet run --project examples/Host -- FILE.sbsar ...
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.UI.Controls;
using Substance;

/// <summary>
/// Runs the plugin's material features once from the console: it loads the plugin, builds materials
/// from the files given or from interactive defaults, prints their fields, simulated textures and
/// editor sections, then runs the command and shuts the plugin down.
/// </summary>
static class Program
{
  static int Main(string[] args)
  {
    RhinoApp.Start();
    var doc = RhinoDoc.Create(UnitSystem.Millimeters, null);

    string error = "";
    var rc = PlugIn.Load(out SubstancePlugin plugin, ref error);
    // The load result and error text are printed before the check, and any code other than Success
    // ends the run with exit code 1.
    Console.WriteLine("Loaded {0}: {1} {2}", plugin.GetType().Name, rc, error);
    if (rc != LoadReturnCode.Success)
      return 1;

    var materials = new List<RenderMaterial>();
    if (args.Length > 0)
    {
      var serializer = RenderContentSerializer.Find("sbsar");
      // Reports are cleared first so that only this call's loads are read back, and each report's
      // content is cast to RenderMaterial.
      serializer.Reports.Clear();
      serializer.LoadMultiple(doc, args, RenderContentKind.Material, LoadMultipleFlags.None);
      foreach (var report in serializer.Reports)
        materials.Add((RenderMaterial)report.Content);
      // A file is listed as skipped when no report has exactly its string as FileName, so
      // "a/x.sbsar" counts as skipped if its report says "./a/x.sbsar".
      foreach (var file in args.Where(f => serializer.Reports.All(r => r.FileName != f)))
        Console.WriteLine("Skipped {0}: no material", file);
    }
    else
    {
      var material = new SubstanceMaterial();
      // With no arguments, one default material is made, and it is kept only if
      // GetDefaultsInteractive returns true.
      if (material.GetDefaultsInteractive())
        materials.Add(material);
      else
        Console.WriteLine("No material created");
    }

    foreach (var material in materials)
    {
      doc.AddRenderContent(material);
      Material simulation = null;
      // The material is added to the document before it is simulated; simulation starts as null
      // and comes back through the ref argument, and the texture loop below reads its
      // PhysicallyBased part.
      material.SimulateMaterial(ref simulation, RenderTexture.TextureGeneration.Allow);
      Console.WriteLine();
      Console.WriteLine("Material \"{0}\"", material.Name);
      foreach (var field in material.Fields)
        Console.WriteLine("  {0} = {1}", field.Name, field.ValueAsObject());
      foreach (var texture in simulation.PhysicallyBased.GetTextures())
        Console.WriteLine("  texture {0}: {1} ({2})", texture.TextureType, texture.FileName, texture.Enabled ? "enabled" : "disabled");
      foreach (var file in material.FilesToEmbed)
        Console.WriteLine("  embeds {0}", file);
    }

    if (materials.Count > 0)
    {
      Console.WriteLine();
      Console.WriteLine("Material editor:");
      // One view model covers all materials, but the sections and automatic fields come from the
      // first material only.
      var editor = new RdkViewModel(materials);
      foreach (var section in materials[0].CreateUserInterfaceSections())
      {
        if (section is EtoContentUISection2 eto_section)
        {
          // Each Eto section is attached to the editor before its visible children are printed.
          editor.Attach(eto_section);
          Console.WriteLine("[{0}]", eto_section.Caption.English);
          foreach (var control in eto_section.Children.Where(c => c.Visible))
            PrintControl(control);
        }
        else if (section is AutomaticUserInterfaceSection automatic)
        {
          Console.WriteLine("[{0}]", automatic.Caption);
          // Automatic sections have no controls of their own, so their fields are looked up by
          // section id and printed as prompt and value.
          foreach (var field in materials[0].AutomaticSectionFields(automatic.SectionId))
            Console.WriteLine("  {0} = {1}", field.Prompt, field.ValueAsObject());
        }
      }
    }

    Console.WriteLine();
    Console.WriteLine("SubstanceCommand: {0}", new SubstanceCommand().Execute(doc, RunMode.Interactive));
    plugin.Shutdown();
    return 0;
  }

  /// <summary>
  /// Prints one line for each control kind handled below, and nothing for any other control;
  /// ComboBox must stay ahead of DropDown, its base class in Eto, or the compiler rejects the later
  /// case as already handled.
  /// </summary>
  static void PrintControl(Control control)
  {
    switch (control)
    {
      case Label label:
        Console.WriteLine("  label: {0}", label.Text);
        break;
      case LinkButton link:
        Console.WriteLine("  link: {0}", link.Text);
        break;
      case Button button:
        Console.WriteLine("  button: {0}", button.Text);
        break;
      case CheckBox check:
        // A null Checked, the indeterminate state, prints as "mixed".
        Console.WriteLine("  check box: {0} = {1}", check.Text, check.Checked?.ToString() ?? "mixed");
        break;
      case ComboBox combo:
        Console.WriteLine("  combo box: \"{0}\" of [{1}]", combo.Text, string.Join(", ", combo.Items.Select(i => i.Text)));
        break;
      case DropDown list:
        Console.WriteLine("  list: \"{0}\" of [{1}]", list.SelectedKey, string.Join(", ", list.Items.Select(i => i.Text)));
        break;
      case NumericUpDownWithUnitParsing number:
        // When alternate text is visible, it is printed instead of the number.
        Console.WriteLine("  number: {0}", number.IsAlternateTextVisible ? number.AlternateText : number.Value.ToString());
        break;
      case ImageView image:
        // With no image, both sizes format as empty, so the line reads "image: x".
        Console.WriteLine("  image: {0}x{1}", image.Image?.Width, image.Image?.Height);
        break;
    }
  }
}
