/*
 * Starts the built service program for a test the way a run here starts it: as root, in a mount
 * namespace of its own whose /etc/resolv.conf names 127.0.0.1, so the machine's name lookups
 * reach the service's resolver as the name-resolution rule makes them do on Windows. The local
 * server stand-ins run in the test process on free loopback ports, and every CALNETO_ setting
 * points the service at them and at a fresh data folder. The install folder is the folder of the
 * test's own program, so the test is a caller the pipe serves. Disposing stops it all.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CalneTo.Core.Dns;
using CalneTo.Core.Ipc;
using CalneTo.Stubs.Servers;

namespace CalneTo.Tests.Service;

/// <summary>The service program running against the stand-ins, for one test.</summary>
internal sealed class ServiceRun : IAsyncDisposable
{
    private readonly string _root;
    private readonly Process _process;
    private readonly List<string> _log = [];

    public HostsDns Upstream { get; }
    public WebStandIn Web { get; }
    public string RulesFolder => Path.Combine(_root, "served");
    public string DataFolder => Path.Combine(_root, "data");

    /// <summary>What the service wrote to its console so far.</summary>
    public string Log { get { lock (_log) return string.Join("\n", _log); } }

    private ServiceRun(string root, Process process, HostsDns upstream, WebStandIn web)
    {
        _root = root;
        _process = process;
        Upstream = upstream;
        Web = web;
    }

    /// <summary>Starts the service; <paramref name="installFolder"/> defaults to the test program's own folder.</summary>
    public static ServiceRun Start(string? installFolder = null)
    {
        string root = Directory.CreateTempSubdirectory("calneto-stand-ins-").FullName;
        string hosts = Path.Combine(root, "hosts.txt");
        File.WriteAllText(hosts, "192.0.2.10 example.com allowed.test\n");
        var upstream = new HostsDns(hosts, new IPEndPoint(IPAddress.Loopback, 0));
        string served = Path.Combine(root, "served");
        Directory.CreateDirectory(served);
        var web = new WebStandIn(FreePort(), served, upstream);

        string resolv = Path.Combine(root, "resolv.conf");
        File.WriteAllText(resolv, "nameserver 127.0.0.1\n");
        string tests = typeof(ServiceRun).Assembly.Location;
        string service = typeof(CalneTo.Service.ProtectionHost).Assembly.Location;
        var start = new ProcessStartInfo("unshare")
        {
            ArgumentList =
            {
                "-m", "sh", "-c",
                "mount --bind \"$0\" /etc/resolv.conf && exec \"$1\" exec --runtimeconfig \"$2\" --depsfile \"$3\" \"$4\"",
                resolv, Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                Path.ChangeExtension(tests, ".runtimeconfig.json"), Path.ChangeExtension(tests, ".deps.json"), service,
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.Environment["CALNETO_DATA_FOLDER"] = Path.Combine(root, "data");
        start.Environment["CALNETO_INSTALL_FOLDER"] = installFolder ?? Path.GetDirectoryName(Environment.ProcessPath)!;
        start.Environment["CALNETO_UPSTREAM_DNS"] = upstream.Endpoint.ToString();
        start.Environment["CALNETO_FAMILY_DOH"] = web.Base + "dns-query";
        start.Environment["CALNETO_RULES_MANIFEST"] = web.Base + "rules/latest.json";
        start.Environment["CALNETO_TIME_URL"] = web.Base + "time";
        var process = Process.Start(start)!;
        var run = new ServiceRun(root, process, upstream, web);
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) lock (run._log) run._log.Add(line); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) lock (run._log) run._log.Add(line); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return run;
    }

    /// <summary>The service's status once its first protection check has ended, or fails the test after a minute.</summary>
    public async Task<ProtectionStatus> FirstCheckAsync()
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(60);
        while (DateTime.UtcNow < until && !_process.HasExited)
        {
            if (await ServiceClient.StatusAsync() is { CheckedAt: not null } status) return status;
            await Task.Delay(250);
        }
        throw new TimeoutException("No first protection check. Service log:\n" + Log);
    }

    /// <summary>
    /// An install folder holding copies of the example pipe client under the app's name
    /// (CalneTo.exe) and the browser host's (Browsers/calneto-nmh.exe), so each copy is the
    /// program the service takes it for. With <paramref name="realHost"/> Browsers/ holds the
    /// built host instead, laid out as a run here lays it out.
    /// </summary>
    public static string InstallFolderWithClients(bool realHost = false)
    {
        string install = Directory.CreateTempSubdirectory("calneto-install-").FullName;
        string browsers = Path.Combine(install, "Browsers");
        if (realHost)
        {
            Directory.CreateDirectory(browsers);
            foreach (string file in new[] { "calneto-nmh.dll", "calneto-nmh.deps.json", "calneto-nmh.runtimeconfig.json",
                         "CalneTo.Core.dll", "BouncyCastle.Cryptography.dll", "kernel32.dll.so" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(browsers, file));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "calneto-nmh"), Path.Combine(browsers, "calneto-nmh.exe"));
        }
        foreach (var (folder, name) in realHost ? new[] { (install, "CalneTo.exe") } : new[] { (install, "CalneTo.exe"), (browsers, "calneto-nmh.exe") })
        {
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "CalneTo.PipeClient.dll", "CalneTo.PipeClient.deps.json",
                         "CalneTo.PipeClient.runtimeconfig.json", "CalneTo.Core.dll", "BouncyCastle.Cryptography.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CalneTo.PipeClient"), Path.Combine(folder, name));
        }
        return install;
    }

    /// <summary>Asks the pipe through the client copy at <paramref name="program"/>; its exit code and what it printed.</summary>
    public static async Task<(int Code, string Output)> AskAsAsync(string program, string op, string? body = null)
    {
        var start = new ProcessStartInfo(program) { ArgumentList = { op }, RedirectStandardOutput = true, RedirectStandardError = true };
        if (body is not null) start.ArgumentList.Add(body);
        if (Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") is { } host)
            start.Environment["DOTNET_ROOT"] = Path.GetDirectoryName(host);
        using var process = Process.Start(start)!;
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output + await error);
    }

    /// <summary>One A question to the service's resolver on 127.0.0.1:53.</summary>
    public static async Task<DnsMessage> AskAsync(string name)
    {
        var query = new DnsMessage
        {
            Id = (ushort)Random.Shared.Next(1, ushort.MaxValue),
            Flags = 0x0100,
            Questions = { new DnsMessage.Question(name, DnsMessage.Types.A, 1) },
        };
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await socket.SendToAsync(query.Encode(), new IPEndPoint(IPAddress.Loopback, 53), limit.Token);
        byte[] buffer = new byte[1500];
        int got = await socket.ReceiveAsync(buffer, limit.Token);
        return DnsMessage.Parse(buffer.AsSpan(0, got))!;
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        // A stop signal lets the host shut down as a service stop would; a kill follows after ten seconds.
        if (!_process.HasExited && kill(_process.Id, 15) == 0)
        {
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await _process.WaitForExitAsync(wait.Token); }
            catch (OperationCanceledException) { }
        }
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        await Web.DisposeAsync();
        await Upstream.DisposeAsync();
        try { Directory.Delete(_root, recursive: true); }
        catch (IOException) { }
    }
}
