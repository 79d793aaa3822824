using AlbeZa.Core;

namespace AlbeZa.Core.Tests;

public class MeetingTests
{
    const string Minutes = """{"titre":"Point budget","resume":["On garde le budget."],"decisions":["Budget gardé"],"actions":[{"qui":"Toi","quoi":"envoyer le devis"}]}""";

    [Fact]
    public async Task Process_turns_two_tracks_into_done_minutes()
    {
        var mic = Fx.WavFile(Fx.Tone(2));
        var system = Fx.WavFile(Fx.Tone(2, 0.3f));
        var asked = new List<string>();
        var m = await MeetingProcessor.Process(new Meeting(), mic, system, "fr",
            (wav, seconds, lang) => Task.FromResult(new List<Segment> { new(0.5, seconds, Wav.Decode(wav).Max() > 0.4f ? "j'envoie le devis demain" : "on garde le budget") }),
            (sys, text) => { asked.Add(text); return Task.FromResult(Minutes); },
            _ => Task.CompletedTask, _ => { });
        Assert.Equal("done", m.Status);
        Assert.Equal("Point budget", m.Title);
        Assert.Equal(["On garde le budget."], m.Summary);
        Assert.Equal(["Budget gardé"], m.Decisions);
        Assert.Equal(("Toi", "envoyer le devis"), (m.Actions[0].Who, m.Actions[0].What));
        Assert.Equal(2, m.Lines.Count);
        Assert.Equal("[00:00] Participants : on garde le budget\n[00:00] Toi : j'envoie le devis demain", Assert.Single(asked));
    }

    [Fact]
    public async Task Merge_is_retried_after_a_service_failure()
    {
        var rows = new[] { new string('a', 10000), new string('b', 10000) };
        var merges = 0;
        var result = await MeetingProcessor.Summarize(rows, _ => { }, (sys, text) =>
        {
            if (sys != MeetingProcessor.MergePrompt) return Task.FromResult("{}");
            if (merges++ == 0) throw new RelayException(RelayFailure.Service, "", 503);
            return Task.FromResult(Minutes);
        }, _ => Task.CompletedTask);
        Assert.Equal(Minutes, result);
        Assert.Equal(2, merges);
    }
}
