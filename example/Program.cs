// The README's example: Example SETTINGS_JSON AUDIO_FILE OUT_WAV [REALTIME_URL]
using Accounts;
using Audio;
using Solronia.Core;

// Runs the library once from the command line. It loads and prints the settings from the first
// argument and formats one sample message with a Localizer built from the settings' language. It
// passes the second argument's bytes to AudioClip.DecodeFile and writes the samples to the third
// as WAV. With a fourth argument it also signs a new user up and in over the realtime client.
var settings = AppSettings.Load(args[0]);
Console.WriteLine($"settings: server {settings.Server}, sounds {settings.SoundsOn}, migrated {settings.Migrated}");

var localizer = new Localizer(settings.Language);
var message = new DisplayMessage { From = "ann", Text = "hello", Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
Console.WriteLine($"message: {MessageFormatter.FormatNotice(message, localizer, false)}");

var clip = AudioClip.DecodeFile(File.ReadAllBytes(args[1]), args[1]);
using (var wav = new WavWriter(File.Create(args[2]), clip.SampleRate))
{
    // Each float sample is scaled by 32767 and clamped to the short range, so 1.0 gives 32767, and
    // 1.5 gives 49150.5, which is clamped to 32767 rather than wrapping.
    wav.Write(clip.Samples.Select(s => (short)Math.Clamp(s * 32767f, short.MinValue, short.MaxValue)).ToArray());
    Console.WriteLine($"audio: {clip.Duration:0.00} s at {clip.SampleRate} Hz written to {args[2]}");
}

if (args.Length > 3)
{
    var client = new RealtimeClient(new Uri(args[3]), new ConnectionProfile("example", "Example"), null);
    await client.ConnectAsync();
    var tokens = new TextValue();
    var session = new AccountSession(client, tokens);
    var name = "user" + Environment.ProcessId;
    Console.WriteLine($"sign up: {await session.SignUpAsync(name, "password1")}");
    await session.SignInAsync(name, "password1");
    Console.WriteLine($"sign in: signed in {session.IsSignedIn}, token {tokens.GetText()}");
    await client.CloseAsync();
}
