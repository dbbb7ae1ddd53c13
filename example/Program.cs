// The start: does the host's part for the licence module, with the built-in public key.
// Usage: dotnet run --project example -- <state folder> [licence code]
using Plugin.Platform.Token;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Events;

// Without a state folder there is nowhere to root the module's state, so the run stops with exit
// code 1 before anything is registered.
if (args.Length == 0)
{
    Console.WriteLine("用法: dotnet run --project example -- <状态目录> [授权码]");
    return 1;
}

// The container builds its provider at the first Resolve and reads registrations only then, so
// these host instances and the module's RegisterTypes must all come before anything is resolved.
var container = new DependencyInjectionContainer();
var eventAggregator = new EventAggregator();
container.RegisterInstance(typeof(ILogService), new ConsoleLogService());
container.RegisterInstance(typeof(IFileStorageService), new FileStorageService());
// Made absolute so the state paths do not shift with the working directory.
container.RegisterInstance(typeof(IStoragePathService), new StoragePathService(Path.GetFullPath(args[0])));
container.RegisterInstance(typeof(IEventAggregator), eventAggregator);
var module = new TokenModule();
module.RegisterTypes(container);
module.OnInitialized(container);
// GetEvent hands back one object per event type, so this handler sees any later Publish of the
// event from this aggregator; changes published before this point are not printed.
eventAggregator.GetEvent<PubSubEvent<AuthorizationSnapshotChangedEvent>>()
    .Subscribe(changed => Console.WriteLine($"Status changed: {changed.Snapshot.Status}"));

var tokenService = (ITokenService)container.Resolve(typeof(ITokenService));
tokenService.EnsureDefaultLicenseFileExists();
// The first snapshot shows the licence already stored, before any code given on the command line.
await tokenService.ValidateAsync();
Print(tokenService.CurrentSnapshot);
// A second argument is taken as a licence code; the return value of ActivateAsync is ignored,
// because the second printed snapshot shows the outcome.
if (args.Length > 1)
{
    await tokenService.ActivateAsync(args[1]);
    Print(tokenService.CurrentSnapshot);
}

// As the host does when it stops.
(tokenService as IDisposable)?.Dispose();
// Exit code 0 means only that a folder was given, not that the licence is authorized.
return 0;

static void Print(LicenseAuthorizationSnapshot snapshot)
{
    Console.WriteLine($"Status: {snapshot.Status} (authorized: {snapshot.IsAuthorized})");
    Console.WriteLine($"Reason: {snapshot.Reason}");
    Console.WriteLine($"DeviceId: {snapshot.DeviceId}");
    // A null expiry prints as "-"; "u" gives the universal sortable form.
    Console.WriteLine($"LicenseId: {snapshot.LicenseId}  Expires: {snapshot.ExpirationTime?.ToString("u") ?? "-"}");
    // A null cap or remainder prints as "-".
    Console.WriteLine($"Runtime: {snapshot.AccumulatedAppRuntimeSeconds} s of {snapshot.MaxAppRuntimeSeconds?.ToString() ?? "-"} s, remaining {snapshot.RemainingAppRuntimeSeconds?.ToString() ?? "-"} s");
}
