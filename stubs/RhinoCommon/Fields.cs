// Stand-in for the host's render content fields (RhinoCommon: Rhino.Render.Fields): named values
// of the types the plug-in stores (string, int, float, bool, Color4f).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Render.Fields
{
  public class Field
  {
    internal Field(string name, object value) { Name = name; m_value = value; }

    object m_value;

    public string Name { get; }
    public string Prompt { get; internal set; }
    public object MinValue { get; internal set; }
    public object MaxValue { get; internal set; }
    public int SectionId { get; internal set; }
    public bool IsHiddenInAutoUI { get; set; }

    public object ValueAsObject() => m_value;

    public T GetValue<T>() => m_value is T value ? value : (T)Convert.ChangeType(m_value, typeof(T));

    internal void Set(object value) => m_value = value;

    internal Field Clone() => (Field)MemberwiseClone();
  }

  public class FieldDictionary : IEnumerable<Field>
  {
    readonly List<Field> m_fields = new List<Field>();

    internal Field Add(string key, object value)
    {
      RemoveField(key);
      var field = new Field(key, value);
      m_fields.Add(field);
      return field;
    }

    public Field Add(string key, string value) => Add(key, (object)value);
    public Field Add(string key, int value) => Add(key, (object)value);
    public Field Add(string key, float value) => Add(key, (object)value);
    public Field Add(string key, bool value) => Add(key, (object)value);

    public Field AddFilename(string key, string value, string prompt, int sectionId)
    {
      var field = Add(key, (object)value);
      field.Prompt = prompt;
      field.SectionId = sectionId;
      return field;
    }

    public Field GetField(string key) => m_fields.FirstOrDefault(f => f.Name == key);
    public bool ContainsField(string key) => GetField(key) != null;
    public bool RemoveField(string key) => m_fields.RemoveAll(f => f.Name == key) > 0;

    /// <summary>
    /// Sets the value of the field, adding the field when it is missing.
    /// </summary>
    public void Set(string key, object value)
    {
      var field = GetField(key);
      if (field == null)
        Add(key, value);
      else
        field.Set(value);
    }

    public void Set(string key, string value) => Set(key, (object)value);
    public void Set(string key, int value) => Set(key, (object)value);
    public void Set(string key, float value) => Set(key, (object)value);
    public void Set(string key, bool value) => Set(key, (object)value);
    public void Set(string key, Display.Color4f value) => Set(key, (object)value);

    public bool TryGetValue<T>(string key, out T value)
    {
      var field = GetField(key);
      value = field == null ? default(T) : field.GetValue<T>();
      return field != null;
    }

    internal void CopyFrom(FieldDictionary other)
    {
      m_fields.Clear();
      m_fields.AddRange(other.m_fields.Select(f => f.Clone()));
    }

    public IEnumerator<Field> GetEnumerator() => m_fields.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
