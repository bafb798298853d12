// Stand-in for the host's render content API (RhinoCommon: Rhino.Render): contents with their
// fields and editor sections, the content serializer registry and the helpers the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Render.Fields;

namespace Rhino.Render
{
  /// <summary>
  /// Keeps render contents as plain managed objects whose parameters live in a FieldDictionary,
  /// with editor sections rebuilt by CreateUserInterfaceSections on each call through the content's
  /// OnAddUserInterfaceSections. Serializers go into one static table keyed by lower-case
  /// extension, so a later registration for the same extension replaces the earlier one, and Find
  /// trims a leading dot before looking up; LoadMultiple results are collected in each serializer's
  /// Reports list.
  /// </summary>
  [Flags]
  public enum RenderContentKind { None = 0, Material = 1, Environment = 2, Texture = 4 }

  [Flags]
  public enum LoadMultipleFlags { None = 0, Deferred = 1 }

  [Flags]
  public enum RenderContentStyles { None = 0, TextureSpace = 1, PreviewCache = 2 }

  public enum ChangeContexts { UI, Program, Ignore }
  public enum DynamicIconUsage { General, TreeControl, SubnodeControl }

  public class CreatePreviewEventArgs : EventArgs { }

  /// <summary>
  /// An automatic editor section: the host shows the visible fields whose section id matches.
  /// </summary>
  public class AutomaticUserInterfaceSection
  {
    public string Caption { get; internal set; }
    public int SectionId { get; internal set; }
  }

  public abstract class RenderContent : IDisposable
  {
    readonly List<object> m_sections = new List<object>();
    int m_change_depth;

    public abstract string TypeName { get; }
    public abstract string TypeDescription { get; }

    public FieldDictionary Fields { get; private set; } = new FieldDictionary();
    public string Name { get; set; }
    public RhinoDoc DocumentAssoc { get; internal set; }
    public RenderContentStyles Styles { get; private set; } = RenderContentStyles.TextureSpace;

    protected void ModifyRenderContentStyles(RenderContentStyles stylesToAdd, RenderContentStyles stylesToRemove)
    {
      Styles = (Styles | stylesToAdd) & ~stylesToRemove;
    }

    public bool BeginChange(ChangeContexts changeContext) => ++m_change_depth > 0;
    public bool EndChange() => --m_change_depth >= 0;

    /// <summary>
    /// An independent copy: the fields are copied, not shared.
    /// </summary>
    public RenderContent MakeCopy()
    {
      var copy = (RenderContent)MemberwiseClone();
      copy.Fields = new FieldDictionary();
      copy.Fields.CopyFrom(Fields);
      return copy;
    }

    public object GetParameter(string parameterName) => Fields.GetField(parameterName)?.ValueAsObject();

    public bool SetParameter(string parameterName, object value)
    {
      Fields.Set(parameterName, value);
      return true;
    }

    // This stand-in host has no child contents: every child slot is off at full amount.
    public bool ChildSlotOn(string paramName) => false;
    public double ChildSlotAmount(string paramName) => 100.0;

    public virtual bool Icon(System.Drawing.Size size, out System.Drawing.Bitmap bitmap)
    {
      bitmap = null;
      return false;
    }

    public virtual bool VirtualIcon(System.Drawing.Size size, out System.Drawing.Bitmap bitmap) => Icon(size, out bitmap);

    public virtual bool DynamicIcon(System.Drawing.Size size, out System.Drawing.Bitmap bitmap, DynamicIconUsage usage) => Icon(size, out bitmap);

    public virtual ulong GetUiHash() => 0;

    public virtual IEnumerable<string> FilesToEmbed => Enumerable.Empty<string>();

    protected virtual bool OnGetDefaultsInteractive() => true;

    /// <summary>
    /// Host call: lets the content ask the user for its defaults before it is created.
    /// </summary>
    public bool GetDefaultsInteractive() => OnGetDefaultsInteractive();

