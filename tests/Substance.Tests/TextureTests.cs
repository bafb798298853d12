/*
 * Imports sample sbsar archives into the shared host document and checks how simulating a material
 * renders outputs to cached TIFF files, how the generation mode gates that work, which files are
 * embedded, how the texture hash and presets behave, and how engine progress reaches the status
 * bar. The tests share one document and cache, so some clear the cache or reload the plug-in to
 * stay independent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Render;
using Rhino.UI;
using Xunit;

namespace Substance.Tests
{
  public class TextureTests
  {
    public TextureTests() => TestHost.Start();

    static Material Simulate(SubstanceMaterial material, RenderTexture.TextureGeneration generation)
    {
      Material simulation = null;
      material.SimulateMaterial(ref simulation, generation);
      return simulation;
    }

    static System.Drawing.Color FirstPixel(string tiff)
    {
      // Disposing the bitmap at once releases the TIFF file, so later steps can overwrite or
      // delete it.
      using (var bitmap = new System.Drawing.Bitmap(tiff))
        return bitmap.GetPixel(0, 0);
    }

    [Fact]
    public void AllowedGenerationRendersAndAssignsCachedTiffs()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      material.Fields.Set("sub-crc-exclude-2006", false); // roughness switched off

      var pbr = Simulate(material, RenderTexture.TextureGeneration.Allow).PhysicallyBased;

      // The expected folder is the archive name plus the texture hash's GetHashCode in hex, and
      // every assigned texture must sit in that one folder.
      var folder = "wood_planks_" + material.CalculateTextureHash().GetHashCode().ToString("X2");
      var textures = pbr.GetTextures();
      Assert.Equal(5, textures.Length);
      Assert.All(textures, t => Assert.Equal(folder, Path.GetFileName(Path.GetDirectoryName(t.FileName))));
      Assert.All(textures, t => Assert.True(File.Exists(t.FileName)));

      var base_colour = pbr.GetTexture(TextureType.Bitmap);
      Assert.EndsWith("_basecolor.tiff", base_colour.FileName);
      var pixel = FirstPixel(base_colour.FileName);
      Assert.Equal(new[] { 140, 89, 51 }, new int[] { pixel.R, pixel.G, pixel.B });
      // Normal and height win over bump and displacement, which they exclude.
      Assert.EndsWith("_normal.tiff", pbr.GetTexture(TextureType.Bump).FileName);
      // With the roughness field set false, the roughness texture stays assigned but disabled,
      // while base colour stays enabled.
      Assert.False(pbr.GetTexture(TextureType.PBR_Roughness).Enabled);
      Assert.True(base_colour.Enabled);

      // Multiplier 1 x physical depth 1.5 cm = 15 mm in this millimetre model.
      pbr.GetTexture(TextureType.PBR_Displacement).GetAlphaBlendValues(out double amount, out _, out _, out _, out _);
      // The third argument is decimal places, so the amount must match 15 to five places.
      Assert.Equal(15.0, amount, 5);
    }

    [Fact]
    public void DisallowedGenerationRendersNothingAndSkipOnlyAssignsCachedTextures()
    {
      // Clears what earlier tests cached, so Skip cannot find images rendered before and the first
      // checks start from an empty cache.
      if (Directory.Exists(TestHost.Cache))
        Directory.Delete(TestHost.Cache, true);
      var material = TestHost.Import(TestHost.TwoGraphs);

      Assert.Empty(Simulate(material, RenderTexture.TextureGeneration.Disallow).PhysicallyBased.GetTextures());
      Assert.Empty(Simulate(material, RenderTexture.TextureGeneration.Skip).PhysicallyBased.GetTextures());
      // Neither Disallow nor Skip may write any file anywhere under the cache folder.
      Assert.False(Directory.Exists(TestHost.Cache) && Directory.EnumerateFiles(TestHost.Cache, "*", SearchOption.AllDirectories).Any());

      Simulate(material, RenderTexture.TextureGeneration.Allow);
      // Once an Allow render has filled the cache, Skip finds and assigns two textures from it.
      Assert.Equal(2, Simulate(material, RenderTexture.TextureGeneration.Skip).PhysicallyBased.GetTextures().Length);
    }

    [Fact]
    public void FilesToEmbedListTheArchiveWhenEmbeddingAndTheRenderedImages()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      Simulate(material, RenderTexture.TextureGeneration.Allow);
      var files = material.FilesToEmbed.ToList();
      // With embedding on, the archive path comes first, followed by seven rendered images for
      // eight entries.
      Assert.Equal(TestHost.WoodPlanks, files[0]);
      Assert.Equal(8, files.Count);
      var first_image = files[1];

      // The embed flag is part of the texture hash: the images are copied into the new folder.
      material.EmbedSbsar = false;
      Simulate(material, RenderTexture.TextureGeneration.Allow);
      files = material.FilesToEmbed.ToList();
      // Without embedding the archive drops out, leaving only the seven images, each an existing
      // TIFF.
      Assert.Equal(7, files.Count);
      Assert.All(files, f => Assert.True(f.EndsWith(".tiff") && File.Exists(f)));

      // Back to the first folder after one of its images went: the copy overwrites the others.
      File.Delete(first_image);
      material.EmbedSbsar = true;
      Simulate(material, RenderTexture.TextureGeneration.Allow);
      Assert.True(File.Exists(first_image));
    }

    [Fact]
    public void ImageFieldReachesTheEngineAsAnEncodedImage()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      var image = Path.Combine(TestHost.Samples, "oak_grain.png");
      material.Fields.Set("_1007_Filename", image);

      // Looks up the input by its label on the graph instance built from the material's archive
      // wrapper.
      var input = material.GraphInstance(material.FileWrapper(true)).FindInput("Grain Image");
      // The image's hash is its name's CRC32, the same in every process, and its write time.
      var hash = (int)RhinoMath.CRC32(0, System.Text.Encoding.UTF8.GetBytes(image)) ^ File.GetLastWriteTimeUtc(image).GetHashCode();
      Assert.Equal(hash, SubstanceInterface.Input_ImageUserData(input.CppPointer));
    }

    [Fact]
    public void TextureHashIgnoresExcludedFields()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);
      var hash = material.CalculateTextureHash();
      // Changing this excluded field and the displacement amount must leave the hash as it was.
      material.Fields.Set("sub-crc-exclude-2001", false);
      material.DisplacementAmount = 3.0f;
      Assert.Equal(hash, material.CalculateTextureHash());
      // _1003 is not excluded, so setting it to 0.25 must change the hash.
      material.Fields.Set("_1003", 0.25f);
      Assert.NotEqual(hash, material.CalculateTextureHash());
    }

    [Fact]
    public void PresetsAndDefaultsSetEveryFieldKind()
    {
      var material = TestHost.Import(TestHost.WoodPlanks);

      // The Oak preset sets both a filename field and a float field; SetToDefaults must then put
      // back grain.png and 0.6.
      Assert.True(material.ApplyPreset("Oak"));
      Assert.Equal("oak_grain.png", material.Fields.GetField("_1007_Filename").GetValue<string>());
      Assert.Equal(0.5f, material.Fields.GetField("_1003").GetValue<float>());

      Assert.True(material.SetToDefaults());
      Assert.Equal("grain.png", material.Fields.GetField("_1007_Filename").GetValue<string>());
      Assert.Equal(0.6f, material.Fields.GetField("_1003").GetValue<float>());
    }

    [Fact]
    public void PresetKeepsTheTextureSize()
    {
      using (var file = new FileWrapper(TestHost.WoodPlanks))
      {
        Assert.True(file.Open());
        file.InstanceAt(0).TextureSize = 2048;
        Assert.True(file.ApplyPreset(0, "Weathered")); // the preset sets $outputsize to 9,9
        Assert.Equal(2048, file.InstanceAt(0).TextureSize);
        // The asserted 11,11 is log2 of 2048 on each axis, so the texture size set before the
        // preset is what ends up in $outputsize.
        Assert.Equal("11,11", file.InstanceAt(0).FindInput("$outputsize").GetValue());
      }
    }

    [Fact]
    public void ModalRenderRunsInTheHiddenDialog()
    {
      using (var file = new FileWrapper(TestHost.TwoGraphs))
      {
        Assert.True(file.Open());
        uint total = 0, rendering = 0;
        Assert.True(Renderer.Render(true, new List<FileWrapper> { file }, true, ref total, ref rendering));
        Assert.NotNull(file.InstanceAt(1).TexturedOutputs()[0].Texture());
      }
    }

    [Fact]
    public void EngineProgressOffTheUiThreadReachesTheStatusBarUntilShutdown()
    {
      var file = TestHost.Import(TestHost.TwoGraphs).FileWrapper(true);
      void RenderOffUiThread()
      {
        RhinoApp.Wait(); // runs what earlier renders queued
        // Showing an empty meter from 0 and hiding it clears what earlier renders left, so only
        // this render's progress can satisfy the checks.
        StatusBar.ShowProgressMeter(0, 100, "", false, false);
        StatusBar.HideProgressMeter();
        uint total = 0, rendering = 0;
        // Task.Run puts the render on a pool thread and Wait blocks until it ends; the closing
        // RhinoApp.Wait then runs the status bar updates queued for the UI thread.
        Task.Run(() => Renderer.Render(false, new List<FileWrapper> { file }, true, ref total, ref rendering)).Wait();
        RhinoApp.Wait();
      }

      RenderOffUiThread();
      Assert.Equal("Substance - Rendering", StatusBar.ProgressMeterLabel);
      Assert.Equal(100, StatusBar.ProgressMeterPosition);
      Assert.False(StatusBar.ProgressMeterVisible);

      // After Shutdown the same render must leave the meter at the reset position 0, showing
      // progress no longer reaches it.
      SubstancePlugin.Instance.Shutdown();
      try
      {
        RenderOffUiThread();
        Assert.Equal(0, StatusBar.ProgressMeterPosition);
      }
      finally
      {
        string error = "";
        // Reloads the plug-in even if the assertion fails, since the shared host serves the tests
        // that follow.
        Rhino.PlugIns.PlugIn.Load(out SubstancePlugin _, ref error);
      }
    }
  }
}
