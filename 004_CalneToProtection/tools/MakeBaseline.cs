#:project ../../002_CalneToCore/CalneTo.Core.csproj
/*
 * Remakes the baseline rule bundle that CalneTo.Protection embeds as CalneTo.baseline.sxrb
 * (src/Rules/baseline.sxrb): the plainest working bundle, written by the project's own
 * RuleBundleWriter, with a few adult-site names on reserved test domains so blocking can be seen.
 * Run from this folder: dotnet run MakeBaseline.cs [output path]
 *
 * Baseline.Load reads it through RuleBundle.FromSealedBaseline, which checks no signature, so the
 * bundle is signed with a one-off random key that is thrown away; it is no key of the pinned set
 * and a downloaded bundle signed with it would be refused.
 */
using System.Security.Cryptography;
using CalneTo.Core.Rules;

var output = args.Length > 0 ? args[0] : Path.Combine("..", "src", "Rules", "baseline.sxrb");
var writer = new RuleBundleWriter(rulesVersion: 1, createdAtMs: 1735689600000, k0: 0x0706050403020100, k1: 0x0F0E0D0C0B0A0908);
writer.SuffixHosts.UnionWith(["example-adult.test", "adult.example", "adult-site.test"]);
writer.ExactHosts.Add("www.example-adult.test");
writer.AllowHosts.Add("safe.adult.example");
writer.HostKeywords.Add("=pornexample");
writer.SafeSearch["www.search.example"] = "safe.search.example";
File.WriteAllBytes(output, writer.Build(RandomNumberGenerator.GetBytes(32)));
Console.WriteLine($"{output}: {new FileInfo(output).Length} bytes");
