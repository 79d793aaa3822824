namespace AlbeZa.Core;

// Un passage entendu, en secondes depuis le début de la piste.
public sealed record Segment(double Start, double End, string Text);

// Une ligne du compte rendu : T en secondes depuis le début, Who « Toi » ou « Participants ».
public sealed class MeetingLine
{
    public double T { get; set; }
    public string Who { get; set; } = "";
    public string Text { get; set; } = "";
}

// Une action à faire, et qui la fait.
public sealed class MeetingAction
{
    public string Who { get; set; } = "";
    public string What { get; set; } = "";
}

// Une réunion et son compte rendu.
public sealed class Meeting
{
    public string? Note { get; set; }
    public string? Status { get; set; }
    public string? Title { get; set; }
    public List<MeetingLine> Lines { get; set; } = [];
    public List<string> Summary { get; set; } = [];
    public List<string> Decisions { get; set; } = [];
    public List<MeetingAction> Actions { get; set; } = [];
}
