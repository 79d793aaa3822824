// AlbeZa.Core joint comme le fait une application : compte, relais, dictée, diagnostic.
// Arguments : adresse du serveur, e-mail, mot de passe, fichier WAV.
using AlbeZa.Core;

// Exactly four arguments are needed. Otherwise the usage line goes to standard error and the
// process exits with code 2.
if (args.Length != 4)
{
    Console.Error.WriteLine("Usage : dotnet run --project example -- <serveur> <email> <mot de passe> <fichier.wav>");
    return 2;
}
Backend.BaseUrl = new Uri(args[0]);

using var http = new HttpClient();
// The device is identified by a fingerprint of the machine name. An assembly without a version
// gives an empty version string.
var device = new FixedDevice(Device.Fingerprint(Environment.MachineName), Environment.MachineName,
    Environment.OSVersion.ToString(), typeof(Program).Assembly.GetName().Version?.ToString() ?? "");

var account = new Account(http, device, new MemoryAccountStorage());
account.Start(timers: false);
await account.Login(args[1], args[2]);
Console.WriteLine("ÉTAT : " + account.State);
if (account.Issue is { } issue) Console.WriteLine("PROBLÈME : " + Account.IssueText(issue, account.IssueStatus));

// The relay asks the account for a token on each call and passes on whether to renew it. The !
// assumes a connected account, since RelayToken gives null otherwise.
var relay = new RelayClient(http, device, async renew => (await account.RelayToken(renew))!);
var pipeline = new DictationPipeline(new Transcriber(relay, () => new Prefs()));

await Diagnostics.RelayTest(http, device, Console.Out);
// The WAV goes through transcription and cleanup, and the raw and cleaned texts are written to the
// console.
await Diagnostics.SelfTest(args[3], pipeline, Console.Out);
return 0;
