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
  // Remembers each list's scroll position, search text and the rounds folded open.
  sealed class ListPosition { public double offset; public string query = ""; public readonly HashSet<long> expanded = new HashSet<long>(); }
  // Thrown by RequireNetwork when no network interface is up; Run shows it as a connection message.
  sealed class NoSignal : System.Exception { }
  // Stops an action before it is tried while the device is offline; practising alone needs no
  // network unless evenInPractice is set.
  void RequireNetwork(bool evenInPractice) { if ((evenInPractice || !Demo) && !NetworkInterface.GetIsNetworkAvailable()) throw new NoSignal(); }
}
internal enum MainTab { Visits, History, Queue, Profile }
}
