// Stand-in for the Telegram Bot API server, used for running and testing ALDENO on this machine.
// StubStore holds every piece of state of the stand-in in memory. It is registered as a singleton;
// every read or write must happen inside lock (store.Sync) — the HTTP handlers in BotApiStub do that.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelegramBotApi;

public sealed class StubStore
{
    public sealed class Failure { public int Code; public string Description = ""; public int Count; public int? RetryAfter; }
    public sealed class Query { public bool Inline; public long? ChatId; public int? MessageId; public bool Answered; }

    public readonly object Sync = new();
    public readonly Dictionary<long, JsonObject> Users = new();                 // user id -> User
    public readonly Dictionary<long, JsonObject> Chats = new();                 // chat id -> Chat
    public readonly Dictionary<(long Chat, long User), JsonObject> Members = new(); // -> ChatMember (snake_case)
    public readonly Dictionary<(long Chat, int Id), JsonObject> Messages = new();
    public readonly Dictionary<long, int> LastMessageId = new();
    public readonly Dictionary<long, int> Pinned = new();                       // chat id -> pinned message id
    public readonly HashSet<long> Avatars = new();                              // users that have a profile photo
    public readonly Dictionary<long, JsonArray> AvatarPhotos = new();           // user id -> PhotoSize[]
    public readonly Dictionary<long, string> Blocked = new();                   // user id -> 403 description
    public readonly Dictionary<string, JsonObject> Files = new();               // file_id -> File
    public readonly Dictionary<string, Query> Queries = new();                  // callback/inline query id
    public readonly Dictionary<string, JsonArray> Commands = new();             // scope key -> BotCommand[]
    public readonly List<JsonObject> Updates = new();                           // not yet confirmed updates
    public readonly List<JsonObject> Sent = new();                              // what the bot did (/test/sent)
    public readonly List<JsonObject> Pushes = new();                            // FCM messages (/test/fcm)
    public readonly HashSet<string> InvalidFcmTokens = new();
    public readonly Dictionary<string, Failure> Failures = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, int> DelaysMs = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string>? AllowedUpdates;                                     // null: Bot API default
    long _nextUpdateId = 1, _nextSeq = 1, _nextFile = 1, _nextQuery = 1_000_001, _nextPush = 1;
    TaskCompletionSource _signal = NewSignal();

    static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static readonly string[] DefaultExcluded = ["chat_member", "message_reaction", "message_reaction_count"];

    /// <summary>Completes when an update is queued (or the store is reset).</summary>
    public Task Signal => _signal.Task;

    public void Reset()
    {
        Users.Clear(); Chats.Clear(); Members.Clear(); Messages.Clear(); LastMessageId.Clear(); Pinned.Clear();
        Avatars.Clear(); AvatarPhotos.Clear(); Blocked.Clear(); Files.Clear(); Queries.Clear(); Commands.Clear(); Updates.Clear();
        Sent.Clear(); Pushes.Clear(); InvalidFcmTokens.Clear(); Failures.Clear(); DelaysMs.Clear(); AllowedUpdates = null;
        Wake(); // update_id and seq stay monotonic so a running bot's offset keeps working
    }

    void Wake() { var s = _signal; _signal = NewSignal(); s.TrySetResult(); }

    public JsonObject Enqueue(JsonObject update)
    {
        update.Remove("update_id");
        var stored = new JsonObject { ["update_id"] = _nextUpdateId++ };
        foreach (var (k, v) in update.ToList()) { update.Remove(k); stored[k] = v; }
        Updates.Add(stored);
        Wake();
        return stored;
    }

    public static string UpdateType(JsonObject u) => u.Select(kv => kv.Key).FirstOrDefault(k => k != "update_id") ?? "";

    public bool IsAllowed(JsonObject u)
    {
        var t = UpdateType(u);
        return AllowedUpdates is { Count: > 0 } a ? a.Contains(t) : !DefaultExcluded.Contains(t);
    }

    public JsonObject Record(string method, long? chatId, int? messageId, string? text, JsonNode? replyMarkup,
        JsonObject parameters, bool ok, string? error)
    {
        var item = new JsonObject
        {
            ["seq"] = _nextSeq++, ["method"] = method, ["chatId"] = chatId, ["messageId"] = messageId, ["text"] = text,
            ["replyMarkup"] = replyMarkup?.DeepClone(), ["parameters"] = parameters.DeepClone(),
            ["time"] = DateTimeOffset.UtcNow.ToString("O"), ["ok"] = ok, ["error"] = error,
        };
        Sent.Add(item);
        return item;
    }

