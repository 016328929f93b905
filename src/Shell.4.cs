using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace Obnotia.Driver
{
internal partial class Shell : Window
{
  // Remembers each screen's position, search text and folded categories.
  sealed class ListPosition { public double offset; public string query = ""; public readonly HashSet<long> expanded = new HashSet<long>(); }
}
}
