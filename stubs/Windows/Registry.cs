/*
 * Stands in for Microsoft.Win32.Registry and RegistryKey, which off Windows have no registry
 * behind them (Registry.LocalMachine is null; OpenBaseKey throws PlatformNotSupportedException).
 * Declared in CalneTo.Service, they take the real ones' place for the service's files (a type of
 * the enclosing namespace is found before one a using imports), so those files run unchanged; the
 * real RegistryHive, RegistryView and RegistryValueKind enums are used as they are. The registry
 * lives in memory for the life of the process: HKEY_LOCAL_MACHINE and HKEY_USERS, names without
 * case, and the 32-bit view of HKLM\SOFTWARE redirected under SOFTWARE\WOW6432Node as on 64-bit
 * Windows.
 */
using System.Globalization;
using Microsoft.Win32;

namespace CalneTo.Service;

/// <summary>The registry's root keys.</summary>
internal static class Registry
{
    /// <summary>HKEY_LOCAL_MACHINE, in the 64-bit view.</summary>
    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

    /// <summary>HKEY_USERS.</summary>
    public static readonly RegistryKey Users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
}

/// <summary>An open registry key: its subkeys and its values.</summary>
internal sealed class RegistryKey : IDisposable
{
    /// <summary>One key in memory.</summary>
    private sealed class Node
    {
        public readonly Dictionary<string, Node> Keys = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, (object Value, RegistryValueKind Kind)> Values = new(StringComparer.OrdinalIgnoreCase);
        public bool Deleted;
    }

    private static readonly object s_gate = new();
    private static readonly Node s_machine = new();
    private static readonly Node s_users = new();

    private readonly Node _node;
    private readonly bool _writable;
    private readonly bool _redirected;

    private RegistryKey(Node node, bool writable, bool redirected)
    {
        _node = node;
        _writable = writable;
        _redirected = redirected;
    }

    /// <summary>A root key in the given view; only HKLM and HKU are kept.</summary>
    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => hKey switch
    {
        RegistryHive.LocalMachine => new RegistryKey(s_machine, true, view == RegistryView.Registry32),
        RegistryHive.Users => new RegistryKey(s_users, true, false),
        _ => throw new ArgumentException($"The stand-in registry keeps no {hKey}.", nameof(hKey)),
    };

    /// <summary>The number of subkeys.</summary>
    public int SubKeyCount
    {
        get { lock (s_gate) return Live().Keys.Count; }
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    /// <summary>The subkey at this path, or null when it isn't there.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        lock (s_gate)
        {
            var node = Live();
            foreach (var part in Parts(name))
            {
                if (!node.Keys.TryGetValue(part, out node)) return null;
            }
            return new RegistryKey(node, writable, false);
        }
    }

    public RegistryKey CreateSubKey(string subkey) => CreateSubKey(subkey, true);

    /// <summary>The subkey at this path, made with any missing keys on the way.</summary>
    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        lock (s_gate)
        {
            Writable();
            var node = Live();
            foreach (var part in Parts(subkey))
            {
                if (!node.Keys.TryGetValue(part, out var next)) node.Keys[part] = next = new Node();
                node = next;
            }
            return new RegistryKey(node, writable, false);
        }
    }

    /// <summary>Deletes the subkey and everything under it; a missing one throws only when asked to.</summary>
    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        lock (s_gate)
        {
            Writable();
            var parts = Parts(subkey);
            Node? parent = parts.Length == 0 ? null : Live();
            foreach (var part in parts.SkipLast(1))
            {
                if (parent is null || !parent.Keys.TryGetValue(part, out parent)) parent = null;
            }
            if (parent is null || !parent.Keys.Remove(parts[^1], out var gone))
            {
                if (throwOnMissingSubKey) throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.", nameof(subkey));
                return;
            }
            MarkDeleted(gone);
        }
    }

    public string[] GetSubKeyNames()
    {
        lock (s_gate) return [.. Live().Keys.Keys];
    }

    /// <summary>The names of the values; the default value's is empty.</summary>
    public string[] GetValueNames()
    {
        lock (s_gate) return [.. Live().Values.Keys];
    }

    /// <summary>A value (int, long, string, string[] or byte[] by its kind), or null when it isn't there; null or empty names the default value.</summary>
    public object? GetValue(string? name)
    {
        lock (s_gate)
        {
            if (!Live().Values.TryGetValue(name ?? string.Empty, out var held)) return null;
            return held.Value switch
            {
                string[] list => list.Clone(),
                byte[] bytes => bytes.Clone(),
                var value => value,
            };
        }
    }

    public RegistryValueKind GetValueKind(string? name)
    {
        lock (s_gate)
        {
            return Live().Values.TryGetValue(name ?? string.Empty, out var held)
                ? held.Kind
                : throw new IOException("The specified registry key does not exist.");
        }
    }

    /// <summary>Sets a value, its kind taken from the value: int as DWord, string[] as MultiString, byte[] as Binary, anything else as String.</summary>
    public void SetValue(string? name, object value) => SetValue(name, value, value switch
    {
        int => RegistryValueKind.DWord,
        string[] => RegistryValueKind.MultiString,
        byte[] => RegistryValueKind.Binary,
        _ => RegistryValueKind.String,
    });

    /// <summary>Sets a value as the given kind; a value that can't be held as that kind throws ArgumentException.</summary>
    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        object held;
        try
        {
            held = valueKind switch
            {
                RegistryValueKind.String or RegistryValueKind.ExpandString => value.ToString()!,
                RegistryValueKind.DWord => value is uint u ? unchecked((int)u) : Convert.ToInt32(value, CultureInfo.InvariantCulture),
                RegistryValueKind.QWord => value is ulong w ? unchecked((long)w) : Convert.ToInt64(value, CultureInfo.InvariantCulture),
                RegistryValueKind.MultiString => ((string[])value).Clone(),
                RegistryValueKind.Binary => ((byte[])value).Clone(),
                _ => throw new ArgumentException($"The stand-in registry keeps no {valueKind} values.", nameof(valueKind)),
            };
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            throw new ArgumentException("The type of the value object did not match the specified RegistryValueKind or the object could not be properly converted.", e);
        }
        lock (s_gate)
        {
            Writable();
            Live().Values[name ?? string.Empty] = (held, valueKind);
        }
    }

    /// <summary>Deletes a value; a missing one throws only when asked to.</summary>
    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        lock (s_gate)
        {
            Writable();
            if (!Live().Values.Remove(name ?? string.Empty) && throwOnMissingValue)
                throw new ArgumentException("No value exists with that name.", nameof(name));
        }
    }

    public void Dispose() { }

    /// <summary>The path's key names; from the 32-bit view of HKLM, SOFTWARE\... becomes SOFTWARE\WOW6432Node\....</summary>
    private string[] Parts(string path)
    {
        var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return _redirected && parts.Length > 0 && string.Equals(parts[0], "SOFTWARE", StringComparison.OrdinalIgnoreCase)
               && !(parts.Length > 1 && string.Equals(parts[1], "WOW6432Node", StringComparison.OrdinalIgnoreCase))
            ? [parts[0], "WOW6432Node", .. parts[1..]]
            : parts;
    }

    /// <summary>This key's node; a key deleted since it was opened throws, as Windows does.</summary>
    private Node Live() => _node.Deleted
        ? throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.")
        : _node;

    private void Writable()
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }

    private static void MarkDeleted(Node node)
    {
        node.Deleted = true;
        foreach (var child in node.Keys.Values) MarkDeleted(child);
    }
}
