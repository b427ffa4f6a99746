/*
 * Renders the conversation in _turns into ChatMessages, one StackPanel per turn whose Tag is that
 * turn's ChatTurnData object, so later renders can tell which turns are already on the page and
 * append or replace only what changed. Agent session changes can arrive on any thread;
 * _agentRenderQueued folds them into a single dispatcher callback that rebuilds the live turn and
 * re-renders only the last element. Notices and badges share a one-shot timer helper. The attach
 * methods swap event subscriptions between providers, the sample panels replace _turns after
 * saving the user's conversation, and the internal members expose state and actions to
 * ChatAiCheckRunner.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.Core.ChatAi;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.State;

namespace DynamicIsland.App.Views;

// The chat page's rendering (turn bubbles, notices, badges), the agent hooks App attaches, the
// sample chat panels and the seams ChatAiCheckRunner reads.
public partial class OverlayWindow
{
    /// <summary>
    /// Bubbles and step lines wrap within this width; attachment tiles in a turn are squares of
    /// ChatTileSize.
    /// </summary>
    private const double ChatBubbleMaxWidth = 340;
    private const double ChatTileSize = 56;

    /// <summary>
    /// Set to true by ShowSampleTurns once sample turns replace the conversation.
    /// </summary>
    private bool _chatSampleShown;
    /// <summary>
    /// Created on the first notice, then reused, so each new notice restarts the same timer instead
    /// of stacking timers.
    /// </summary>
    private DispatcherTimer? _chatNoticeTimer;
    private DispatcherTimer? _chatBadgeTimer;
    // 1 while a rebuild of the live turn is queued on the dispatcher.
    private int _agentRenderQueued;

    // ----- Rendering the conversation -----

    /// <summary>
    /// Shows _turns on the chat page. Turns already on the page keep their bubbles and only the
    /// missing ones are appended; after a clear or a restore, and when the first turn replaces
    /// the greeting, the page is rebuilt.
    /// </summary>
    private void PopulateChatPage()
    {
        // Only tagged elements count as turns; the greeting bubble has no Tag and is ignored here.
        var shown = TurnElements();
        // The page is a valid prefix only if it has no more turns than _turns and each shown
        // element's Tag is the very same object as the turn at that index. For example, 3 shown
        // against 2 turns, or a turn object replaced by AgentSession_Changed, forces a rebuild.
        var prefix = shown.Count <= _turns.Count;
        for (var i = 0; prefix && i < shown.Count; i++)
        {
            prefix = ReferenceEquals(shown[i].Tag, _turns[i]);
        }
        // An empty page is cleared too, so an untagged greeting is removed before the first real
        // turn is added.
        if (!prefix || shown.Count == 0)
        {
            ChatMessages.Children.Clear();
            // Emptying the list makes the append loop below start at index 0.
            shown.Clear();
        }
        if (_turns.Count == 0)
        {
            ChatMessages.Children.Add(BuildAnswerBubble(
                "Hai, aku Mochi! Tanya apa saja, atau minta aku mengerjakan sesuatu di komputer.", fromMochi: true));
        }
        // Appends only the turns past the shown prefix: with 2 shown and 4 turns, turns 2 and 3
        // are built.
        for (var i = shown.Count; i < _turns.Count; i++)
        {
            ChatMessages.Children.Add(BuildTurn(_turns[i]));
        }
        // LiveTurn returns null when no turn is live, so the glow follows the live turn only.
        SyncChatGlow(LiveTurn());
        ScrollChatEnd();
    }

    /// <summary>Re-renders only the newest turn, in place, from _turns[^1].</summary>
    private void RenderLastTurn()
    {
        var shown = TurnElements();
        // A turn added or removed since the last render means the in-place swap below would
        // misalign, so the full prefix logic takes over.
        if (_turns.Count == 0 || shown.Count != _turns.Count)
        {
            PopulateChatPage();
            return;
        }
        // The replacement is inserted at the old index so its position among notices and other
        // children is kept; its Tag is the current turn object, so the next prefix check matches
        // it.
        var at = ChatMessages.Children.IndexOf(shown[^1]);
        ChatMessages.Children.RemoveAt(at);
        ChatMessages.Children.Insert(at, BuildTurn(_turns[^1]));
        SyncChatGlow(LiveTurn());
        SyncAgentPillDot();
        ScrollChatEnd();
    }

    private List<FrameworkElement> TurnElements() =>
        ChatMessages.Children.OfType<FrameworkElement>().Where(element => element.Tag is ChatTurnData).ToList();

    /// <summary>
    /// Returns null for a negative index (no live turn) or one past the end of _turns.
    /// </summary>
    private ChatTurnData? LiveTurn() =>
        _liveTurnIndex >= 0 && _liveTurnIndex < _turns.Count ? _turns[_liveTurnIndex] : null;

    // One turn: the request (with its attachments) on the right, the agent's steps and answer on
    // the left.
    private FrameworkElement BuildTurn(ChatTurnData turn)
    {
        // The Tag is what TurnElements and the prefix check in PopulateChatPage rely on.
        var panel = new StackPanel { Tag = turn, Margin = new Thickness(0, 0, 0, 6) };
        if (turn.Attachments.Count > 0)
        {
            var tiles = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 4) };
            foreach (var attachment in turn.Attachments)
            {
                var tile = BuildAttachmentTile(attachment, ChatTileSize);
                tile.Margin = new Thickness(6, 0, 0, 0);
                tiles.Children.Add(tile);
            }
            panel.Children.Add(tiles);
        }
        // A turn with attachments but an empty request shows only its tiles, with no user bubble.
        if (turn.Request.Length > 0)
        {
            panel.Children.Add(BuildAnswerBubble(turn.Request, fromMochi: false));
        }
        foreach (var step in turn.Steps)
        {
            // Running takes precedence over Ok, so a running step that is not yet Ok still shows
            // "…" in the dim colour, as in the working sample panel; only a finished failed step
            // is drawn in the warning colour.
            var mark = step.Running ? "…" : step.Ok ? "✓" : "×";
            panel.Children.Add(new TextBlock
            {
                Text = step.Detail.Length > 0 ? $"{mark} {step.Text} · {step.Detail}" : $"{mark} {step.Text}",
                FontSize = 11,
                Foreground = step.Ok || step.Running ? Brush(140, 255, 255, 255) : Brush(255, 245, 138, 122),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = ChatBubbleMaxWidth,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(4, 0, 0, 3)
            });
        }
        // Streamed draft text wins; without it the phase gives a placeholder, and a Ready turn
        // with an empty draft shows no answer bubble.
        var answer = turn.Draft.Length > 0
            ? turn.Draft
            : turn.Phase switch
            {
                AgentPhase.Thinking => "Sedang berpikir…",
                AgentPhase.Acting => "Sedang mengerjakan…",
                AgentPhase.Replying => "Menyusun jawaban…",
                AgentPhase.Error => "Gagal menjawab.",
                _ => string.Empty
            };
        if (answer.Length > 0)
        {
            panel.Children.Add(BuildAnswerBubble(answer, fromMochi: true));
        }
        return panel;
    }

    /// <summary>A text bubble: Mochi's on the left, the user's on the right.</summary>
    private UIElement BuildAnswerBubble(string text, bool fromMochi)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 7, 12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            MaxWidth = ChatBubbleMaxWidth,
            HorizontalAlignment = fromMochi ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Background = fromMochi ? Brush(31, 255, 255, 255) : Brush(255, 245, 241, 232),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = fromMochi ? Brush(255, 255, 255, 255) : Brush(255, 22, 22, 22)
            }
        };
    }

    /// <summary>A square tile for an attachment: the picture itself, or the file's extension.</summary>
    private FrameworkElement BuildAttachmentTile(ChatAttachment attachment, double size)
    {
        // The file name is the tooltip, whether the tile ends up as a picture or a label.
        var tile = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(8),
            Background = Brush(38, 255, 255, 255),
            ToolTip = attachment.FileName
        };
        // Only image attachments whose file still exists get a preview; a failed decode is logged
        // and falls through to the extension label.
        if (attachment.Kind == ChatAttachmentKind.Image && File.Exists(attachment.LocalPath))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole picture during EndInit rather than on first render.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at twice the tile size keeps the preview sharp without loading the full
                // picture: a 56-unit tile decodes 112 pixels wide.
                image.DecodePixelWidth = (int)Math.Ceiling(size * 2);
                image.UriSource = new Uri(attachment.LocalPath);
                image.EndInit();
                // A frozen bitmap is immutable and can be shared by the brush.
                image.Freeze();
                tile.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                return tile;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
            {
                Log.Warn("Pratinjau lampiran gagal: " + ex.Message);
            }
        }
        // "notes.pdf" gives "PDF" and a name with no extension gives "FILE"; the font size is
        // max(9, size / 4.5), about 12.4 for a 56 tile.
        var extension = Path.GetExtension(attachment.FileName).TrimStart('.').ToUpperInvariant();
        tile.Child = new TextBlock
        {
            Text = extension.Length > 0 ? extension : "FILE",
            FontSize = Math.Max(9, size / 4.5),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush(204, 255, 255, 255),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return tile;
    }

    private void ScrollChatEnd()
    {
        // At Loaded priority the new bubbles have been measured, so the end is the real end.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ChatScroll?.ScrollToEnd()));
    }

    /// <summary>A short coloured status line on the chat page that hides itself after some seconds.</summary>
    private void ShowChatNotice(string text, Color color, int seconds)
    {
        ChatNotice.Text = text.ToUpperInvariant();
        ChatNotice.Foreground = new SolidColorBrush(color);
        ChatNotice.Visibility = Visibility.Visible;
        _chatNoticeTimer ??= NewOneShot(() => ChatNotice.Visibility = Visibility.Collapsed);
        // Stopping before setting the interval restarts the countdown, so a newer notice gets its
        // full time even if an older one was still showing.
        _chatNoticeTimer.Stop();
        _chatNoticeTimer.Interval = TimeSpan.FromSeconds(seconds);
        _chatNoticeTimer.Start();
    }

    /// <summary>A round badge (✓ or ×) beside the chat face for some seconds.</summary>
    private void SetChatBadge(string glyph, Color background, Color foreground, double seconds)
    {
        ChatBadgeText.Text = glyph;
        ChatBadgeText.Foreground = new SolidColorBrush(foreground);
        ChatBadge.Background = new SolidColorBrush(background);
        ChatBadge.Visibility = Visibility.Visible;
        // Same one-shot pattern as the notice: the badge stays for the latest call's seconds.
        _chatBadgeTimer ??= NewOneShot(() => ChatBadge.Visibility = Visibility.Collapsed);
        _chatBadgeTimer.Stop();
        _chatBadgeTimer.Interval = TimeSpan.FromSeconds(seconds);
        _chatBadgeTimer.Start();
    }

    private static DispatcherTimer NewOneShot(Action done)
    {
        var timer = new DispatcherTimer();
        // The timer stops itself before running the callback, so each Start fires it exactly once.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            done();
        };
        return timer;
    }

    /// <summary>Walks up the visual tree (the logical tree for text elements) to the first T.</summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        // Visuals and 3D visuals use the visual parent; other elements such as text inside a
        // TextBlock use the logical parent. Returns null when the root is reached without a match.
        while (node != null && node is not T)
        {
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return node as T;
    }

    // ----- Attached by App -----

    public void AttachChatAi(ChatAiProvider chatAi)
    {
        // Unsubscribing from the previous provider keeps its configuration changes from reaching
        // this window after a swap and avoids a second handler.
        if (_chatAi != null)
        {
            _chatAi.ConfigurationChanged -= ChatAi_ConfigurationChanged;
        }
        _chatAi = chatAi;
        // The cached upload client was built for the old provider, so it is dropped.
        _uploadClient = null;
        chatAi.ConfigurationChanged += ChatAi_ConfigurationChanged;
    }

    // A new server or key makes the cached upload client stale; the next upload creates a new one.
    private void ChatAi_ConfigurationChanged(object? sender, EventArgs e) => _uploadClient = null;

    public void AttachAgentRunner(AgentRunner runner)
    {
        if (_agentRunner != null)
        {
            // Same swap as AttachChatAi: the old session stops driving renders.
            _agentRunner.Session.Changed -= AgentSession_Changed;
        }
        _agentRunner = runner;
        runner.Session.Changed += AgentSession_Changed;
    }

    // The session changes on whatever thread the agent loop runs, once per streamed piece of the
    // answer; the live turn is rebuilt on the dispatcher, once for all changes queued meanwhile.
    private void AgentSession_Changed(object? sender, EventArgs e)
    {
        // Exchange returns the previous value; 1 means a rebuild is already queued and will read
        // this change too, so nothing more is posted.
        if (Interlocked.Exchange(ref _agentRenderQueued, 1) == 1)
        {
            return;
        }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before the session is read, so a change arriving during this
            // rebuild queues another pass instead of being lost.
            Volatile.Write(ref _agentRenderQueued, 0);
            var session = _agentRunner?.Session;
            // With no runner or no live turn there is nothing to update.
            if (session == null || LiveTurn() is not { } turn)
            {
                return;
            }
            // A new ChatTurnData object replaces the live one, keeping its request, attachments
            // and time; RenderLastTurn then swaps the element that showed the old object.
            _turns[_liveTurnIndex] = ChatTurnData.From(turn.Request, turn.Attachments, session, turn.At);
            _chatFace?.SetMood(AgentFace.ForPhase(session.Phase));
            RenderLastTurn();
        }));
    }

    /// <summary>The consent callback of AgentExecutor: asks the user whether the agent may act.</summary>
    public bool ConfirmAgentAction(AgentAction action)
    {
        // AllowAlways also stores a lasting grant; every decision other than Deny lets the action
        // run.
        var decision = AgentConsentWindow.Ask(this, action);
        if (decision == AgentConsentDecision.AllowAlways)
        {
            AgentPermissionStore.Grant(action);
        }
        return decision != AgentConsentDecision.Deny;
    }

    public void SetFullAccessIndicator(bool fullAccess)
    {
        ChatFullAccessBadge.Visibility = fullAccess ? Visibility.Visible : Visibility.Collapsed;
    }

    // ----- Sample panels for the check modes and screenshots -----

    public void ShowSampleChatAiPanel()
    {
        var at = DateTimeOffset.Now;
        ShowSampleTurns(
            new ChatTurnData("Jam berapa matahari terbenam hari ini?", [], [],
                "Di Jakarta sekitar pukul 17.55. Mau aku pasang pengingat?", AgentPhase.Ready, at.AddMinutes(-2)),
            new ChatTurnData("Ringkas catatan rapat tadi.", [], [],
                "Tiga poin: jadwal rilis mundur seminggu, desain ikon disetujui, dan uji beta dimulai Senin.", AgentPhase.Ready, at));
    }

    public void ShowSampleAgentPanel()
    {
        ShowSampleTurns(new ChatTurnData("Bisukan suara lalu buka Kalkulator.", [],
            [new AgentStepData("Bisukan suara", true, "suara dibisukan"), new AgentStepData("Buka Kalkulator", true, "Kalkulator terbuka")],
            "Sudah: suara dibisukan dan Kalkulator terbuka.", AgentPhase.Ready, DateTimeOffset.Now));
    }

    public void ShowSampleAgentWorkingPanel()
    {
        ShowSampleTurns(new ChatTurnData("Aktifkan mode gelap dan cahaya malam.", [],
            [new AgentStepData("Aktifkan mode gelap", true, "mode gelap aktif"), new AgentStepData("Aktifkan cahaya malam", false, string.Empty, Running: true)],
            string.Empty, AgentPhase.Acting, DateTimeOffset.Now));
    }

    // The user's own conversation is saved first; the sample turns are never saved.
    private void ShowSampleTurns(params ChatTurnData[] turns)
    {
        // A running agent is cancelled first so its session changes cannot overwrite the sample
        // turns.
        _agentRunner?.Cancel();
        SaveConversation();
        _turns.Clear();
        _turns.AddRange(turns);
        _chatSampleShown = true;
        ShowChatAiPanel();
        // The last sample turn sets the face mood and glow, so at least one turn must be passed.
        var last = turns[^1];
        _chatFace?.SetMood(AgentFace.ForPhase(last.Phase));
        // Only a working phase lights the glow: the Acting sample glows, the Ready samples do not.
        SyncChatGlow(AgentFace.IsWorking(last.Phase) ? last : null);
    }

    // ----- ChatAiCheckRunner seams -----

    internal bool ChatAiPanelVisible =>
        ChatPage.Visibility == Visibility.Visible && _lastAppliedShape == IslandShape.Expanded;

    /// <summary>
    /// True when the input or any element inside it has keyboard focus.
    /// </summary>
    internal bool ChatAiInputHasFocus => ChatInput.IsKeyboardFocusWithin;

    internal void SetChatAiInputForVerification(string text) => ChatInput.Text = text;

    internal string ChatAiInputForVerification => ChatInput.Text;

    /// <summary>All text shown in the conversation: turn bubbles, steps and local answers.</summary>
    internal string ChatAiTranscriptForVerification
    {
        get
        {
            var text = new StringBuilder();
            // Walks the logical tree depth-first, adding each TextBlock's text as its own line, so
            // the greeting and step lines are included alongside the bubbles.
            void Collect(object node)
            {
                if (node is TextBlock block)
                {
                    text.AppendLine(block.Text);
                }
                if (node is DependencyObject element)
                {
                    foreach (var child in LogicalTreeHelper.GetChildren(element))
                    {
                        Collect(child);
                    }
                }
            }
            Collect(ChatMessages);
            return text.ToString();
        }
    }

    internal void SubmitChatAiForVerification(string text)
    {
        // The input is cleared first, as a user send would leave it, and the text is passed
        // directly.
        ChatInput.Text = string.Empty;
        SubmitChat(text);
    }

    internal int TurnCountForVerification => _turns.Count;

    /// <summary>
    /// Busy while a local request runs or an agent turn is live.
    /// </summary>
    internal bool ChatAiIsBusyForVerification => _chatBusy || _liveTurnIndex >= 0;

    internal void CloseChatAiPanelForVerification()
    {
        // The provider is reset before the panel collapses.
        _chatAi?.Reset();
        CollapsePanel();
    }

    internal void StartNewConversationForVerification() => StartNewConversation();

    internal Task AttachFilesForVerificationAsync(IReadOnlyList<string> paths) => AddFilesAsync(paths);

    internal int PendingAttachmentCountForVerification => _pendingAttachments.Count;

    internal bool AttachmentBarVisibleForVerification => ChatAttachmentBar.Visibility == Visibility.Visible;

    internal string ConversationIdForVerification => _conversationId;

    internal void SeedTurnForVerification(string request, string answer)
    {
        // The seeded turn takes a copy of the pending attachments, so later changes to that list
        // do not alter it.
        _turns.Add(new ChatTurnData(request, _pendingAttachments.ToArray(), [], answer, AgentPhase.Ready, DateTimeOffset.Now));
        PopulateChatPage();
    }

    internal void SaveConversationForVerification() => SaveConversation();

    /// <summary>
    /// Reads the store on each access, so it reflects the latest save.
    /// </summary>
    internal int HistoryCountForVerification => ChatHistoryStore.Load().Count;

    internal void OpenHistoryForVerification() => ShowHistoryOverlay();

    internal void CloseHistoryForVerification() => HideHistoryOverlay();

    internal bool HistoryOverlayVisibleForVerification => ChatHistoryOverlay.Visibility == Visibility.Visible;

    /// <summary>The confirmed branch of "Hapus semua" without its message box.</summary>
    internal void ClearHistoryForVerification()
    {
        // Deletes the stored history and every stored attachment, with no confirmation.
        ChatHistoryStore.Clear();
        ChatAttachmentStore.DeleteAll();
    }
}
