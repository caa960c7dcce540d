/*
 * Marker attribute for parameters that carries no data itself.
 */
using System;

namespace VelvaTo.XD.CustomAttributes
{
  [AttributeUsage(AttributeTargets.Parameter)]
  public class SwaggerIgnoreAttribute : Attribute
  {
  }
}
