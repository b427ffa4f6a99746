/*
 * Unit tests for the assistant's core logic: parsing actions and answers from model JSON, and the
 * consent and permission types that decide which actions may run without asking. They also cover
 * AgentLoop, which asks an IAgentBrain, runs the returned actions through an IAgentActionRunner
 * and records progress in an AgentSession. ScriptedBrain returns canned replies and
 * RecordingRunner logs each action it receives. Together they let the loop's prompt count, step
 * list and final phase be checked without a model or real system calls.
 */
using System.Text.Json;
using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.Core.Tests;

public sealed class AgentTests
{
    /// <summary>
    /// The JsonDocument is disposed once FromJson returns, so the parsed action must not keep the
    /// element.
    /// </summary>
    private static AgentAction Action(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return AgentAction.FromJson(doc.RootElement);
    }

    private static readonly AgentAction LockAction = new(AgentActionKind.Lock);

    [Fact]
    public void ActionParsingAppliesAliasesDefaultsAndClamps()
    {
        // Type names match without regard to case, and aliases map to kinds: open_settings becomes
        // OpenPage with page settings and level 0.
        Assert.Equal(new AgentAction(AgentActionKind.OpenPage, Page: "settings", Level: 0),
            Action("{\"type\":\"Open_Settings\"}"));
        // A level given as the string "150" is read as a number and clamped to 100.
        Assert.Equal(100, Action("{\"type\":\"volume\",\"level\":\"150\"}").Level);
        Assert.Equal("play_pause", Action("{\"type\":\"pause\"}").Command);
        // A timer with no minutes defaults to cancel; with minutes 5 it becomes start with 5.
        Assert.Equal("cancel", Action("{\"type\":\"timer\"}").Command);

        var timer = Action("{\"type\":\"timer\",\"minutes\":5}");
        Assert.Equal(("start", 5), (timer.Command, timer.Minutes));
        Assert.Equal("Memulai timer 5 menit…", timer.Describe());

        var url = Action("{\"type\":\"open_url\",\"url\":\"https://example.com/a\"}");
        Assert.True(url.NeedsConfirmation);
        Assert.EndsWith("https://example.com/a", url.ConfirmationPrompt());
    }

    /// <summary>
    /// Each case must parse to Unknown: a non-object, an unknown type, a missing or zero required
    /// value, a javascript: URL, a missing app, folder or page, or whitespace-only copy text.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{\"type\":\"rm_rf\"}")]
    [InlineData("{\"type\":\"volume\"}")]
    [InlineData("{\"type\":\"timer\",\"command\":\"start\",\"minutes\":0}")]
    [InlineData("{\"type\":\"open_url\",\"url\":\"javascript:alert(1)\"}")]
    [InlineData("{\"type\":\"open_app\"}")]
    [InlineData("{\"type\":\"copy\",\"text\":\"  \"}")]
    [InlineData("{\"type\":\"open_folder\"}")]
    [InlineData("{\"type\":\"open_page\"}")]
    public void InvalidActionsAreDropped(string json)
    {
        Assert.Equal(AgentActionKind.Unknown, Action(json).Kind);
    }

