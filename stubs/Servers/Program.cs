/*
 * Starts the local server stand-ins for a run of the service here, on loopback only: the
 * hosts-file DNS upstream (UDP and TCP) and the HTTP stand-in for the rules server, the time
 * source and DNS over HTTPS. Runs until stopped. Arguments: [dns port] [http port] [rules folder]
 * [hosts file], defaulting to 5353, 8053, ./rules and the hosts.txt beside the program.
 */
using System.Net;
using CalneTo.Stubs.Servers;

int dnsPort = args.Length > 0 ? int.Parse(args[0]) : 5353;
int httpPort = args.Length > 1 ? int.Parse(args[1]) : 8053;
string rules = args.Length > 2 ? args[2] : "rules";
string hosts = args.Length > 3 ? args[3] : Path.Combine(AppContext.BaseDirectory, "hosts.txt");
Directory.CreateDirectory(rules);

await using var dns = new HostsDns(hosts, new IPEndPoint(IPAddress.Loopback, dnsPort));
await using var web = new WebStandIn(httpPort, rules, dns);
Console.WriteLine($"Upstream DNS stand-in on {dns.Endpoint} (UDP, TCP); rules, time and DoH on {web.Base}");
Console.WriteLine($"  CALNETO_UPSTREAM_DNS={dns.Endpoint}");
Console.WriteLine($"  CALNETO_RULES_MANIFEST={web.Base}rules/latest.json");
Console.WriteLine($"  CALNETO_TIME_URL={web.Base}time");
Console.WriteLine($"  CALNETO_FAMILY_DOH={web.Base}dns-query");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
