// The library's example and the sample client that releases carry as app/Velvizo.exe: the installed
// client's part of the update cycle. Run it from an installed app folder, as the setup starts it.
using VelviZo.Distribution;

var app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
foreach (var name in new[] { ReleaseInstallation.DataEnvironmentVariable, ReleaseInstallation.VerificationMsVariable,
    ReleaseInstallation.LauncherStartUtcVariable, ReleaseInstallation.SkipStartupUpdateEnvironmentVariable })
    Console.WriteLine($"{name}={Environment.GetEnvironmentVariable(name)}");
// The running client holds its data folder's lock, shared, as the installer expects.
var data = Environment.GetEnvironmentVariable(ReleaseInstallation.DataEnvironmentVariable);
using var session = data is null ? null : new FileStream(Path.Combine(data, "client.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
using var updates = InstalledUpdateCheck.PublicSubscriber();
Console.WriteLine($"upgrade cleanup removed {updates.FinishUpgradeCleanup(app)} bytes");
if (Environment.GetEnvironmentVariable(ReleaseInstallation.SkipStartupUpdateEnvironmentVariable) is not null) return 0;
InstalledUpdateOffer offer;
try { offer = await updates.CheckAsync(app); }
catch (Exception error) { Console.WriteLine($"update check failed: {error.Message}"); return 1; }
Console.WriteLine($"update offer: version {offer.Version}, sequence {offer.Sequence}, {(offer.Available ? "available" : "nothing newer available")}");
if (!args.Contains("--update") || !offer.Available) return 0;
// The setup beside the client is trusted only with the SHA-256 that the installed release's signed manifest lists.
using var keys = typeof(ReleaseTrust).Assembly.GetManifestResourceStream("VelviZo.Distribution.TrustedReleaseKeys.json")!;
using var contents = new MemoryStream();
keys.CopyTo(contents);
var trust = new ReleaseTrust(ReleaseTrust.Parse<ReleaseKey[]>(contents.ToArray()), "subscriber", null);
var installed = trust.Verify(ReleaseInstallation.ReadBounded(Path.Combine(app, "..", "release.json"), 16_000_000), false);
var setup = installed.Manifest.Files.Single(file => file.Path == "VelviZo.Setup.exe");
System.Diagnostics.Process.Start(InstalledUpdateHandoff.Prepare(app, setup.Sha256, installAndLaunch: true))?.Dispose();
Console.WriteLine("handed over to the setup");
return 0;
