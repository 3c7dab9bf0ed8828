/*
 * Declares an assembly attribute naming another assembly; the constructor ignores its argument.
 */
namespace System.Runtime.CompilerServices {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal sealed class IgnoresAccessChecksToAttribute : Attribute {
    public IgnoresAccessChecksToAttribute(string assemblyName) {
    }
  }
}
