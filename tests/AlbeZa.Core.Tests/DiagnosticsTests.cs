/*
 * Checks that the self-test runs a one-second tone through a dictation pipeline and prints the raw
 * transcription and the cleaned text with its total time.
 */
using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class DiagnosticsTests
{
    [Fact]
    public async Task SelfTest_prints_the_raw_and_the_cleaned_text()
    {
        // Multipart audio uploads start with a boundary's two dashes, so only they get the raw
        // text.
        var http = new FakeHttp((_, body) => (200, body.StartsWith("--")
            ? """{"texte":"bonjour tout le monde"}"""
            : """{"texte":"Bonjour tout le monde."}"""));
        var o = new StringWriter();
        var ok = await Diagnostics.SelfTest(Fx.WavFile(Fx.Tone(1)), new DictationPipeline(Fx.Transcriber(http)), o);
        Assert.True(ok);
        Assert.Contains("BRUT : bonjour tout le monde\n", o.ToString().ReplaceLineEndings("\n"));
        Assert.Matches(@"PROPRE \([\d,.]+ s en tout\) : Bonjour tout le monde\.", o.ToString());
    }
}
