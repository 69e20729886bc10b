namespace CalneTo.Core.Sos;

/// <summary>The device's own disk, separate from the streak counter.</summary>
public interface ISosStore
{
    /// <summary>A missing or unreadable file answers nothing, which is not the same as Empty.</summary>
    SosKept Read();

    /// <summary>False means the disk refused; whatever was kept stays as it was.</summary>
    bool Write(SosKept kept);
}
