/*
 * Computes the two lists the conduit host needs: the program paths a door is fitted for, and the
 * addresses allowed through it. Programs normalises and deduplicates paths, skipping those
 * BrowserIdentity.IsNever rejects. Permits drops loopback and unspecified addresses.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using CalneTo.Core.Extension;
using CalneTo.Core.Guard;

namespace CalneTo.Protection.Extension;

/// <summary>
/// The two small decisions the conduit host owns: which programs it is fitted to, and which addresses keep passing
/// through it. Pure and total, so they run cross-platform.
/// </summary>
public static class DoorPlan
{
  /// <summary>
  /// The programs a door is fitted for, in the order given: each path normalised and taken once, skipping any that is
  /// never locked, and at most 32 of them.
  /// </summary>
  public static IReadOnlyList<string> Programs(IEnumerable<string> paths, string installFolder, string windowsFolder)
  {
    ArgumentNullException.ThrowIfNull(paths);
    HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase);
    List<string> programs = [];
    foreach (string path in paths)
    {
      // The cap is checked before each path, so at most 32 programs are kept and every later path
      // is ignored.
      if (programs.Count == 32)
      {
        break;
      }

      if (BrowserIdentity.IsNever(new ProgramFacts(path, null, null, null, false, default, 0, false),
            installFolder, windowsFolder))
      {
        continue;
      }

      string normal = BrowserIdentity.NormalPath(path);
      // Duplicates are detected on the normalised path ignoring case, and the first occurrence
      // keeps its place in the order.
      if (keys.Add(normal))
      {
        programs.Add(normal);
      }
    }

    return programs;
  }

  /// <summary>
  /// The addresses the conduit must let through itself: every non-loopback address given, deduplicated and bounded.
  /// The unspecified addresses are refused outright, since a passage built on one would open the whole conduit rather
  /// than one host.
  /// </summary>
  public static IReadOnlyList<IPAddress> Permits(IEnumerable<IPAddress> addresses)
  {
    List<IPAddress> permitted = [];
    // Take runs after Distinct, so the bound of 1024 counts distinct addresses.
    permitted.AddRange(addresses
      .Where(a => !IPAddress.IsLoopback(a) && !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any))
      .Distinct()
      .Take(1024));
    return new SealedList<IPAddress>(permitted);
  }

  /// <summary>The fixed identifier of the conduit's sublayer.</summary>
  public static readonly Guid SubLayer = new("9b2d7c4e-1f3a-4d6b-8e5c-2a7f0b9d3c61");
}