    protected virtual void OnAddUserInterfaceSections() { }

    protected bool AddUserInterfaceSection(UI.Controls.EtoContentUISection2 section)
    {
      m_sections.Add(section);
      return true;
    }

    protected bool AddAutomaticUserInterfaceSection(string caption, int id)
    {
      m_sections.Add(new AutomaticUserInterfaceSection { Caption = caption, SectionId = id });
      return true;
    }

    /// <summary>
    /// Host call: the fields an automatic section shows, those made with a prompt for it and not
    /// hidden.
    /// </summary>
    public IEnumerable<Field> AutomaticSectionFields(int sectionId) =>
      Fields.Where(f => f.SectionId == sectionId && !f.IsHiddenInAutoUI && !string.IsNullOrEmpty(f.Prompt));

    /// <summary>
    /// Host call: the editor sections of the content, in order; each is an EtoContentUISection2
    /// or an AutomaticUserInterfaceSection.
    /// </summary>
    public IList<object> CreateUserInterfaceSections()
    {
      m_sections.Clear();
      OnAddUserInterfaceSections();
      return m_sections.ToList();
    }

    protected void BeginCreateDynamicFields(bool automatic) { }
    protected void EndCreateDynamicFields() { }

    protected Field CreateDynamicField(string internalName, string localName, string englishName, object value, object minValue, object maxValue, int sectionId)
    {
      var field = Fields.Add(internalName, value);
      field.Prompt = englishName;
      field.MinValue = minValue;
      field.MaxValue = maxValue;
      field.SectionId = sectionId;
      return field;
    }

    public void Dispose() { }
  }

  public abstract class RenderMaterial : RenderContent
  {
    public virtual void SimulateMaterial(ref Material simulation, RenderTexture.TextureGeneration tg)
    {
      if (simulation == null)
        simulation = new Material();
      simulation.Name = Name;
    }
  }

  public static class RenderTexture
  {
    public enum TextureGeneration { Allow, Disallow, Skip }
  }

  /// <summary>
  /// What a serializer reported to the host during LoadMultiple.
  /// </summary>
  public class ReportedContent
  {
    public RenderContent Content { get; internal set; }
    public string FileName { get; internal set; }
    public bool Deferred { get; internal set; }
  }

  public abstract class RenderContentSerializer
  {
    static readonly Dictionary<string, RenderContentSerializer> m_registered = new Dictionary<string, RenderContentSerializer>();

    protected RenderContentSerializer(string fileExtension, RenderContentKind contentKind, bool canRead, bool canWrite)
    {
      FileExtension = fileExtension;
      ContentKind = contentKind;
      CanRead = canRead;
      CanWrite = canWrite;
    }

    public string FileExtension { get; }
    public RenderContentKind ContentKind { get; }
    public bool CanRead { get; }
    public bool CanWrite { get; }
    public Guid PlugInId { get; private set; }

    /// <summary>
    /// Filled by ReportContentAndFile and ReportDeferredContentAndFile; the host reads and clears it.
    /// </summary>
    public List<ReportedContent> Reports { get; } = new List<ReportedContent>();

    public abstract string EnglishDescription { get; }
    public virtual bool CanLoadMultiple() => false;
    public abstract RenderContent Read(string pathToFile);
    public abstract bool Write(string pathToFile, RenderContent renderContent, CreatePreviewEventArgs previewArgs);
    public virtual bool LoadMultiple(RhinoDoc doc, IEnumerable<string> fileNames, RenderContentKind contentKind, LoadMultipleFlags flags) => false;

    public bool RegisterSerializer(Guid plugInId)
    {
      PlugInId = plugInId;
      m_registered[FileExtension.ToLowerInvariant()] = this;
      return true;
    }

