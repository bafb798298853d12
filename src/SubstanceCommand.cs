/*
 * Registers a hidden Rhino command whose RunCommand does nothing and reports success.
 */
using Rhino;
using Rhino.Commands;

namespace Substance
{
  [CommandStyle(Style.Hidden)]
  public class SubstanceCommand : Command
  {
    public override string EnglishName => "SubstanceCommand";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {

      return Result.Success;
    }
  }
}
