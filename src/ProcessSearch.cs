/*
 * Plain data holders for process lookup: a snapshot of a process's id, name and title, a chosen
 * process paired with a match count, and a snapshot paired with a score.
 */
using System.Diagnostics;

public sealed class ProcessSnapshot {
    public int Id;
    public string Name;
    public string Title;

    /// <summary>
    /// Null name or title are stored as empty strings.
    /// </summary>
    public ProcessSnapshot(int id, string name, string title) {
        Id = id;
        Name = name ?? "";
        Title = title ?? "";
    }
}

public sealed class MatchResult {
    public Process Process;
    public int TotalMatches;

    public MatchResult(Process process, int totalMatches) {
        Process = process;
        TotalMatches = totalMatches;
    }
}

public sealed class ScoredSnapshot {
    public ProcessSnapshot Item;
    public int Score;

    public ScoredSnapshot(ProcessSnapshot item, int score) {
        Item = item;
        Score = score;
    }
}
