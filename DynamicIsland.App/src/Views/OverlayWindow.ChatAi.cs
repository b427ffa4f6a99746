/*
 * Runs the Chat AI page of the overlay: it takes typed, pasted or picked input, uploads pending
 * attachments, starts the agent run and writes the finished session back into the conversation's
 * turns. Shared state ties the methods together: `_pendingAttachments` collects files until a
 * send, `_turns` holds the conversation, `_liveTurnIndex` marks the one turn a running request may
 * overwrite, and `_conversationId` names the conversation for storage. `_chatBusy` is set while
 * attachments are added or uploaded, and the input controls are disabled for the same span.
 * Starting a new conversation or restoring one from history first cancels the runner and saves the
 * current turns, then replaces them and rebuilds the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DynamicIsland.App.Services;
using DynamicIsland.Core.Animation;
using DynamicIsland.Core.ChatAi;
using DynamicIsland.Core.Robot;
using DynamicIsland.Core.State;

namespace DynamicIsland.App.Views;

public partial class OverlayWindow
{
    /// <summary>
    /// Runs as a preview handler, so it sees keys before the TextBox does; setting Handled stops
    /// the box from inserting a newline or pasting on its own. Enter sends whatever modifiers are
    /// held, since only the key is checked.
    /// </summary>
    private void ChatInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends, like the send button.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SendChat();
            return;
        }
        // Every key other than V with Control held falls through untouched. Other modifiers held
        // alongside Control do not block the paste handling.
        if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        // A clipboard image wins over a file list. When the clipboard holds neither, the event
        // stays unhandled and the TextBox pastes text normally.
        var image = TryGetClipboardImage();
        if (image is not null)
        {
            e.Handled = true;
            // Fire and forget; the method checks `_chatBusy` itself, so overlapping pastes are
            // dropped rather than queued.
            _ = AddClipboardImageAsync(image);
            return;
        }
        var files = ClipboardFilePaths();
        if (files.Count == 0) return;
        e.Handled = true;
        _ = AddFilesAsync(files);
    }

    /// <summary>
    /// The null check keeps the handler from failing if it runs before ChatPlaceholder has been
    /// assigned. The placeholder is visible only while the input is completely empty.
    /// </summary>
    private void ChatInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (ChatPlaceholder != null)
        {
            ChatPlaceholder.Visibility = ChatInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ChatSend_Click(object sender, RoutedEventArgs e) => SendChat();

    /// <summary>
    /// A message may have empty text when attachments are pending. While busy the call returns
    /// before clearing the input, so the typed text is kept for a later send.
    /// </summary>
    private void SendChat()
    {
        var text = ChatInput.Text.Trim();
        if (text.Length == 0 && _pendingAttachments.Count == 0)
        {
            return;
        }
        if (_chatBusy)
        {
            return;
        }
        ChatInput.Text = string.Empty;
        SubmitChat(text);
    }

    /// <summary>
    /// Being async void, any exception that escaped would be rethrown on the dispatcher, so the run
    /// is wrapped in catch blocks. Steps: upload a snapshot of the pending attachments, drop the
    /// ones the server refused, cancel an older run, append the new turn, run the agent, then set
    /// face, badge and turn data from the final session.
    /// </summary>
    private async void SubmitChat(string text)
    {
        if (_agentRunner == null)
        {
            AddLocalAnswer("Asisten belum siap. Nyalakan Chat AI di Pengaturan, lalu lengkapi AI Agent (Base URL, API key, model).");
            return;
        }
        if (_chatBusy)
        {
            return;
        }

        // Snapshot taken before the await, so the upload and the later pairing by index work on a
        // fixed list.
        IReadOnlyList<ChatAttachment> attachments = _pendingAttachments.ToArray();
        var uploaded = new List<ChatAttachment>(attachments.Count);
        if (attachments.Count > 0)
        {
            var upload = await UploadAttachmentsAsync(attachments);
            if (!upload.Ok)
            {
                AddLocalAnswer("Lampiran gagal diunggah: " + upload.Error);
                ShowChatNotice("UNGGAHAN GAGAL", Color.FromRgb(0xF5, 0x8A, 0x7A), 6);
                return;
            }
            // Results are paired with attachments by position, bounded by both counts. Example:
            // three attachments with items [ok, failed, ok] keep the first and third, each
            // carrying its ServerId, and the notice reports 1 skipped.
            for (var i = 0; i < attachments.Count && i < upload.Items.Count; i++)
            {
                var item = upload.Items[i];
                if (item.Ok)
                {
                    uploaded.Add(attachments[i] with { Id = item.ServerId });
                }
            }
            if (uploaded.Count < attachments.Count)
            {
                ShowChatNotice($"{attachments.Count - uploaded.Count} LAMPIRAN DILEWATI", Color.FromRgb(0xF5, 0xB8, 0x5A), 6);
            }
        }
        // Pending attachments are cleared only after the upload step; the failure return above
        // leaves them in place, so the user can send again.
        _pendingAttachments.Clear();
        RenderAttachmentBar();

        // The older run is cancelled before this turn becomes live. When its own finally runs,
        // `_liveTurnIndex` no longer matches its index, so it does not overwrite any turn.
        if (_agentRunner.IsRunning)
        {
            _agentRunner.Cancel();
        }

        // Giliran baru ditambahkan TANPA membangun ulang halaman, sehingga balon-balon
        // lama tetap hidup dan tetap dapat diperluas/diciutkan.
        var at = DateTimeOffset.Now;
        // History is built before the new turn is added, so the current request reaches the agent
        // only once, as `text`.
        var agentHistory = BuildAgentHistory();
        _turns.Add(ChatTurnData.Empty(text, at) with { Attachments = uploaded });
        PopulateChatPage();
        _chatFace?.SetMood(MochiMood.Thinking);
        _chatFace?.SetGazePattern(MochiGazePattern.Thinking);
        NoteAgentActive();
        ScrollChatEnd();

        // Recording the index lets the finally block tell whether this request is still the one
        // the page is showing.
        var turnIndex = _turns.Count - 1;
        _liveTurnIndex = turnIndex;
        try
        {
            await _agentRunner.RunAsync(text, uploaded, agentHistory);
        }
        catch (OperationCanceledException)
        {
            // Dibatalkan oleh percakapan baru.
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed; the finally block still sets the face and
            // badge from the session phase.
            Log.Error("Kirim chat gagal di luar jalur normal", ex);
        }
        finally
        {
            // Resetting to -1 marks that no turn is live any more, whichever way the run ended,
            // unless a newer request has already made its own turn live (and now runs on the
            // shared session) or a restored conversation has replaced the turns.
            var live = _liveTurnIndex == turnIndex && !_agentRunner.IsRunning;
            if (live) _liveTurnIndex = -1;
            var session = _agentRunner.Session;
            // Success is judged from the session state and not from the await, because a cancelled
            // or failed run still reaches this point. A Ready phase with an empty draft shows no
            // badge at all.
            if (session.Phase == AgentPhase.Ready && session.Draft.Length > 0)
            {
                _chatFace?.SetMood(MochiMood.Happy);
                _chatFace?.PlayGesture(MochiGesture.Nod);
                SetChatBadge("✓", Color.FromRgb(0x34, 0xC7, 0x7B), Color.FromRgb(0x06, 0x1A, 0x10), 2.0);
                FlashAgentDone();
            }
            else if (session.Phase == AgentPhase.Error)
            {
                _chatFace?.SetMood(MochiMood.Sad);
                _chatFace?.PlayGesture(MochiGesture.Shake);
                SetChatBadge("×", Color.FromRgb(0xF5, 0x48, 0x4D), Color.FromRgb(0x1A, 0x06, 0x06), 1.6);
            }
            // Only a run whose turn is still live writes the session back; otherwise the turn keeps
            // what it last showed. Starting a conversation during the await can shrink _turns, so
            // the slot is written back only while the index is still in range.
            if (live && turnIndex >= 0 && turnIndex < _turns.Count)
            {
                var finished = _turns[turnIndex];
                // The turn is rebuilt from its own request, attachments and time plus the final
                // session, so the stored turn keeps the phase and draft that the run ended with.
                _turns[turnIndex] = ChatTurnData.From(finished.Request, finished.Attachments, session, finished.At);
            }
            // Both calls run however the run ended, so the last turn is redrawn and the
            // conversation saved even after a cancel or an error.
            RenderLastTurn();
            SaveConversation();
        }
    }

    /// <summary>
    /// Sets `_chatBusy` and disables input only for the upload itself; the agent run that follows
    /// does not set the flag. Progress values are fractions, e.g. 0.426 shows "MENGUNGGAH 43%".
    /// Progress&lt;T&gt; posts each report through the context captured at creation, here the UI
    /// thread.
    /// </summary>
    private async Task<ChatUploadResult> UploadAttachmentsAsync(IReadOnlyList<ChatAttachment> attachments)
    {
        var client = EnsureUploadClient();
        if (client == null)
        {
            // With no server configured, the failure returns before the busy flag or the input
            // state is touched.
            return ChatUploadResult.Failure("Server AI belum diatur.");
        }
        _chatBusy = true;
        SetChatInputEnabled(false);
        try
        {
            var progress = new Progress<double>(value =>
                ShowChatNotice($"MENGUNGGAH {value * 100:0}%", Color.FromRgb(0x58, 0xA6, 0xFF), 30));
            return await client.UploadAsync(attachments, progress);
        }
        catch (ObjectDisposedException)
        {
            // Pengaturan server berubah saat unggahan berlangsung; pengiriman dibatalkan.
            _uploadClient = null;
            // With the cached client dropped above, the next send asks `_chatAi` for a new one.
            return ChatUploadResult.Failure("Konfigurasi server berubah saat mengunggah. Coba kirim lagi.");
        }
        finally
        {
            // Restored in finally, so a thrown upload never leaves the input locked.
            _chatBusy = false;
            SetChatInputEnabled(true);
        }
    }

    /// <summary>
    /// The client is created lazily once and reused until the upload path clears it; with no
    /// `_chatAi` it stays null.
    /// </summary>
    private ChatUploadClient? EnsureUploadClient()
    {
        if (_uploadClient != null)
        {
            return _uploadClient;
        }
        if (_chatAi == null)
        {
            return null;
        }
        _uploadClient = _chatAi.CreateUploadClient();
        return _uploadClient;
    }

    /// <summary>
    /// Each control is null-checked and toggled on its own. The send button is not among them;
    /// SendChat and SubmitChat check `_chatBusy` instead.
    /// </summary>
    private void SetChatInputEnabled(bool enabled)
    {
        if (ChatInput != null)
        {
            ChatInput.IsEnabled = enabled;
        }
        if (ChatAttachBtn != null)
        {
            ChatAttachBtn.IsEnabled = enabled;
        }
        if (ChatNewBtn != null)
        {
            ChatNewBtn.IsEnabled = enabled;
        }
        if (ChatHistoryBtn != null)
        {
            ChatHistoryBtn.IsEnabled = enabled;
        }
    }

    // Riwayat untuk agen: tiap giliran dipadatkan agar konteks tidak membengkak.
    private IReadOnlyList<AgentHistoryItem> BuildAgentHistory()
    {
        // At most six turns give two entries each, so MaxItems only sizes the list and matches
        // that bound.
        const int MaxChars = 600;
        const int MaxItems = 12;
        static string Clip(string text, int max)
        {
            var value = text.Trim();
            // Trims first, then cuts to the first `max` characters; a 1000-character reply keeps
            // its first 600.
            return value.Length <= max ? value : value[..max];
        }

        // Only the last six turns are read; with nine turns, indexes 3 through 8 are used.
        var start = Math.Max(0, _turns.Count - 6);
        var items = new List<AgentHistoryItem>(MaxItems);
        for (var index = start; index < _turns.Count; index++)
        {
            var turn = _turns[index];
            // Turns still in Thinking or Acting are skipped. An Error turn is kept, so its
            // request and any partial draft stay in the context.
            if (turn.Phase is not (AgentPhase.Ready or AgentPhase.Replying or AgentPhase.Error))
            {
                continue;
            }
            // Blank requests or drafts add nothing, so a turn adds zero, one or two entries, the
            // user entry always before the assistant one.
            if (!string.IsNullOrWhiteSpace(turn.Request))
            {
                items.Add(new AgentHistoryItem("user", Clip(turn.Request, MaxChars)));
            }
            if (!string.IsNullOrWhiteSpace(turn.Draft))
            {
                items.Add(new AgentHistoryItem("assistant", Clip(turn.Draft, MaxChars)));
            }
        }
        return items;
    }

    /// <summary>
    /// The bubble goes straight onto the page and not into `_turns`, so SaveConversation never
    /// stores it.
    /// </summary>
    private void AddLocalAnswer(string text)
    {
        ChatMessages.Children.Add(BuildAnswerBubble(text, fromMochi: true));
        ScrollChatEnd();
    }

    // ----- Lampiran -----
    private void ChatAttach_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while an add or upload is running, just like the disabled attach button.
        if (_chatBusy)
        {
            return;
        }
        var picked = ChatAttachmentPicker.PickFiles(this);
        if (picked.Count > 0)
        {
            _ = AddFilesAsync(picked);
        }
    }

    /// <summary>
    /// Files are prepared one at a time in order. The count limit and the total-size limit stop the
    /// whole batch, while a file that fails to prepare is skipped and the loop moves on.
    /// </summary>
    private async Task AddFilesAsync(IReadOnlyList<string> paths)
    {
        if (_chatBusy)
        {
            return;
        }
        _chatBusy = true;
        SetChatInputEnabled(false);
        try
        {
            foreach (var path in paths)
            {
                if (_pendingAttachments.Count >= ChatAttachment.MaxCount)
                {
                    ShowChatNotice("MAKS 5 FILE", Color.FromRgb(0xF5, 0xB8, 0x5A), 4);
                    break;
                }
                // Total lampiran per pesan dibatasi 10 MB; berkas berikutnya tidak ditambahkan.
                var pendingBytes = _pendingAttachments.Sum(item => item.Bytes);
                var info = new FileInfo(path);
                if (info.Exists && pendingBytes + info.Length > ChatAttachment.MaxBytesTotal)
                {
                    ShowChatNotice("TOTAL MAKS 10 MB", Color.FromRgb(0xF5, 0xB8, 0x5A), 4);
                    break;
                }
                var result = await ChatAttachmentPicker.PrepareAsync(path, _conversationId);
                if (!result.Ok)
                {
                    ShowChatNotice(result.Error, Color.FromRgb(0xF5, 0x8A, 0x7A), 6);
                    continue;
                }
                _pendingAttachments.Add(result.Attachment);
            }
            // The bar is rebuilt once after the loop, even when the loop stopped early.
            RenderAttachmentBar();
        }
        finally
        {
            _chatBusy = false;
            SetChatInputEnabled(true);
            ChatInput?.Focus();
        }
    }

    // Tempel gambar dari clipboard.
    private async Task AddClipboardImageAsync(BitmapSource image)
    {
        // Only the count limit is checked here; unlike files, no size is known before the image is
        // prepared.
        if (_chatBusy)
        {
            return;
        }
        if (_pendingAttachments.Count >= ChatAttachment.MaxCount)
        {
            ShowChatNotice("MAKS 5 FILE", Color.FromRgb(0xF5, 0xB8, 0x5A), 4);
            return;
        }
        _chatBusy = true;
        SetChatInputEnabled(false);
        try
        {
            var result = await ChatAttachmentPicker.PrepareClipboardImageAsync(image, _conversationId);
            if (!result.Ok)
            {
                ShowChatNotice(result.Error, Color.FromRgb(0xF5, 0x8A, 0x7A), 6);
                return;
            }
            _pendingAttachments.Add(result.Attachment);
            RenderAttachmentBar();
        }
        finally
        {
            _chatBusy = false;
            SetChatInputEnabled(true);
            ChatInput?.Focus();
        }
    }

    // Mengambil bitmap dari clipboard; mengembalikan null bila bukan gambar atau
    // clipboard tidak dapat diakses. Akses clipboard di luar jendela aktif dapat gagal,
    // sehingga kegagalan COM ditahan di sini.
    private BitmapSource? TryGetClipboardImage()
    {
        try
        {
            return Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
        }
        catch (Exception ex) when (ex is COMException or ExternalException)
        {
            Log.Warn("Gambar clipboard tidak terbaca: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The drop list is a non-generic collection, hence the Cast. Blank entries and paths that are
    /// not existing files are dropped, and File.Exists is false for folders, so pasted folders are
    /// ignored.
    /// </summary>
    private static IReadOnlyList<string> ClipboardFilePaths()
    {
        try
        {
            if (!Clipboard.ContainsFileDropList())
            {
                return Array.Empty<string>();
            }
            return Clipboard.GetFileDropList()
                .Cast<string>()
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                .ToList();
        }
        catch (Exception ex) when (ex is COMException or ExternalException)
        {
            Log.Warn("Berkas clipboard tidak terbaca: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Tiles are rebuilt from the list each time, so the bar always mirrors `_pendingAttachments`.
    /// </summary>
    private void RenderAttachmentBar()
    {
        if (ChatAttachmentBar == null)
        {
            return;
        }
        ChatAttachmentBar.Children.Clear();
        foreach (var attachment in _pendingAttachments)
        {
            ChatAttachmentBar.Children.Add(BuildPendingTile(attachment));
        }
        ChatAttachmentBar.Visibility = _pendingAttachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Area chat menyempit saat ada baris lampiran, agar bar input tidak menutup isi.
        var margin = _pendingAttachments.Count > 0 ? new Thickness(18, 84, 18, 136) : new Thickness(18, 84, 18, 94);
        if (ChatScroll != null)
        {
            ChatScroll.Margin = margin;
        }
        if (ChatHistoryOverlay != null)
        {
            ChatHistoryOverlay.Margin = margin;
        }
    }

    private UIElement BuildPendingTile(ChatAttachment attachment)
    {
        // A 40×40 cell holding the preview tile with a small remove button on top.
        var grid = new Grid { Width = 40, Height = 40, Margin = new Thickness(0, 0, 6, 0) };
        grid.Children.Add(BuildAttachmentTile(attachment, 40));
        // The negative margin lets the button overhang the tile's top-right corner by 4 on each
        // side. The attachment is stored in Tag so the shared click handler knows which one to
        // remove.
        var remove = new Button
        {
            Style = (Style)FindResource("GhostButton"),
            Width = 15,
            Height = 15,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -4, -4, 0),
            Tag = attachment,
            ToolTip = "Hapus lampiran",
            Content = new TextBlock
            {
                Text = "×",
                FontSize = 11,
                Foreground = Brush(255, 255, 255, 255),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        remove.Click += RemoveAttachment_Click;
        grid.Children.Add(remove);
        return grid;
    }

    /// <summary>
    /// Removes the attachment carried in the button's Tag and rebuilds the bar, which also
    /// collapses it when the list becomes empty.
    /// </summary>
    private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ChatAttachment attachment })
        {
            return;
        }
        _pendingAttachments.Remove(attachment);
        RenderAttachmentBar();
    }

    private void ChatNew_Click(object sender, RoutedEventArgs e)
    {
        if (_chatBusy)
        {
            return;
        }
        StartNewConversation();
    }

    /// <summary>
    /// The order matters: cancel the run, then save the current turns before they are cleared, or
    /// they would be lost. A new id in GUID "D" form starts a separate history entry.
    /// </summary>
    private void StartNewConversation()
    {
        _agentRunner?.Cancel();
        SaveConversation();
        _turns.Clear();
        // Cleared so the new conversation is no longer treated as a sample and can be saved.
        _chatSampleShown = false;
        _pendingAttachments.Clear();
        _conversationId = Guid.NewGuid().ToString("D");
        _chatAi?.Reset();
        ChatInput.Text = string.Empty;
        RenderAttachmentBar();
        HideHistoryOverlay();
        PopulateChatPage();
        ChatInput?.Focus();
    }

    /// <summary>
    /// Empty conversations and sample turns shown for the check modes are never written to history.
    /// </summary>
    private void SaveConversation()
    {
        // An empty conversation is also skipped when the history store is written.
        if (_turns.Count == 0 || _chatSampleShown)
        {
            return;
        }
        // The title comes from the first request; the start and update times come from the first
        // and last turns. Append returns the ids of conversations the store dropped, and their
        // stored attachments are deleted.
        var removedIds = ChatHistoryStore.Append(new ChatHistoryItem(
            _conversationId,
            ChatHistoryFile.TitleFrom(_turns[0].Request),
            _turns[0].At,
            _turns[^1].At,
            _turns.ToArray()));
        foreach (var removedId in removedIds)
        {
            ChatAttachmentStore.Delete(removedId);
        }
    }

    // ----- Riwayat percakapan -----
    private void ChatHistory_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: a visible overlay is hidden, otherwise it is reloaded and shown.
        if (ChatHistoryOverlay == null)
        {
            return;
        }
        if (ChatHistoryOverlay.Visibility == Visibility.Visible)
        {
            HideHistoryOverlay();
            return;
        }
        ShowHistoryOverlay();
    }

    /// <summary>
    /// The list is reloaded from the store on every open, so deletions appear right away. The empty
    /// label and the clear-all button show in opposite cases.
    /// </summary>
    private void ShowHistoryOverlay()
    {
        if (ChatHistoryList == null || ChatHistoryOverlay == null)
        {
            return;
        }
        ChatHistoryList.Items.Clear();
        var items = ChatHistoryStore.Load();
        foreach (var item in items)
        {
            ChatHistoryList.Items.Add(BuildHistoryRow(item));
        }
        ChatHistoryEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ChatHistoryClearBtn.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ChatHistoryOverlay.Visibility = Visibility.Visible;
    }

    private void HideHistoryOverlay()
    {
        if (ChatHistoryOverlay != null)
        {
            ChatHistoryOverlay.Visibility = Visibility.Collapsed;
        }
        // Focus returns to the input only when the chat page is visible and keyboard input is
        // accepted.
        if (ChatInput != null && ChatPage.Visibility == Visibility.Visible && AcceptsKeyboardInput)
        {
            ChatInput.Focus();
        }
    }

    private UIElement BuildHistoryRow(ChatHistoryItem item)
    {
        // The item is kept in the row's Tag; the list click handler reads it back from there.
        var grid = new Grid { Tag = item };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = item.Title,
            FontSize = 11.5,
            Foreground = Brush(255, 255, 255, 255),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 330
        });
        // The second line shows day and short month in local time, then the number of turns.
        text.Children.Add(new TextBlock
        {
            Text = $"{item.UpdatedAt.ToLocalTime():d MMM} · {item.Turns.Count} giliran",
            FontSize = 9.5,
            Foreground = Brush(102, 255, 255, 255),
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(text, 0);
        grid.Children.Add(text);

        var delete = new Button
        {
            Style = (Style)FindResource("GhostButton"),
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = item,
            ToolTip = "Hapus percakapan",
            Content = new TextBlock { Text = "×", FontSize = 12, Foreground = Brush(153, 255, 255, 255) }
        };
        delete.Click += DeleteHistoryItem_Click;
        Grid.SetColumn(delete, 1);
        grid.Children.Add(delete);
        return grid;
    }

    /// <summary>
    /// A click inside any button, such as the delete button, is ignored, so deleting a row does not
    /// also restore it.
    /// </summary>
    private void ChatHistoryList_Click(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<Button>(e.OriginalSource as DependencyObject) != null)
        {
            return;
        }
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }
        // The clicked element is mapped to its ListBoxItem, whose content is the row grid carrying
        // the item in Tag.
        if (ItemsControl.ContainerFromElement(ChatHistoryList, source) is ListBoxItem { Content: FrameworkElement { Tag: ChatHistoryItem item } })
        {
            RestoreConversation(item);
        }
    }

    private void DeleteHistoryItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ChatHistoryItem item })
        {
            return;
        }
        // No is the default, so pressing Enter in the dialog keeps the conversation.
        var result = MessageBox.Show(
            this,
            "Hapus percakapan \"" + item.Title + "\"? Lampirannya ikut dihapus.",
            "Hapus riwayat",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }
        // Stored attachments are deleted only when the store actually removed the entry.
        if (ChatHistoryStore.Remove(item.Id))
        {
            ChatAttachmentStore.Delete(item.Id);
        }
        ShowHistoryOverlay();
    }

    private void ChatHistoryClear_Click(object sender, RoutedEventArgs e)
    {
        // Loaded first so an empty history never shows the confirmation.
        var items = ChatHistoryStore.Load();
        if (items.Count == 0)
        {
            return;
        }
        var result = MessageBox.Show(
            this,
            "Hapus SEMUA riwayat percakapan? Tindakan ini tidak bisa dibatalkan.",
            "Hapus semua riwayat",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }
        ChatHistoryStore.Clear();
        ChatAttachmentStore.DeleteAll();
        ShowHistoryOverlay();
    }

    private void RestoreConversation(ChatHistoryItem item)
    {
        _agentRunner?.Cancel();
        // As in StartNewConversation, a turn still in flight is saved before the turns are replaced.
        SaveConversation();
        _chatAi?.Reset();
        // The cancelled run's turn is no longer on the page, so nothing may write into its index.
        _liveTurnIndex = -1;
        // The restored conversation keeps its own id, so the next save is filed under that id.
        _conversationId = item.Id;
        _turns.Clear();
        _turns.AddRange(item.Turns);
        _chatSampleShown = false;
        _pendingAttachments.Clear();
        ChatInput.Text = string.Empty;
        RenderAttachmentBar();
        HideHistoryOverlay();
        PopulateChatPage();
    }

    /// <summary>
    /// Refused while the system hides the island. Otherwise the page is forced open: hover collapse
    /// is suppressed and the island pinned so it stays expanded, the deck is pointed at the chat
    /// page, the render loop and face are started, and keyboard input is captured.
    /// </summary>
    public void ShowChatAiPanel()
    {
        // Island yang sedang disembunyikan sistem (mis. layar penuh) tidak dibuka.
        if (_state.IsHiddenBySystem)
        {
            Log.Info("[FULLSCREEN] halaman ChatAi ditolak: island sedang tersembunyi");
            return;
        }
        InstallChatFace();
        PopulateChatPage();
        _suppressHoverCollapse = true;
        _pinned = true;
        _isExpandedByHover = false;
        _holdCollapsedUntilPointerLeaves = false;
        _lastAppliedShape = IslandShape.Expanded;
        _deck.SetAvailable(BuildAvailablePages());
        _deck.SelectForced(IslandPage.ChatAi);
        ShowOnly(IslandPage.ChatAi);
        UpdateLayerVisibility(IslandShape.Expanded);
        UpdatePageDots();
        SetTargetForShape(IslandShape.Expanded);
        StartRenderLoop();
        _chatFace?.SetRunning(true);
        AcceptsKeyboardInput = true;
        CaptureKeyboardFocusForInput();
        _state.Expand();
        // Focus is deferred to Loaded priority so it runs after layout has made ChatInput visible;
        // WPF will not focus an element that is still collapsed.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            ChatInput?.Focus();
            Keyboard.Focus(ChatInput);
        }));
    }

    /// <summary>
    /// The face is built only once and only when its host exists. Palette and reduced-motion
    /// settings are copied at creation, and the glow is created just as lazily.
    /// </summary>
    private void InstallChatFace()
    {
        if (_chatFace != null || ChatFaceHost == null)
        {
            return;
        }
        _chatFace = new MochiFaceView(104);
        _chatFace.SetPalette(_mochiPalette);
        _chatFace.ReducedMotion = _reducedMotion;
        ChatFaceHost.Children.Clear();
        ChatFaceHost.Children.Add(_chatFace.Element);
        if (_chatGlow == null && GlowHost != null)
        {
            _chatGlow = new IslandGlow(GlowHost);
        }
    }

    // Daya pendar hanya hidup saat giliran aktif DAN halaman AI Chat terlihat.
    private void SyncChatGlow(ChatTurnData? turn)
    {
        // The level depends on phase only while a turn exists and the page is visible. Example:
        // Acting gives 0.60 to the glow and the face's rim light, while Ready, Error, a null turn
        // or a hidden page give 0.
        var level = turn != null && ChatPage.Visibility == Visibility.Visible
            ? turn.Phase switch
            {
                AgentPhase.Thinking => 0.35,
                AgentPhase.Acting => 0.60,
                AgentPhase.Replying => 0.70,
                _ => 0d
            }
            : 0d;
        if (_chatGlow != null)
        {
            _chatGlow.Level = level;
        }
        _chatFace?.SetRimLight(level);
    }

    // Glow diukur pada tepi notch, bukan seluruh panel.
    private double NotchRadiusForGlow() => NotchShape.RadiusFor(_morph.Current.Height > 0 ? _morph.Current.Height : NotchShape.CompactHeight) * 0.75;
}
