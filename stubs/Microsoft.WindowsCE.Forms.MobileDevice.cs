// Stand-in for Microsoft.WindowsCE.Forms.MobileDevice of the .NET Compact
// Framework: the device raises Hibernate when it runs low on memory; this
// machine never does.
using System;

namespace Microsoft.WindowsCE.Forms
{
  public sealed class MobileDevice
  {
#pragma warning disable 67
    public static event EventHandler Hibernate;
#pragma warning restore 67
  }
}
