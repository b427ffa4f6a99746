/*
 * Exercises the file-backed stores (chat history, attachment folders, agent permissions) inside
 * the temp folder from TempAppData.Use, which the constructor runs before each test. The folder
 * persists through the whole run, so each test clears its store first.
 */
using DynamicIsland.App.Services;
using DynamicIsland.Core.ChatAi;

namespace DynamicIsland.App.Tests;

public sealed class StoreTests
{
    public StoreTests() => TempAppData.Use();

    [Fact]
    public void History_round_trips_and_drops_the_oldest_beyond_the_limit()
    {
        ChatHistoryStore.Clear();
        var start = DateTimeOffset.UtcNow.AddDays(-1);
        // Exactly MaxConversations items fit with nothing dropped, each one a minute newer than
        // the last.
        for (var i = 0; i < ChatHistoryFile.MaxConversations; i++)
        {
            Assert.Empty(ChatHistoryStore.Append(Item("c" + i, start.AddMinutes(i))));
        }

        // One more, dated later, pushes out the oldest id c0 and comes first in Load.
        var dropped = ChatHistoryStore.Append(Item("baru", start.AddHours(5)));

        Assert.Equal(["c0"], dropped);
        var items = ChatHistoryStore.Load();
        Assert.Equal(ChatHistoryFile.MaxConversations, items.Count);
        Assert.Equal("baru", items[0].Id);
        Assert.True(ChatHistoryStore.Remove("baru"));
        Assert.False(ChatHistoryStore.Remove("baru"));
        Assert.DoesNotContain("baru", ChatHistoryStore.KnownIds());
    }

    [Fact]
    public void Unreadable_history_file_is_not_overwritten_and_blocks_the_attachment_sweep()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ChatHistoryStore.Path)!);
        // Invalid JSON is written straight to the file. Append must leave it untouched and drop
        // nothing, Load must return empty, and KnownIds must throw, so that a sweep cannot treat
        // every attachment folder as orphaned.
        File.WriteAllText(ChatHistoryStore.Path, "{ rusak");

        Assert.Empty(ChatHistoryStore.Append(Item("x", DateTimeOffset.UtcNow)));
        Assert.Equal("{ rusak", File.ReadAllText(ChatHistoryStore.Path));
        Assert.Empty(ChatHistoryStore.Load());
        Assert.Throws<InvalidDataException>(() => ChatHistoryStore.KnownIds());
        // Clears the broken file so that it cannot affect the other tests.
        ChatHistoryStore.Clear();
    }

    [Fact]
    public void Sweep_removes_only_folders_of_unknown_conversations()
    {
        ChatAttachmentStore.DeleteAll();
        Directory.CreateDirectory(ChatAttachmentStore.FolderFor("simpan"));
        Directory.CreateDirectory(ChatAttachmentStore.FolderFor("yatim"));

        // Only folders whose id is in the known list survive.
        ChatAttachmentStore.Sweep(["simpan"]);

        Assert.True(Directory.Exists(ChatAttachmentStore.FolderFor("simpan")));
        Assert.False(Directory.Exists(ChatAttachmentStore.FolderFor("yatim")));
        // An id containing "../" still maps to a folder under Root.
        Assert.StartsWith(ChatAttachmentStore.Root, ChatAttachmentStore.FolderFor("../keluar"));
    }

    [Fact]
    public void Permission_grant_survives_a_reload_and_revoke_persists()
    {
        // ResetCache drops any in-memory state, so each later Allows has to read the permission
        // file. This shows that both the grant and the revoke reached disk.
        AgentPermissionStore.ResetCache();
        AgentPermissionStore.Clear();
        var action = new AgentAction(AgentActionKind.OpenUrl, Url: "https://youtube.com/watch?v=1");

        Assert.False(AgentPermissionStore.Allows(action));
        var scope = AgentPermissionStore.Grant(action);
        AgentPermissionStore.ResetCache();

        Assert.NotNull(scope);
        Assert.True(File.Exists(AgentPermissionStore.Path));
        Assert.True(AgentPermissionStore.Allows(action));
        Assert.True(AgentPermissionStore.Revoke(scope!));
        AgentPermissionStore.ResetCache();
        Assert.False(AgentPermissionStore.Allows(action));
        Assert.Equal(0, AgentPermissionStore.Load().Count);
    }

    private static ChatHistoryItem Item(string id, DateTimeOffset at) =>
        new(id, "judul " + id, at, at, Array.Empty<ChatTurnData>());
}