    /// <summary>
    /// Host call: the serializer registered for a file extension, or null.
    /// </summary>
    public static RenderContentSerializer Find(string fileExtension)
    {
      m_registered.TryGetValue(fileExtension.TrimStart('.').ToLowerInvariant(), out var serializer);
      return serializer;
    }

    protected void ReportContentAndFile(RenderContent renderContent, string pathToFile, int flags)
    {
      Reports.Add(new ReportedContent { Content = renderContent, FileName = pathToFile });
    }

    protected void ReportDeferredContentAndFile(RenderContent renderContent, string pathToFile, int flags)
    {
      Reports.Add(new ReportedContent { Content = renderContent, FileName = pathToFile, Deferred = true });
    }
  }

  public class RenderContentCollection
  {
    readonly List<RenderContent> m_contents;

    public RenderContentCollection(IEnumerable<RenderContent> contents) { m_contents = contents.ToList(); }

    public ContentCollectionIterator Iterator() => new ContentCollectionIterator(m_contents);
  }

  public class ContentCollectionIterator
  {
    readonly List<RenderContent> m_contents;
    int m_index = -1;

    internal ContentCollectionIterator(List<RenderContent> contents) { m_contents = contents; }

    public RenderContent First()
    {
      m_index = -1;
      return Next();
    }

    public RenderContent Next() => ++m_index < m_contents.Count ? m_contents[m_index] : null;

    public void DeleteThis() => m_index = m_contents.Count;
  }

  /// <summary>
  /// Keeps a copy of each content as it was before a change, for the document's undo.
  /// </summary>
  public class ContentUndoHelper : IDisposable
  {
    public ContentUndoHelper(RhinoDoc doc, string description) { Description = description; }

    public string Description { get; }
    public List<RenderContent> Saved { get; } = new List<RenderContent>();

    public bool ModifyContent(RenderContent content)
    {
      Saved.Add(content.MakeCopy());
      return true;
    }

    public void Dispose() { }
  }

  public static class ParameterNames
  {
    public static class PhysicallyBased
    {
      public const string BaseColor = "base-color";
      public const string Opacity = "opacity";
      public const string Emission = "emission";
      public const string AmbientOcclusion = "ambient-occlusion";
      public const string Bump = "bump";
      public const string Displacement = "displacement";
      public const string Roughness = "roughness";
      public const string Anisotropic = "anisotropic";
      public const string AnisotropicRotation = "anisotropic-rotation";
      public const string Clearcoat = "clearcoat";
      public const string ClearcoatRoughness = "clearcoat-roughness";
      public const string ClearcoatBump = "clearcoat-bump";
      public const string SubsurfaceScatteringColor = "subsurface-scattering-color";
      public const string SubsurfaceScatteringRadius = "subsurface-scattering-radius";
      public const string Metallic = "metallic";
      public const string Specular = "specular";
      public const string OpacityIor = "opacity-ior";
    }
  }

  public static class Utilities
  {
    /// <summary>
    /// Finds a file stored with a relative path: as it is, beside the document, or in the working
    /// folder. Empty when not found.
    /// </summary>
    public static string FindFile(RhinoDoc doc, string fullPathToFile)
    {
      if (string.IsNullOrEmpty(fullPathToFile))
        return "";
      var candidates = new List<string> { fullPathToFile };
      var doc_folder = string.IsNullOrEmpty(doc?.Path) ? null : System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(doc.Path));
      var name = System.IO.Path.GetFileName(fullPathToFile);
      if (doc_folder != null && !System.IO.Path.IsPathRooted(fullPathToFile))
        candidates.Add(System.IO.Path.Combine(doc_folder, fullPathToFile));
      if (doc_folder != null)
        candidates.Add(System.IO.Path.Combine(doc_folder, name));
      candidates.Add(System.IO.Path.Combine(Environment.CurrentDirectory, name));
      return candidates.Select(System.IO.Path.GetFullPath).FirstOrDefault(System.IO.File.Exists) ?? "";
    }
  }
}
