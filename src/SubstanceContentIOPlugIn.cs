/*
 * Lets Rhino import sbsar files as materials, several per call. Write and Read do nothing and
 * report failure, so loading goes through LoadMultiple. In deferred mode it reports an empty
 * placeholder material for each file; otherwise it reports a SubstanceMaterial for each file whose
 * SetFile succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Render;

namespace Substance
{
  public class SubstanceContentIOPlugIn : RenderContentSerializer
  {
    public SubstanceContentIOPlugIn() : base("sbsar", RenderContentKind.Material, true, false)
    {
      // NOP
    }

    public override string EnglishDescription => "Substance SBSAR files";

    public override bool CanLoadMultiple()
    {
      return true;
    }

    public override bool Write(string pathToFile, RenderContent renderContent, CreatePreviewEventArgs previewArgs)
    {
      return false;
    }

    public override RenderContent Read(string pathToFile)
    {
      return null;
    }

    [System.Runtime.InteropServices.Guid("6841D0E3-B9ED-4217-8AB6-CB602689835F")]
    public class SBSARTextureIODeferredContent : RenderMaterial
    {
      public override string TypeName => "";

      public override string TypeDescription => "";
    }

    public override bool LoadMultiple(RhinoDoc doc, IEnumerable<string> fileNames, RenderContentKind contentKind, LoadMultipleFlags flags)
    {
      // Rejects any content kind other than Material, the kind passed to the base constructor.
      if (contentKind != ContentKind)
        return false;

      var list = fileNames.ToList();
      if ((flags & LoadMultipleFlags.Deferred) != 0)
      {
        foreach (string fileName in list)
        {
          ReportDeferredContentAndFile(new SBSARTextureIODeferredContent(), fileName, 0);
        }

        return true;
      }

      foreach (string fileName in list)
      {
        var mt = new SubstanceMaterial();
        // Files that SetFile rejects are skipped without notice, and the method still returns
        // true.
        if (mt.SetFile(fileName))
          ReportContentAndFile(mt, fileName, 0);
      }

      return true;
    }
  }
}
