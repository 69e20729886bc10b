/*
 * Stands in for CsWin32's Windows.Win32.Foundation types the service uses (HANDLE, BOOL, PWSTR,
 * WIN32_ERROR), declared by hand in the shapes CsWin32 generates, since CsWin32 is not served off
 * Windows. Only the members the service calls are here.
 */
namespace Windows.Win32.Foundation;

/// <summary>A kernel object handle, as a plain pointer-sized value.</summary>
internal readonly struct HANDLE
{
    internal readonly IntPtr Value;

    internal HANDLE(IntPtr value) => Value = value;

    /// <summary>The handle that stands for none.</summary>
    internal static HANDLE Null => default;

    /// <summary>True for the handle that stands for none.</summary>
    internal bool IsNull => Value == default;
}

/// <summary>The four-byte Win32 boolean, convertible to and from bool.</summary>
internal readonly struct BOOL
{
    private readonly int _value;

    internal BOOL(bool value) => _value = value ? 1 : 0;

    public static implicit operator bool(BOOL value) => value._value != 0;

    public static implicit operator BOOL(bool value) => new(value);
}

/// <summary>A pointer to a null-terminated UTF-16 string.</summary>
internal readonly unsafe struct PWSTR
{
    internal readonly char* Value;

    internal PWSTR(char* value) => Value = value;

    public static implicit operator char*(PWSTR value) => value.Value;

    public static implicit operator PWSTR(char* value) => new(value);

    /// <summary>The string pointed at, or null for a null pointer.</summary>
    public override string? ToString() => Value is null ? null : new string(Value);
}

/// <summary>The Win32 error codes the stand-in answers with.</summary>
internal enum WIN32_ERROR : uint
{
    ERROR_SUCCESS = 0,
    ERROR_FILE_NOT_FOUND = 2,
    ERROR_ACCESS_DENIED = 5,
    ERROR_INVALID_HANDLE = 6,
    ERROR_NO_MORE_FILES = 18,
    ERROR_BAD_LENGTH = 24,
    ERROR_INVALID_PARAMETER = 87,
    ERROR_INSUFFICIENT_BUFFER = 122,
    ERROR_SERVICE_DOES_NOT_EXIST = 1060,
    ERROR_SERVICE_NOT_ACTIVE = 1062,
    APPMODEL_ERROR_NO_PACKAGE = 15700,
}