    public JsonObject AddPush(string project, string? token, int status, JsonNode? body, string? authorization)
    {
        var n = _nextPush++;
        var item = new JsonObject
        {
            ["seq"] = n, ["project"] = project, ["name"] = $"projects/{project}/messages/{n}", ["token"] = token,
            ["status"] = status, ["authorization"] = authorization, ["body"] = body?.DeepClone(),
            ["time"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        Pushes.Add(item);
        return item;
    }

    public Failure? TakeFailure(string method)
    {
        if (!Failures.TryGetValue(method, out var f)) return null;
        if (--f.Count <= 0) Failures.Remove(method);
        return f;
    }

    // ---- users and chats ----

    public JsonObject RememberUser(JsonObject user)
    {
        var id = (long)user["id"]!;
        if (!Users.TryGetValue(id, out var u)) Users[id] = u = new JsonObject { ["id"] = id, ["is_bot"] = false, ["first_name"] = $"User {id}" };
        foreach (var (k, v) in user) u[k] = v?.DeepClone();
        if (Chats.TryGetValue(id, out var pc)) // keep the private chat's names in step with the user
            foreach (var k in new[] { "first_name", "last_name", "username" }) if (u[k] is { } v) pc[k] = v.DeepClone();
        return u;
    }

    public JsonObject RememberChat(JsonObject chat)
    {
        var c = EnsureChat((long)chat["id"]!);
        foreach (var (k, v) in chat) c[k] = v?.DeepClone();
        return c;
    }

    /// <summary>Returns the chat, creating it when unknown (positive id: private chat, negative: group).</summary>
    public JsonObject EnsureChat(long id)
    {
        if (Chats.TryGetValue(id, out var c)) return c;
        c = new JsonObject { ["id"] = id };
        // The chat type is guessed here from the sign and size of the id alone, so a channel is
        // never created. The real Bot API reports each chat's actual type.
        if (id > 0)
        {
            c["type"] = "private";
            c["first_name"] = Users.TryGetValue(id, out var u) ? (string?)u["first_name"] : $"User {id}";
            if (u?["username"] is { } un) c["username"] = un.DeepClone();
        }
        else { c["type"] = id <= -1_000_000_000_000 ? "supergroup" : "group"; c["title"] = $"Chat {id}"; }
        return Chats[id] = c;
    }

    public JsonObject? FindChatByUsername(string name) =>
        Chats.Values.FirstOrDefault(c => string.Equals((string?)c["username"], name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));

    /// <summary>The Chat object as embedded in a Message (basic fields only).</summary>
    public static JsonObject ChatRef(JsonObject chat)
    {
        var r = new JsonObject();
        foreach (var k in new[] { "id", "type", "title", "username", "first_name", "last_name", "is_forum" })
            if (chat[k] is { } v) r[k] = v.DeepClone();
        return r;
    }

    public static bool IsGroup(JsonObject chat) => (string?)chat["type"] is "group" or "supergroup" or "channel";

    /// <summary>
    /// The bot's user object is fixed in this stub, while the real Bot API reports the names and
    /// username registered for the bot.
    /// </summary>
    public static JsonObject BotUser(long botId) => new()
    {
        ["id"] = botId, ["is_bot"] = true, ["first_name"] = "ALDENO", ["username"] = "aldeno_bot",
    };

    // ---- members ----

    public static readonly string[] AdminRights =
    [
        "can_manage_chat", "can_delete_messages", "can_manage_video_chats", "can_restrict_members", "can_promote_members",
        "can_change_info", "can_invite_users", "can_post_stories", "can_edit_stories", "can_delete_stories",
        "can_pin_messages", "can_manage_topics", "can_manage_tags",
    ];
    public static readonly string[] RestrictedRights =
    [
        "can_send_messages", "can_send_audios", "can_send_documents", "can_send_photos", "can_send_videos",
        "can_send_video_notes", "can_send_voice_notes", "can_send_polls", "can_send_other_messages",
        "can_add_web_page_previews", "can_react_to_messages", "can_change_info", "can_invite_users",
        "can_pin_messages", "can_manage_topics",
    ];

    /// <summary>Builds a ChatMember in Bot API shape; <paramref name="extra"/> holds snake_case fields (rights, custom_title, tag...).</summary>
    public static JsonObject BuildMember(string status, JsonObject user, JsonObject? extra, bool allRights = false)
    {
        var m = new JsonObject { ["status"] = status, ["user"] = user.DeepClone() };
        bool Flag(string k, bool dflt) => extra?[k] is JsonValue v && v.TryGetValue(out bool b) ? b : dflt;
        switch (status)
        {
            case "creator": m["is_anonymous"] = Flag("is_anonymous", false); break;
            case "administrator":
                m["can_be_edited"] = Flag("can_be_edited", false);
                m["is_anonymous"] = Flag("is_anonymous", false);
                foreach (var r in AdminRights) m[r] = Flag(r, allRights);
                break;
            case "restricted":
                m["is_member"] = Flag("is_member", true);
                foreach (var r in RestrictedRights) m[r] = Flag(r, false);
                m["until_date"] = 0;
                break;
            case "kicked": m["until_date"] = 0; break;
        }
        foreach (var k in new[] { "custom_title", "tag", "until_date" })
            if (extra?[k] is { } v && status != "left") m[k] = v.DeepClone();
        return m;
    }

    /// <summary>The member record, or a default: the bot is an all-rights administrator of groups and a member of private chats;
    /// the user of a private chat is a member; anybody else known is "left"; null for an unknown user.</summary>
    public JsonObject? MemberOf(long chatId, long userId, long botId)
    {
        if (Members.TryGetValue((chatId, userId), out var m))
        {
            if (userId == botId) m["user"] = BotUser(botId); // a tester may have set the bot's membership before knowing it
            return m;
        }
        var chat = EnsureChat(chatId);
        if (userId == botId)
            return IsGroup(chat) ? BuildMember("administrator", BotUser(botId), null, allRights: true) : BuildMember("member", BotUser(botId), null);
        if (!Users.TryGetValue(userId, out var user)) return null;
        return BuildMember(chatId == userId ? "member" : "left", user, null);
    }

    public static bool InChat(JsonObject member) => (string?)member["status"] is "creator" or "administrator" or "member"
        || ((string?)member["status"] == "restricted" && (bool?)member["is_member"] == true);

    public static bool HasRight(JsonObject member, string right) =>
        (string?)member["status"] == "creator" || ((string?)member["status"] == "administrator" && (bool?)member[right] == true);

    // ---- messages ----

    public int NextMessageId(long chatId) => LastMessageId[chatId] = LastMessageId.GetValueOrDefault(chatId) + 1;

    public JsonObject? GetMessage(long chatId, long id) => Messages.GetValueOrDefault((chatId, (int)id));

    /// <summary>Stores a message arriving from a user (tester update): assigns message_id/date, stores chat, user, member, files.</summary>
    public JsonObject StoreIncoming(JsonObject msg, bool edited)
    {
        if (msg["chat"] is not JsonObject chat || chat["id"] is null) throw new ArgumentException("message.chat.id is required");
        var chatId = (long)chat["id"]!;
        if (chat["type"] is null) chat["type"] = chatId > 0 ? "private" : chatId <= -1_000_000_000_000 ? "supergroup" : "group";
        if (msg["from"] is JsonObject from && from["id"] is not null)
        {
            RememberUser(from);
            if ((string?)chat["type"] == "private" && chat["first_name"] is null) chat["first_name"] = from["first_name"]?.DeepClone();
        }
        var storedChat = RememberChat(chat);
        msg["chat"] = ChatRef(storedChat);
        if (msg["message_id"] is null) msg["message_id"] = NextMessageId(chatId);
        else LastMessageId[chatId] = Math.Max(LastMessageId.GetValueOrDefault(chatId), (int)msg["message_id"]!);
        if (msg["date"] is null) msg["date"] = Now;
        if (edited && msg["edit_date"] is null) msg["edit_date"] = Now;
        if (msg["reply_to_message"] is JsonObject rt && rt["message_id"] is { } rid && GetMessage(chatId, (long)rid) is { } orig)
            msg["reply_to_message"] = WithoutReply(orig);
        // Only bot_command entities are derived here, by a regex over the text. Telegram also
        // marks mentions, hashtags, links and other entity types in the messages it delivers.
        if (msg["text"] is JsonValue tv && tv.TryGetValue(out string? text) && msg["entities"] is null)
        {
            var ents = new JsonArray();
            foreach (Match c in Regex.Matches(text, @"(?<=^|\s)/[A-Za-z0-9_]{1,32}(?:@[A-Za-z0-9_]+)?"))
                ents.Add(new JsonObject { ["type"] = "bot_command", ["offset"] = c.Index, ["length"] = c.Length });
            if (ents.Count > 0) msg["entities"] = ents;
        }
        if (msg["from"] is JsonObject f && f["id"] is { } uid && IsGroup(storedChat) && !Members.ContainsKey((chatId, (long)uid)))
            Members[(chatId, (long)uid)] = BuildMember("member", Users[(long)uid], null);
        if (msg["new_chat_members"] is JsonArray joined)
            foreach (var u in joined.OfType<JsonObject>()) Members[(chatId, (long)u["id"]!)] = BuildMember("member", RememberUser(u), null);
        if (msg["left_chat_member"] is JsonObject left) Members[(chatId, (long)left["id"]!)] = BuildMember("left", RememberUser(left), null);
        RegisterFiles(msg);
        Messages[(chatId, (int)msg["message_id"]!)] = (JsonObject)msg.DeepClone();
        return msg;
    }

    public static JsonObject WithoutReply(JsonObject msg)
    {
        var c = (JsonObject)msg.DeepClone();
        c.Remove("reply_to_message");
        return c;
    }

    public string NewQueryId(bool inline, long? chatId, int? messageId)
    {
        var id = (_nextQuery++).ToString();
        Queries[id] = new Query { Inline = inline, ChatId = chatId, MessageId = messageId };
        return id;
    }

    // ---- files ----

    /// <summary>Registers every object with a file_id found inside <paramref name="node"/> so getFile knows it.</summary>
    public void RegisterFiles(JsonNode? node)
    {
        if (node is JsonArray a) foreach (var x in a) RegisterFiles(x);
        if (node is not JsonObject o) return;
        // Each File record made here gets a .png path, a default size and default dimensions when
        // these are absent, and it carries width and height. The Bot API File object that getFile
        // returns has no width or height.
        if (o["file_id"] is JsonValue fv && fv.TryGetValue(out string? fid) && !Files.ContainsKey(fid))
            Files[fid] = new JsonObject
            {
                ["file_id"] = fid, ["file_unique_id"] = (string?)o["file_unique_id"] ?? $"U{fid.GetHashCode():x8}",
                ["file_size"] = (long?)o["file_size"] ?? 1024, ["file_path"] = $"files/file_{_nextFile++}.png",
                ["width"] = (int?)o["width"] ?? 320, ["height"] = (int?)o["height"] ?? 320,
            };
        foreach (var (_, v) in o) RegisterFiles(v);
    }

    public JsonObject NewFile(string folder, int width, int height)
    {
        var n = _nextFile++;
        var f = new JsonObject
        {
            ["file_id"] = $"AgACAgStub{n:D6}", ["file_unique_id"] = $"AQADStub{n}", ["file_size"] = 100 + width * 8,
            ["file_path"] = $"{folder}/file_{n}.png", ["width"] = width, ["height"] = height,
        };
        Files[(string)f["file_id"]!] = f;
        return f;
    }

    /// <summary>A PhotoSize[] with three sizes, each a new known file.</summary>
    public JsonArray NewPhoto(string folder)
    {
        var sizes = new JsonArray();
        // Every photo gets the same three square sizes in this stub, whereas the real sizes in a
        // PhotoSize array depend on the uploaded image.
        foreach (var s in new[] { 90, 320, 800 })
        {
            var f = NewFile(folder, s, s);
            sizes.Add(new JsonObject
            {
                ["file_id"] = f["file_id"]!.DeepClone(), ["file_unique_id"] = f["file_unique_id"]!.DeepClone(),
                ["file_size"] = f["file_size"]!.DeepClone(), ["width"] = s, ["height"] = s,
            });
        }
        return sizes;
    }

    /// <summary>Profile photos of a user: one photo (three sizes) when the user has an avatar, created once.</summary>
    public JsonArray ProfilePhotos(long userId)
    {
        var photos = new JsonArray();
        if (!Avatars.Contains(userId)) return photos;
        if (!AvatarPhotos.TryGetValue(userId, out var sizes)) AvatarPhotos[userId] = sizes = NewPhoto("profile_photos");
        photos.Add(sizes.DeepClone());
        return photos;
    }
}
