/*
 * Stores a format string for a property, set once through the constructor and exposed read-only.
 */
using System;
using System.Globalization;

namespace VelvaTo.XD.CustomAttributes
{
  [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  public class FormatAttribute : Attribute
  {
    public string Format
    {
      get;
    }

    public FormatAttribute(string format)
    {
      Format = format;
    }
  }
}
