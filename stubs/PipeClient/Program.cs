/*
 * Plays an app's part on the service's pipe: sends one operation, with an optional JSON body,
 * through Core's ServiceClient and prints the answer. The service serves it only when this
 * program's own folder is where the service looks for CalneTo's programs (CALNETO_INSTALL_FOLDER).
 * Use: CalneTo.PipeClient op [json-body]
 */
using CalneTo.Core.Ipc;

if (args.Length == 0)
{
    Console.Error.WriteLine("Use: CalneTo.PipeClient op [json-body]   e.g. status, recheck, policy");
    return 2;
}
var (answer, body, error) = await ServiceClient.AskAsync(args[0], args.Length > 1 ? args[1] : null);
if (error is not null)
{
    Console.Error.WriteLine(error);
    return 1;
}
Console.WriteLine(body);
return answer is { Ok: true } ? 0 : 1;