    [Fact]
    public void FolderPathsRejectNetworkAndControlCharacters()
    {
        // UNC paths in either slash style, and control characters, are refused. ResolveFolderPath
        // returns empty for a refused path and expands ~ to the user profile.
        Assert.False(AgentAction.IsSafeFolderPath(@"\\server\share"));
        Assert.False(AgentAction.IsSafeFolderPath("//server/share"));
        Assert.False(AgentAction.IsSafeFolderPath("docs\u0001"));
        Assert.Equal("", AgentAction.ResolveFolderPath(@"\\server\share"));
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"),
            AgentAction.ResolveFolderPath("~/Documents"));
    }

    [Fact]
    public void AnswerParsesEmbeddedJsonAndKeepsValidActions()
    {
        // The JSON is taken from a fenced block after leading text. Braces inside the say string
        // do not end it, the unknown action is dropped, and done given as the string "false"
        // counts as false.
        var answer = AgentAnswer.Parse("Oke:\n```json\n{\"say\":\"Sip {ya}\",\"actions\":[{\"type\":\"mute\",\"on\":true},{\"type\":\"bogus\"}],\"done\":\"false\",\"listen\":true}\n```");

        Assert.Equal("Sip {ya}", answer.Say);
        Assert.Equal(AgentActionKind.Mute, Assert.Single(answer.Actions).Kind);
        Assert.False(answer.Done);
        Assert.True(answer.Listen);

        // Text without JSON is trimmed and becomes a plain answer. An empty say with no actions is
        // replaced by a fixed fallback message.
        Assert.Equal(AgentAnswer.Plain("Halo biasa"), AgentAnswer.Parse(" Halo biasa "));
        Assert.Equal("Aku belum bisa menyelesaikan ini.", AgentAnswer.Parse("{\"say\":\"\",\"actions\":[],\"done\":false}").Say);
        Assert.Equal("Halo\n\"dunia!", AgentAnswer.PartialSay("{\"say\": \"Halo\\n\\\"dunia\\u0021"));
        Assert.Equal("", AgentAnswer.PartialSay("{\"actions\":"));
    }

    private sealed class ScriptedBrain(params string[] replies) : IAgentBrain
    {
        private int _next;
        public List<string> Prompts { get; } = new();
        public Func<AgentAskResult>? Result { get; init; }

        public Task<AgentAskResult> AskAsync(string prompt, CancellationToken cancellationToken)
        {
            Prompts.Add(prompt);
            // When Result is set, it replaces the scripted replies for every call.
            if (Result is not null) return Task.FromResult(Result());
            // Once the replies run out the last one repeats, so one reply can serve any number of
            // turns.
            var text = replies[Math.Min(_next++, replies.Length - 1)];
            return Task.FromResult(AgentAskResult.Success(text));
        }
    }

    private sealed class RecordingRunner(Func<AgentAction, AgentActionOutcome> run) : IAgentActionRunner
    {
        public List<AgentAction> Ran { get; } = new();

        public AgentActionOutcome Run(AgentAction action)
        {
            Ran.Add(action);
            return run(action);
        }
    }

    [Fact]
    public async Task LoopActsThenReportsResultsBack()
    {
        var brain = new ScriptedBrain(
            "{\"say\":\"Cek dulu\",\"actions\":[{\"type\":\"system_info\"}],\"done\":false}",
            "{\"say\":\"Baterai 80%\",\"actions\":[],\"done\":true}");
        // Each action succeeds with a summary and a detail that must reach the brain in the next
        // prompt.
        var runner = new RecordingRunner(_ => AgentActionOutcome.Success("terbaca", "battery=80"));
        var session = new AgentSession();

        await new AgentLoop(brain, runner, session).RunAsync("  cek baterai ");

        Assert.Equal(AgentPhase.Ready, session.Phase);
        Assert.Equal("Baterai 80%", session.Draft);
        // The request is trimmed before it becomes the first prompt.
        Assert.Equal("cek baterai", brain.Prompts[0]);
        // The second prompt holds the step label, ok, the summary and the detail;
        // ReplaceLineEndings lets the expected text match on any platform.
        Assert.Contains("Membaca keadaan sistem → ok: terbaca\r\nbattery=80".ReplaceLineEndings(), brain.Prompts[1]);
        Assert.Equal(new[]
        {
            new AgentStep("Cek dulu", AgentStepState.Done),
            new AgentStep("Membaca keadaan sistem…", AgentStepState.Done, "terbaca", "battery=80"),
        }, session.Steps);
    }

    [Fact]
    public async Task LoopStopsAfterStepBudget()
    {
        // The one reply repeats with done false and an action each time, and every action throws,
        // so only the step budget ends the loop.
        var brain = new ScriptedBrain("{\"actions\":[{\"type\":\"mute\",\"on\":true}],\"done\":false}");
        var runner = new RecordingRunner(_ => throw new InvalidOperationException("boom"));
        var session = new AgentSession();

        await new AgentLoop(brain, runner, session).RunAsync("bisukan");

        // The expected counts tie the loop to AgentSession.MaxSteps: seven prompts, one action
        // fewer than MaxSteps, and a budget notice in the last prompt.
        Assert.Equal(7, brain.Prompts.Count);
        Assert.Equal(AgentSession.MaxSteps - 1, runner.Ran.Count);
        Assert.Contains("Jatah langkah habis", brain.Prompts[^1]);
        // Runner exceptions become failed steps carrying the exception message; they do not escape
        // RunAsync.
        Assert.All(session.Steps, s => Assert.Equal((AgentStepState.Failed, "gagal: boom"), (s.State, s.Detail)));
        Assert.Equal(AgentPhase.Ready, session.Phase);
    }

    [Fact]
    public async Task LoopAsksOnceMoreWhenAnswerIsNotDone()
    {
        // An answer with done false and no actions earns one more prompt; the repeated reply then
        // remains the draft.
        var brain = new ScriptedBrain("{\"say\":\"sebentar\",\"done\":false}");
        var session = new AgentSession();

        await new AgentLoop(brain, new RecordingRunner(_ => default), session).RunAsync("halo");

        Assert.Equal(2, brain.Prompts.Count);
        Assert.Equal("sebentar", session.Draft);
    }

    [Fact]
    public async Task LoopReportsFailuresRejectionsAndCancel()
    {
        var runner = new RecordingRunner(_ => default);

        var failed = new AgentSession();
        // Even an empty failure message ends in Error with a fixed prefix in the error text.
        await new AgentLoop(new ScriptedBrain { Result = () => AgentAskResult.Failure("") }, runner, failed).RunAsync("x");
        Assert.Equal(AgentPhase.Error, failed.Phase);
        Assert.StartsWith("Server AI tidak bisa dihubungi", failed.Error);

        var rejected = new AgentSession();
        await new AgentLoop(new ScriptedBrain { Result = () => AgentAskResult.Rejection("tidak boleh") }, runner, rejected).RunAsync("x");
        Assert.Equal("tidak boleh", rejected.Error);

        var crashed = new AgentSession();
        // An exception from the brain ends in an error whose text ends with the exception message.
        await new AgentLoop(new ScriptedBrain { Result = () => throw new IOException("putus") }, runner, crashed).RunAsync("x");
        Assert.EndsWith("putus", crashed.Error);

        var cancelled = new AgentSession();
        var brain = new ScriptedBrain("{}");
        // An already-cancelled token returns before any prompt and leaves the session Ready.
        await new AgentLoop(brain, runner, cancelled).RunAsync("x", new CancellationToken(true));
        Assert.Equal(AgentPhase.Ready, cancelled.Phase);
        Assert.Empty(brain.Prompts);

        // A whitespace-only request is ignored, and the session keeps the previous request x.
        await new AgentLoop(brain, runner, cancelled).RunAsync("  ");
        Assert.Equal("x", cancelled.Request);
    }

    [Fact]
    public void SessionCapsReplyAndFailsRunningStep()
    {
        var session = new AgentSession();
        session.Begin("tugas");
        session.StartStep("langkah");
        session.BeginReply();
        // MaxAnswerLength - 1 characters plus three more would overshoot by two, so the draft is
        // cut to exactly MaxAnswerLength.
        session.AppendReply(new string('a', AgentSession.MaxAnswerLength - 1));
        session.AppendReply("bcd");
        Assert.Equal(AgentSession.MaxAnswerLength, session.Draft.Length);
        Assert.True(session.IsBusy);

        // Fail marks the running step failed with a stop detail and sets the error. The snapshot
        // keeps all of this after Reset clears the session.
        session.Fail("rusak");
        var snapshot = session.Snapshot();
        session.Reset();

        Assert.Equal(AgentPhase.Error, snapshot.Phase);
        Assert.Equal(new AgentStep("langkah", AgentStepState.Failed, "dihentikan"), Assert.Single(snapshot.Steps));
        // Turning the snapshot into a history turn stores the error as the draft and the failed
        // step as not ok.
        var turn = ChatTurnData.From("tugas", Array.Empty<ChatAttachment>(), snapshot, DateTimeOffset.UnixEpoch);
        Assert.Equal("rusak", turn.Draft);
        Assert.False(turn.Steps[0].Ok);
        Assert.Empty(session.Steps);
    }

    [Fact]
    public void ConsentScopesAreOriginsAndFixedNames()
    {
        // The scope keeps the scheme, the host lowercased without www and a non-default port, and
        // drops the path and query. A default-port URL has no port in its scope.
        var url = new AgentAction(AgentActionKind.OpenUrl, Url: "https://WWW.Example.com:8443/a?b=1");

        Assert.Equal("open_url:https://example.com:8443", AgentConsent.ScopeOf(url));
        Assert.Equal("open_url:https://example.com", AgentConsent.UrlScope("https://example.com/x"));
        Assert.Equal("lock", AgentConsent.ScopeOf(LockAction));
        // Mute has no lasting scope, so it cannot be persisted, and Grant returns null for it.
        Assert.False(AgentConsent.CanPersist(new AgentAction(AgentActionKind.Mute)));
        Assert.Null(AgentConsent.FolderScope(@"\\server\share"));
        Assert.Equal("Membuka https://example.com:8443", AgentConsent.LabelOf(url));
        Assert.Equal("Menyalin teks ke clipboard", AgentConsent.Display("copy"));
        Assert.Equal("Aksi asisten", AgentConsent.Display("lain"));
        // Scopes are trimmed and lowercased. An open_url scope without an origin, or a scope
        // containing a control character, normalizes to empty.
        Assert.Equal("lock", AgentConsent.NormalizeScope(" LOCK "));
        Assert.Equal("", AgentConsent.NormalizeScope("open_url:"));
        Assert.Equal("", AgentConsent.NormalizeScope("co\npy"));
    }

    [Fact]
    public void PermissionsExpireAfter180Days()
    {
        // Grants last 180 days: day 179 is allowed and day 181 is not, and PruneExpired then
        // removes the grant.
        var t0 = DateTimeOffset.Now;
        var set = AgentPermissionSet.Empty;

        Assert.Equal("lock", set.Grant(LockAction, t0));
        Assert.Null(set.Grant(new AgentAction(AgentActionKind.Mute), t0));
        Assert.True(set.Allows(LockAction, t0.AddDays(179)));
        Assert.False(set.Allows(LockAction, t0.AddDays(181)));
        set.PruneExpired(t0.AddDays(181));
        Assert.Equal(0, set.Count);

        set.Grant(LockAction, t0);
        // Revoke normalizes its argument, so LOCK matches lock; a second revoke finds nothing.
        Assert.True(set.Revoke("LOCK"));
        Assert.False(set.Revoke("LOCK"));
    }

    [Fact]
    public void PermissionSetKeepsNewestValidGrants()
    {
        var t0 = DateTimeOffset.Now;
        // Scopes that differ only in case collapse to the newest grant. The 200-day-old grant has
        // expired, and the unknown scope rm is dropped.
        var set = AgentPermissionSet.From(new[]
        {
            new AgentPermission("LOCK", "", t0.AddDays(-2)),
            new AgentPermission("lock", "baru", t0.AddDays(-1)),
            new AgentPermission("copy", "lama", t0.AddDays(-200)),
            new AgentPermission("rm", "x", t0),
        }, t0);

        Assert.Equal(new AgentPermission("lock", "baru", t0.AddDays(-1)), Assert.Single(set.All));
        // An empty label is filled from the scope's display name.
        Assert.Equal("Mengunci layar", AgentPermissionSet.From(new[] { new AgentPermission("lock", "", t0) }).All[0].Label);
    }

    [Fact]
    public void PermissionFileRoundTripsAndRejectsBadInput()
    {
        // Create trims the label, and the file round-trips through Write and TryRead.
        var grant = AgentPermission.Create("copy", " Salin ");
        var file = new AgentPermissionFile(0, new[] { grant });

        Assert.True(AgentPermissionFile.TryRead(file.Write(), out var read));
        Assert.Equal("Salin", grant.Label);
        Assert.Equal(new[] { grant }, read.Permissions);
        // Version 2 and broken JSON are refused, while null input reads as an empty file.
        Assert.False(AgentPermissionFile.TryRead("{\"version\":2,\"permissions\":[]}", out _));
        Assert.False(AgentPermissionFile.TryRead("{ broken", out _));
        Assert.True(AgentPermissionFile.TryRead(null, out var empty));
        Assert.Empty(empty.Permissions);
    }

    [Fact]
    public void FullAccessSkipsConsentExceptLockWhenLocked()
    {
        var copy = new AgentAction(AgentActionKind.CopyText, Text: "x");

        // Full access skips consent for copy, and lock still asks while lockStillAsks is set. Mute
        // does not bypass consent, even with full access.
        Assert.True(AgentAccess.BypassesConsent(copy, fullAccess: true, lockStillAsks: true));
        Assert.False(AgentAccess.BypassesConsent(copy, fullAccess: false, lockStillAsks: false));
        Assert.False(AgentAccess.BypassesConsent(LockAction, fullAccess: true, lockStillAsks: true));
        Assert.True(AgentAccess.BypassesConsent(LockAction, fullAccess: true, lockStillAsks: false));
        Assert.False(AgentAccess.BypassesConsent(new AgentAction(AgentActionKind.Mute), true, false));
    }
}
