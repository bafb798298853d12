/*
 * Checks that loading the plug-in creates a hidden TexturePixelSize setting of 1024 and registers
 * the sbsar serializer under the plug-in's id, and that the command is hidden and succeeds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.UI;
using Xunit;

namespace Substance.Tests
{
  public class PlugInTests
  {
    public PlugInTests() => TestHost.Start();

    [Fact]
    public void LoadCreatesHiddenTextureSizeSettingAndRegistersSerializer()
    {
      string error = "";
      Assert.Equal(LoadReturnCode.Success, PlugIn.Load(out SubstancePlugin plugin, ref error));

      Assert.True(plugin.Settings.TryGetInteger("TexturePixelSize", out int size));
      Assert.Equal(1024, size);
      Assert.True(plugin.Settings.IsHiddenFromUserInterface("TexturePixelSize"));
      Assert.Equal(plugin.Id, RenderContentSerializer.Find("sbsar").PlugInId);

      plugin.SetTexturePixelSize(2048);
      Assert.Equal(2048, plugin.TexturePixelSize());
      // Puts back the default of 1024, because the host and loaded plug-in are shared by every
      // test and a left-over 2048 would carry into later tests.
      plugin.SetTexturePixelSize(1024);
    }

    [Fact]
    public void CommandIsHiddenAndSucceeds()
    {
      var command = new SubstanceCommand();
      Assert.Equal(Result.Success, command.Execute(TestHost.Doc, RunMode.Interactive));
      // Equal requires the styles to be exactly Hidden, with no other flag combined.
      var style = (CommandStyleAttribute)System.Attribute.GetCustomAttribute(typeof(SubstanceCommand), typeof(CommandStyleAttribute));
      Assert.Equal(Style.Hidden, style.Styles);
    }
  }
}
