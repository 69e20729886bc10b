/*
 * An injectable source of random doubles, so a fixed sequence can be supplied.
 */
namespace CalneTo.Core.Moments;

public interface IEmberRandom
{
    /// <summary>Uniform in [0, 1).</summary>
    double Next();
}
