// Stand-in for the host's material, texture, colour and hashing types (RhinoCommon:
// Rhino.DocObjects, Rhino.Display, Rhino.FileIO).
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Rhino.DocObjects
{
  public enum TextureType
  {
    None, Bitmap, Bump, Transparency, PBR_Emission, PBR_AmbientOcclusion, PBR_Displacement,
    PBR_Roughness, PBR_Anisotropic, PBR_Anisotropic_Rotation, PBR_Clearcoat, PBR_ClearcoatRoughness,
    PBR_ClearcoatBump, PBR_SubsurfaceScattering, PBR_SubsurfaceScatteringRadius, PBR_Metallic,
    PBR_Specular, PBR_OpacityIor
  }

  public class Texture
  {
    readonly double[] m_blend = { 1.0, 0.0, 0.0, 0.0, 1.0 };

    public bool Enabled { get; set; } = true;
    public string FileName { get; set; } = "";
    public TextureType TextureType { get; internal set; }

    public void GetAlphaBlendValues(out double constant, out double a0, out double a1, out double a2, out double a3)
    {
      constant = m_blend[0]; a0 = m_blend[1]; a1 = m_blend[2]; a2 = m_blend[3]; a3 = m_blend[4];
    }

    public void SetAlphaBlendValues(double constant, double a0, double a1, double a2, double a3)
    {
      m_blend[0] = constant; m_blend[1] = a0; m_blend[2] = a1; m_blend[3] = a2; m_blend[4] = a3;
    }
  }

  public class Material
  {
    public string Name { get; set; }
    public PhysicallyBasedMaterial PhysicallyBased { get; private set; }

    /// <summary>
    /// This stub only creates an empty physically based material and carries over none of the
    /// material's settings, whereas RhinoCommon converts the existing material.
    /// </summary>
    public void ToPhysicallyBased()
    {
      if (PhysicallyBased == null)
        PhysicallyBased = new PhysicallyBasedMaterial();
    }
  }

  public class PhysicallyBasedMaterial
  {
    readonly Dictionary<TextureType, Texture> m_textures = new Dictionary<TextureType, Texture>();

    public bool SetTexture(Texture texture, TextureType which)
    {
      texture.TextureType = which;
      m_textures[which] = texture;
      return true;
    }

    public Texture GetTexture(TextureType which) => m_textures.TryGetValue(which, out var texture) ? texture : null;

    public Texture[] GetTextures() => m_textures.Values.ToArray();
  }
}

namespace Rhino.Display
{
  public struct Color4f
  {
    public Color4f(float red, float green, float blue, float alpha)
    {
      R = red; G = green; B = blue; A = alpha;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }

    public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", R, G, B, A);
  }
}

namespace Rhino.FileIO
{
  /// <summary>
  /// A SHA-1 hash algorithm, handed on to the framework's SHA-1.
  /// </summary>
  public class SHA1OpenNURBS : HashAlgorithm
  {
    readonly SHA1 m_sha1 = SHA1.Create();

    public override void Initialize() => m_sha1.Initialize();
    protected override void HashCore(byte[] array, int ibStart, int cbSize) => m_sha1.TransformBlock(array, ibStart, cbSize, null, 0);

    protected override byte[] HashFinal()
    {
      m_sha1.TransformFinalBlock(new byte[0], 0, 0);
      return m_sha1.Hash;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        m_sha1.Dispose();
      base.Dispose(disposing);
    }
  }
}
