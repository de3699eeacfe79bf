// Stand-in for the Telegram Bot API server, used for running and testing ALDENO on this machine.
//
// Bot API (snake_case JSON, exactly like the real server):
//   GET|POST /bot{token}/{method}       parameters from a JSON body, form-urlencoded, multipart or the query string
//   GET      /file/bot{token}/{path}    bytes of a file returned by getFile (a generated placeholder PNG)
// Firebase Cloud Messaging HTTP v1 shape:
//   POST /fcm/v1/projects/{project}/messages:send  -> {"name":"projects/{project}/messages/{n}"} or FCM's error JSON
// Tester endpoints. Their own fields are camelCase (snake_case aliases such as chat_id are accepted too);
// Telegram objects inside them (updates, messages, members) stay in Bot API snake_case:
//   POST /test/updates                 body: an Update without update_id            -> the stored update (with ids)
//   GET  /test/sent?after=SEQ          -> [{seq, method, chatId, messageId, text, replyMarkup, parameters, time, ok, error}]
//   GET  /test/messages?chatId=ID      -> the chat's current (not deleted) messages, as the bot would get them
//   POST /test/members                 {chatId, userId, status, firstName, lastName, username, isBot, hasAvatar,
//                                       customTitle, tag, isAnonymous, isMember, untilDate, canXxx (any right)} -> ChatMember
//   POST /test/users/{userId}/blocked  {blocked, description?}
//   POST /test/fail                    {method, errorCode, description?, count?, retryAfter?} and/or {method, delayMs}
//   POST /test/reset
//   POST /test/fcm/invalid             {token, invalid?}
//   GET  /test/fcm                     -> [{seq, project, name, token, status, authorization, body, time}]
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelegramBotApi;

/// <summary>An error answered in the Bot API shape {"ok":false,"error_code":Code,"description":Message}.</summary>
public sealed class ApiException(int code, string description, int? retryAfter = null) : Exception(description)
{
    public int Code => code;
    public int? RetryAfter => retryAfter;
}

public static class BotApiStub
{
    static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly string[] JsonParams =
    [
        "reply_markup", "entities", "caption_entities", "reply_parameters", "link_preview_options", "commands", "scope",
        "message_ids", "reaction", "results", "button", "allowed_updates", "media",
    ];
    static readonly string[] ContentKeys =
        ["text", "entities", "photo", "caption", "caption_entities", "document", "video", "audio", "voice", "animation", "sticker", "location", "contact", "link_preview_options"];
    static JsonNode True => JsonValue.Create(true); // a fresh node each time: a node can have only one parent

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) // --urls or ASPNETCORE_URLS; loopback by default
            builder.WebHost.UseUrls("http://127.0.0.1:8081");
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Services.AddSingleton<StubStore>();
        var app = builder.Build();
        var s = app.Services.GetRequiredService<StubStore>();

        app.MapMethods("/bot{token}/{method}", ["GET", "POST"], (HttpContext ctx, string token, string method) => HandleBot(ctx, s, token, method, app.Lifetime.ApplicationStopping));
        app.MapGet("/file/bot{token}/{**path}", (HttpContext ctx, string path) => ServeFile(ctx, s, path));
        app.MapPost("/fcm/v1/projects/{project}/messages:send", (HttpContext ctx, string project) => Fcm(ctx, s, project));

        app.MapPost("/test/updates", (HttpContext ctx) => Tester(ctx, s, b => PostUpdate(s, Obj(b))));
        app.MapGet("/test/sent", (HttpContext ctx) => Tester(ctx, s, _ =>
        {
            var after = long.TryParse(ctx.Request.Query["after"], out var a) ? a : 0;
            return Arr(s.Sent.Where(x => (long)x["seq"]! > after));
        }));
        app.MapGet("/test/messages", (HttpContext ctx) => Tester(ctx, s, _ =>
        {
            var chatId = long.TryParse(ctx.Request.Query["chatId"], out var c) ? c : throw new ArgumentException("chatId is required");
            return Arr(s.Messages.Where(kv => kv.Key.Chat == chatId).OrderBy(kv => kv.Key.Id).Select(kv => kv.Value));
        }));
        app.MapPost("/test/members", (HttpContext ctx) => Tester(ctx, s, b => SetMember(s, Obj(b))));
        app.MapPost("/test/users/{userId}/blocked", (HttpContext ctx, long userId) => Tester(ctx, s, b =>
        {
            var o = Obj(b);
            if ((bool?)Field(o, "blocked") ?? true) s.Blocked[userId] = (string?)Field(o, "description") ?? "Forbidden: bot can't initiate conversation with a user";
            else s.Blocked.Remove(userId);
            return new JsonObject { ["userId"] = userId, ["blocked"] = s.Blocked.ContainsKey(userId) };
        }));
        app.MapPost("/test/fail", (HttpContext ctx) => Tester(ctx, s, b => SetFailure(s, Obj(b))));
        app.MapPost("/test/reset", (HttpContext ctx) => Tester(ctx, s, _ => { s.Reset(); return new JsonObject { ["ok"] = true }; }));
        app.MapPost("/test/fcm/invalid", (HttpContext ctx) => Tester(ctx, s, b =>
        {
            var o = Obj(b);
            var token = (string?)Field(o, "token") ?? throw new ArgumentException("token is required");
            if ((bool?)Field(o, "invalid") ?? true) s.InvalidFcmTokens.Add(token); else s.InvalidFcmTokens.Remove(token);
            return new JsonObject { ["token"] = token, ["invalid"] = s.InvalidFcmTokens.Contains(token) };
        }));
        app.MapGet("/test/fcm", (HttpContext ctx) => Tester(ctx, s, _ => Arr(s.Pushes)));
        RttfSiteStub.Map(app);
        return app;
    }

    // ------------------------------------------------------------------ plumbing

    internal static ApiException Bad(string message) => new(400, "Bad Request: " + message);

    static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.Select(x => x.DeepClone()).ToArray());
    static JsonObject Obj(JsonNode? n) => n as JsonObject ?? throw new ArgumentException("a JSON object body is required");
    static string Snake(string name) => Regex.Replace(name, "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant();
    static JsonNode? Field(JsonObject o, string camel) => o[camel] ?? o[Snake(camel)];

    static Task Write(HttpContext ctx, int status, JsonNode? body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        return ctx.Response.WriteAsync(body?.ToJsonString(JsonOut) ?? "null");
    }

    static Task WriteError(HttpContext ctx, ApiException e)
    {
        var o = new JsonObject { ["ok"] = false, ["error_code"] = e.Code, ["description"] = e.Message };
        if (e.RetryAfter is int r) o["parameters"] = new JsonObject { ["retry_after"] = r };
        return Write(ctx, e.Code, o);
    }

    static async Task<JsonNode?> ReadJson(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    /// <summary>Runs a tester endpoint under the store lock; bad input answers 400 {"error": "..."}.</summary>
    static async Task Tester(HttpContext ctx, StubStore s, Func<JsonNode?, JsonNode> action)
    {
        try
        {
            var body = HttpMethods.IsPost(ctx.Request.Method) ? await ReadJson(ctx.Request) : null;
            JsonNode result;
            lock (s.Sync) result = action(body).DeepClone();
            await Write(ctx, 200, result);
        }
        catch (Exception e) when (e is ArgumentException or JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            await Write(ctx, 400, new JsonObject { ["error"] = e.Message });
        }
    }

    static async Task<JsonObject> ReadParams(HttpRequest req)
    {
        var p = new JsonObject();
        foreach (var (k, v) in req.Query) p[k] = v.ToString();
        if (req.HasFormContentType)
        {
            var form = await req.ReadFormAsync();
            foreach (var (k, v) in form) p[k] = v.ToString();
            // Only the part name, file name, size and content type of an upload are kept, and the
            // file's bytes are dropped, whereas Telegram stores the uploaded file itself.
            foreach (var f in form.Files)
                p[f.Name] = new JsonObject { ["upload"] = true, ["file_name"] = f.FileName, ["file_size"] = f.Length, ["content_type"] = f.ContentType };
        }
        else if (await ReadJson(req) is JsonObject o)
            foreach (var (k, v) in o.ToList()) { o.Remove(k); p[k] = v; }
        foreach (var k in JsonParams)
            if (p[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>().TrimStart() is ['{' or '[', ..] text)
                p[k] = JsonNode.Parse(text);
        foreach (var (k, v) in p.ToList()) // "attach://part" points at an uploaded multipart part
            if (v is JsonValue sv && sv.GetValueKind() == JsonValueKind.String && sv.GetValue<string>() is var str
                && str.StartsWith("attach://") && p[str[9..]] is JsonObject part)
                p[k] = part.DeepClone();
        return p;
    }

    // ------------------------------------------------------------------ Bot API dispatch

    sealed class Call
    {
        public readonly StubStore S; public readonly long BotId; public readonly JsonObject P;
        public long? ChatId; public int? MessageId; public string? Text; public JsonNode? Markup;

        public Call(StubStore s, long botId, JsonObject p)
        {
            S = s; BotId = botId; P = p;
            ChatId = Long("chat_id"); MessageId = (int?)Long("message_id"); Text = Str("text") ?? Str("caption"); Markup = P["reply_markup"];
        }

        public string? Str(string k) => P[k] switch
        {
            null => null,
            JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
            var n => n.ToJsonString(),
        };
        public long? Long(string k) => P[k] is JsonValue v
            ? v.GetValueKind() == JsonValueKind.Number ? v.GetValue<long>() : long.TryParse(Str(k), out var l) ? l : null
            : null;
        public bool Bool(string k) => P[k] is JsonValue v && (v.GetValueKind() == JsonValueKind.True || string.Equals(Str(k), "true", StringComparison.OrdinalIgnoreCase));
        public long ReqLong(string k) => Long(k) ?? throw Bad($"{k} is empty");
        public string ReqStr(string k) => Str(k) is { Length: > 0 } v ? v : throw Bad($"{k} is empty");
        public JsonObject Bot => StubStore.BotUser(BotId);
        public JsonObject Me(long chatId) => S.MemberOf(chatId, BotId, BotId)!;

        public JsonObject Chat(string key = "chat_id")
        {
            var v = ReqStr(key);
            var chat = v.StartsWith('@') ? S.FindChatByUsername(v) ?? throw Bad("chat not found")
                : long.TryParse(v, out var id) ? S.EnsureChat(id) : throw Bad("chat not found");
            if (key == "chat_id") ChatId = (long)chat["id"]!;
            return chat;
        }
    }

    static async Task HandleBot(HttpContext ctx, StubStore s, string token, string method, CancellationToken stopping)
    {
        // Any token of the form digits, colon, word characters is accepted, and the digits become
        // the bot's id; Telegram instead checks the token against a registered bot and answers 401
        // Unauthorized for an unknown one.
        var tm = Regex.Match(token, @"^(\d+):[\w-]+$");
        if (!tm.Success) { await WriteError(ctx, new ApiException(401, "Unauthorized")); return; }
        var botId = long.Parse(tm.Groups[1].Value);
        var name = method.ToLowerInvariant();
        lock (s.Sync) s.Users[botId] = StubStore.BotUser(botId);
        try
        {
            JsonObject p;
            try { p = await ReadParams(ctx.Request); }
            catch (Exception e) when (e is JsonException or InvalidDataException or IOException) { throw Bad("can't parse request: " + e.Message); }
            int delay;
            lock (s.Sync) delay = s.DelaysMs.GetValueOrDefault(name);
            using var aborted = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
            if (delay > 0) await Task.Delay(delay, aborted.Token);
            JsonNode? result;
            if (name == "getupdates") result = await GetUpdates(s, new Call(s, botId, p), ctx.RequestAborted, aborted.Token);
            else lock (s.Sync) result = Invoke(s, botId, method, name, p);
            await Write(ctx, 200, new JsonObject { ["ok"] = true, ["result"] = result });
        }
        catch (ApiException e) { await WriteError(ctx, e); }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested) { } // the client went away
        catch (Exception e) when (!ctx.Response.HasStarted) // a bug of the stand-in: still answer in the Bot API shape
        { await WriteError(ctx, new ApiException(500, "Internal Server Error: " + e.Message)); }
    }

    /// <summary>Runs one method under the store lock and records it for /test/sent (everything except get* methods).</summary>
    static JsonNode? Invoke(StubStore s, long botId, string method, string name, JsonObject p)
    {
        var c = new Call(s, botId, p);
        var record = !name.StartsWith("get");
        try
        {
            if (s.TakeFailure(name) is { } f) throw new ApiException(f.Code, f.Description, f.RetryAfter);
            JsonNode? result;
            try { result = Dispatch(c, name); }
            catch (Exception e) when (e is InvalidOperationException or FormatException or OverflowException or KeyNotFoundException or JsonException)
            { throw Bad(e.Message); }
            if (record) s.Record(method, c.ChatId, c.MessageId, c.Text, c.Markup, p, true, null);
            return result;
        }
        catch (ApiException e)
        {
            if (record) s.Record(method, c.ChatId, c.MessageId, c.Text, c.Markup, p, false, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Only the methods listed below are served, and any other Bot API method, such as setWebhook
    /// or sendDocument, gets 404 "method not found" in this stub, while Telegram serves them.
    /// </summary>
    static JsonNode? Dispatch(Call c, string name) => name switch
    {
        "getme" => GetMe(c),
        "logout" or "close" => True,
        "deletewebhook" => DeleteWebhook(c),
        "getwebhookinfo" => new JsonObject { ["url"] = "", ["has_custom_certificate"] = false, ["pending_update_count"] = c.S.Updates.Count },
        "sendmessage" => SendMessage(c),
        "sendphoto" => SendPhoto(c),
        "sendchataction" => SendChatAction(c),
        "editmessagetext" => EditText(c),
        "editmessagecaption" => EditCaption(c),
        "editmessagereplymarkup" => EditMarkup(c),
        "deletemessage" => DeleteMessage(c),
        "deletemessages" => DeleteMessages(c),
        "answercallbackquery" => AnswerQuery(c, inline: false),
        "answerinlinequery" => AnswerQuery(c, inline: true),
        "getchat" => GetChat(c),
        "getchatmember" => GetChatMember(c),
        "getchatadministrators" => GetAdministrators(c),
        "getchatmembercount" => GetMemberCount(c),
        "setchatmembertag" => SetMemberTag(c),
        "setchatadministratorcustomtitle" => SetCustomTitle(c),
        "promotechatmember" => Promote(c),
        "getuserprofilephotos" => GetProfilePhotos(c),
        "getfile" => GetFile(c),
        "setmycommands" => SetCommands(c),
        "getmycommands" => c.S.Commands.TryGetValue(ScopeKey(c), out var cmds) ? cmds.DeepClone() : new JsonArray(),
        "deletemycommands" => c.S.Commands.Remove(ScopeKey(c)) ? True : True,
        "pinchatmessage" => Pin(c),
        "unpinchatmessage" => Unpin(c, all: false),
        "unpinallchatmessages" => Unpin(c, all: true),
        "leavechat" => Leave(c),
        "setmessagereaction" => React(c),
        "copymessage" => CopyOrForward(c, forward: false),
        "forwardmessage" => CopyOrForward(c, forward: true),
        _ => throw new ApiException(404, "Not Found: method not found"),
    };

    /// <summary>Long poll; <paramref name="wake"/> also fires when the server stops, which ends the poll with what is queued.</summary>
    static async Task<JsonNode> GetUpdates(StubStore s, Call c, CancellationToken ct, CancellationToken wake)
    {
        var limit = (int)Math.Clamp(c.Long("limit") ?? 100, 1, 100);
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(0, c.Long("timeout") ?? 0));
        lock (s.Sync)
        {
            if (s.TakeFailure("getupdates") is { } f) throw new ApiException(f.Code, f.Description, f.RetryAfter);
            if (c.P["allowed_updates"] is JsonArray au) s.AllowedUpdates = au.Select(x => (string)x!).ToHashSet();
            if (c.Long("offset") is long offset)
            {
                if (offset < 0) s.Updates.RemoveRange(0, Math.Max(0, s.Updates.Count + (int)Math.Max(offset, -100)));
                else s.Updates.RemoveAll(u => (long)u["update_id"]! < offset); // confirmed
            }
        }
        while (true)
        {
            Task signal;
            lock (s.Sync)
            {
                s.Updates.RemoveAll(u => !s.IsAllowed(u)); // like Telegram: not-allowed updates are never delivered
                if (s.Updates.Count > 0 || DateTime.UtcNow >= deadline) return Arr(s.Updates.Take(limit));
                signal = s.Signal;
            }
            var left = deadline - DateTime.UtcNow;
            if (left > TimeSpan.Zero) await Task.WhenAny(signal, Task.Delay(left, wake));
            ct.ThrowIfCancellationRequested();
            if (wake.IsCancellationRequested) deadline = DateTime.MinValue; // the server is stopping
        }
    }

    // ------------------------------------------------------------------ methods

    static JsonNode GetMe(Call c)
    {
        var u = c.Bot;
        // These capability flags are fixed in this stub, while Telegram reports them from the
        // bot's settings, such as group privacy mode and inline mode.
        u["can_join_groups"] = true; u["can_read_all_group_messages"] = false; u["supports_inline_queries"] = false;
        return u;
    }

    static JsonNode DeleteWebhook(Call c)
    {
        if (c.Bool("drop_pending_updates")) c.S.Updates.Clear();
        return True;
    }

    static string Kind(JsonObject chat) => (string?)chat["type"] ?? "group";

    /// <summary>403 when the bot is not (or no longer) in a group chat.</summary>
    static void CheckAccess(Call c, JsonObject chat)
    {
        if (!StubStore.IsGroup(chat)) return;
        var me = c.Me((long)chat["id"]!);
        if ((string?)me["status"] == "kicked") throw new ApiException(403, $"Forbidden: bot was kicked from the {Kind(chat)} chat");
        if (!StubStore.InChat(me)) throw new ApiException(403, $"Forbidden: bot is not a member of the {Kind(chat)} chat");
    }

    /// <summary>403 for a blocked user (tester flag) or a group the bot is not in.</summary>
    static void CheckSend(Call c, JsonObject chat)
    {
        if ((string?)chat["type"] == "private" && c.S.Blocked.TryGetValue((long)chat["id"]!, out var why)) throw new ApiException(403, why);
        CheckAccess(c, chat);
    }

    static void CheckGroup(JsonObject chat)
    {
        if ((string?)chat["type"] is not ("group" or "supergroup")) throw Bad("method is available only for groups and supergroups");
    }

    static void Set(JsonObject o, string key, JsonNode? value)
    {
        if (value is null) o.Remove(key); else o[key] = value;
    }

    static (string Text, JsonArray? Entities) Format(Call c, string text, string? parseMode, JsonNode? entities) =>
        string.Equals(parseMode, "HTML", StringComparison.OrdinalIgnoreCase)
            ? ParseHtml(c, text)
            : (text, entities is JsonArray { Count: > 0 } a ? (JsonArray)a.DeepClone() : null);

    /// <summary>Validates reply_markup; returns it when it is an inline keyboard (the only kind Telegram echoes in a Message).</summary>
    static JsonObject? InlineMarkup(Call c)
    {
        if (c.P["reply_markup"] is not JsonObject rm || rm["inline_keyboard"] is null) return null;
        if (rm["inline_keyboard"] is not JsonArray rows || rows.Any(r => r is not JsonArray))
            throw Bad("field \"inline_keyboard\" of the InlineKeyboardMarkup must be an Array of Arrays");
        foreach (var b in rows.SelectMany(r => r!.AsArray()))
        {
            if (b is not JsonObject btn || btn["text"] is null) throw Bad("can't parse inline keyboard button: Text must be non-empty");
            if (!btn.Any(kv => kv.Value is not null && kv.Key is not ("text" or "style" or "icon_custom_emoji_id")))
                throw Bad("can't parse inline keyboard button: Text buttons are unallowed in the inline keyboard");
            if (btn["callback_data"] is { } cd && Encoding.UTF8.GetByteCount((string?)cd ?? "") is 0 or > 64) throw Bad("BUTTON_DATA_INVALID");
            if (btn["url"] is { } u && !(Uri.TryCreate((string?)u, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "tg"))
                throw Bad($"inline keyboard button URL '{u}' is invalid: Wrong HTTP URL");
        }
        return (JsonObject)rm.DeepClone();
    }

    /// <summary>A new bot message in the chat (reply target resolved first, so a failed call does not use up a message_id).</summary>
    static JsonObject NewMessage(Call c, JsonObject chat)
    {
        var chatId = (long)chat["id"]!;
        var rp = c.P["reply_parameters"] as JsonObject;
        var replyId = rp?["message_id"] is { } n ? (long)n : c.Long("reply_to_message_id");
        JsonObject? reply = null;
        if (replyId is long rid && (reply = c.S.GetMessage(chatId, rid)) is null
            && !((bool?)rp?["allow_sending_without_reply"] == true || c.Bool("allow_sending_without_reply")))
            throw Bad("message to be replied not found");
        var m = new JsonObject
        {
            ["message_id"] = c.S.NextMessageId(chatId), ["from"] = c.Bot, ["chat"] = StubStore.ChatRef(chat), ["date"] = StubStore.Now,
        };
        if (c.Long("message_thread_id") is long thread)
        {
            m["message_thread_id"] = thread;
            if ((bool?)chat["is_forum"] == true) m["is_topic_message"] = true;
        }
        if (reply != null) m["reply_to_message"] = StubStore.WithoutReply(reply);
        return m;
    }

    static JsonObject Save(Call c, JsonObject m)
    {
        var chatId = (long)m["chat"]!["id"]!;
        c.S.Messages[(chatId, (int)m["message_id"]!)] = m;
        c.ChatId = chatId; c.MessageId = (int)m["message_id"]!; c.Text = (string?)m["text"] ?? (string?)m["caption"];
        return (JsonObject)m.DeepClone();
    }

    static JsonNode SendMessage(Call c)
    {
        var chat = c.Chat();
        CheckSend(c, chat);
        var (text, ents) = Format(c, c.Str("text") ?? "", c.Str("parse_mode"), c.P["entities"]);
        if (text.Trim().Length == 0) throw Bad("message text is empty");
        if (text.Length > 4096) throw Bad("message is too long");
        var markup = InlineMarkup(c);
        var m = NewMessage(c, chat);
        m["text"] = text;
        Set(m, "entities", ents);
        Set(m, "link_preview_options", c.P["link_preview_options"]?.DeepClone());
        Set(m, "reply_markup", markup);
        return Save(c, m);
    }

    static JsonNode SendPhoto(Call c)
    {
        var chat = c.Chat();
        CheckSend(c, chat);
        // Any non-null photo value passes, and the stored message gets a photo made by the store
        // rather than the image that was sent; Telegram validates the file_id, URL or upload and
        // returns sizes of that image.
        if (c.P["photo"] is null) throw Bad("there is no photo in the request");
        var (caption, ents) = Format(c, c.Str("caption") ?? "", c.Str("parse_mode"), c.P["caption_entities"]);
        if (caption.Length > 1024) throw Bad("message caption is too long");
        var markup = InlineMarkup(c);
        var m = NewMessage(c, chat);
        m["photo"] = c.S.NewPhoto("photos");
        if (caption.Length > 0) m["caption"] = caption;
        Set(m, "caption_entities", ents);
        if (c.Bool("show_caption_above_media")) m["show_caption_above_media"] = true;
        if (c.Bool("has_spoiler")) m["has_media_spoiler"] = true;
        Set(m, "reply_markup", markup);
        return Save(c, m);
    }

    static readonly HashSet<string> ChatActions =
    [
        "typing", "upload_photo", "record_video", "upload_video", "record_voice", "upload_voice", "upload_document",
        "choose_sticker", "find_location", "record_video_note", "upload_video_note",
    ];

    static JsonNode SendChatAction(Call c)
    {
        var chat = c.Chat();
        CheckSend(c, chat);
        c.Text = c.Str("action");
        if (!ChatActions.Contains(c.Text ?? "")) throw Bad("wrong parameter action in request");
        return True;
    }

    /// <summary>The message addressed by chat_id + message_id, or 400 "message to {what} not found".</summary>
    static JsonObject Target(Call c, string what, string idKey = "message_id")
    {
        var chat = c.Chat();
        var id = c.Long(idKey) ?? throw Bad("message identifier is not specified");
        return c.S.GetMessage((long)chat["id"]!, id) ?? throw Bad($"message to {what} not found");
    }

    static JsonObject Editable(Call c)
    {
        var m = Target(c, "edit");
        if ((long?)m["from"]?["id"] != c.BotId) throw Bad("message can't be edited");
        return m;
    }

    static ApiException NotModified() =>
        Bad("message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message");

    static JsonNode Edited(Call c, JsonObject m)
    {
        m["edit_date"] = StubStore.Now;
        return Save(c, m);
    }

    static JsonNode EditText(Call c)
    {
        // An edit addressed by inline_message_id returns true without checking the id or changing
        // anything here, while Telegram validates the id and edits that inline message; the
        // caption and markup edits below do the same.
        if (c.Str("inline_message_id") != null) return True;
        var m = Editable(c);
        if (m["text"] is null) throw Bad("there is no text in the message to edit");
        var (text, ents) = Format(c, c.Str("text") ?? "", c.Str("parse_mode"), c.P["entities"]);
        if (text.Trim().Length == 0) throw Bad("message text is empty");
        if (text.Length > 4096) throw Bad("MESSAGE_TOO_LONG");
        var markup = InlineMarkup(c);
        if (text == (string?)m["text"] && JsonNode.DeepEquals(ents, m["entities"]) && JsonNode.DeepEquals(markup, m["reply_markup"]))
            throw NotModified();
        m["text"] = text;
        Set(m, "entities", ents);
        Set(m, "reply_markup", markup);
        if (c.P["link_preview_options"] is { } lp) m["link_preview_options"] = lp.DeepClone();
        return Edited(c, m);
    }

    static JsonNode EditCaption(Call c)
    {
        if (c.Str("inline_message_id") != null) return True;
        var m = Editable(c);
        if (m["text"] is not null) throw Bad("there is no caption in the message to edit");
        var (caption, ents) = Format(c, c.Str("caption") ?? "", c.Str("parse_mode"), c.P["caption_entities"]);
        if (caption.Length > 1024) throw Bad("message caption is too long");
        var markup = InlineMarkup(c);
        if (caption == ((string?)m["caption"] ?? "") && JsonNode.DeepEquals(ents, m["caption_entities"]) && JsonNode.DeepEquals(markup, m["reply_markup"]))
            throw NotModified();
        Set(m, "caption", caption.Length > 0 ? caption : null);
        Set(m, "caption_entities", ents);
        Set(m, "reply_markup", markup);
        return Edited(c, m);
    }

    static JsonNode EditMarkup(Call c)
    {
        if (c.Str("inline_message_id") != null) return True;
        var m = Editable(c);
        var markup = InlineMarkup(c);
        if (JsonNode.DeepEquals(markup, m["reply_markup"])) throw NotModified();
        Set(m, "reply_markup", markup);
        var result = Edited(c, m);
        c.Text = null;
        return result;
    }

    static void CheckCanDelete(Call c, JsonObject m)
    {
        var chat = c.S.EnsureChat((long)m["chat"]!["id"]!);
        if (StubStore.IsGroup(chat) && (long?)m["from"]?["id"] != c.BotId && !StubStore.HasRight(c.Me((long)chat["id"]!), "can_delete_messages"))
            throw Bad("message can't be deleted");
    }

    static JsonNode DeleteMessage(Call c)
    {
        var m = Target(c, "delete");
        // No age limit is checked here, while Telegram generally refuses to delete messages sent
        // more than 48 hours ago.
        CheckCanDelete(c, m);
        c.Text = (string?)m["text"] ?? (string?)m["caption"];
        c.S.Messages.Remove((c.ChatId!.Value, (int)m["message_id"]!));
        return True;
    }

    static JsonNode DeleteMessages(Call c)
    {
        var chatId = (long)c.Chat()["id"]!;
        if (c.P["message_ids"] is not JsonArray { Count: > 0 and <= 100 } ids) throw Bad("message_ids must be a non-empty array of at most 100 identifiers");
        foreach (var id in ids)
            if (c.S.GetMessage(chatId, (long)id!) is { } m) { CheckCanDelete(c, m); c.S.Messages.Remove((chatId, (int)(long)id!)); }
        return True;
    }

    static JsonNode AnswerQuery(Call c, bool inline)
    {
        var id = c.ReqStr(inline ? "inline_query_id" : "callback_query_id");
        // Queries never expire in this stub: only an unknown id, the wrong query kind or a second
        // answer fails, whereas Telegram also rejects an answer that comes too late.
        if (!c.S.Queries.TryGetValue(id, out var q) || q.Inline != inline || q.Answered)
            throw Bad("query is too old and response timeout expired or query ID is invalid");
        // The results array is accepted without checking its entries, unlike Telegram, which
        // validates each InlineQueryResult.
        if (inline && c.P["results"] is not JsonArray) throw Bad("results must be an array of InlineQueryResult");
        q.Answered = true;
        c.ChatId = q.ChatId; c.MessageId = q.MessageId;
        return True;
    }

    static JsonNode GetChat(Call c)
    {
        var chat = c.Chat();
        CheckAccess(c, chat);
        var full = (JsonObject)chat.DeepClone();
        // Missing fields get fixed defaults here, while Telegram reports the chat's actual accent
        // colour and reaction limit.
        full["accent_color_id"] ??= 0;
        full["max_reaction_count"] ??= 11;
        if (c.S.Pinned.TryGetValue((long)chat["id"]!, out var pid) && c.S.GetMessage((long)chat["id"]!, pid) is { } pm)
            full["pinned_message"] = StubStore.WithoutReply(pm);
        return full;
    }

    static JsonNode GetChatMember(Call c)
    {
        var chat = c.Chat();
        CheckAccess(c, chat);
        return c.S.MemberOf((long)chat["id"]!, c.ReqLong("user_id"), c.BotId)?.DeepClone() ?? throw Bad("user not found");
    }

    /// <summary>Members of a chat: the recorded ones plus the bot (recorded or default membership).</summary>
    static IEnumerable<JsonObject> MembersOf(Call c, long chatId)
    {
        var list = c.S.Members.Where(kv => kv.Key.Chat == chatId && kv.Key.User != c.BotId).Select(kv => kv.Value).ToList();
        list.Add(c.Me(chatId));
        return list;
    }

    static JsonNode GetAdministrators(Call c)
    {
        var chat = c.Chat();
        if (!StubStore.IsGroup(chat)) throw Bad("there are no administrators in the private chat");
        CheckAccess(c, chat);
        return Arr(MembersOf(c, (long)chat["id"]!).Where(m => (string?)m["status"] is "creator" or "administrator")
            .OrderBy(m => (string?)m["status"] == "creator" ? 0 : 1));
    }

    static JsonNode GetMemberCount(Call c)
    {
        var chat = c.Chat();
        if (!StubStore.IsGroup(chat)) return 2;
        CheckAccess(c, chat);
        return MembersOf(c, (long)chat["id"]!).Count(StubStore.InChat);
    }

    static JsonObject RecordedMember(Call c, long chatId) =>
        c.S.Members.GetValueOrDefault((chatId, c.ReqLong("user_id"))) is { } m && StubStore.InChat(m) ? m : throw Bad("user not found");

    static JsonNode SetMemberTag(Call c)
    {
        var chat = c.Chat();
        CheckGroup(chat);
        CheckAccess(c, chat);
        var chatId = (long)chat["id"]!;
        if (!StubStore.HasRight(c.Me(chatId), "can_manage_tags")) throw Bad("not enough rights to change tags of chat members");
        var m = RecordedMember(c, chatId);
        if ((string?)m["status"] is "creator" or "administrator") throw Bad("tags can be set only for regular members");
        c.Text = c.Str("tag");
        Set(m, "tag", string.IsNullOrEmpty(c.Text) ? null : c.Text);
        return True;
    }

    static JsonNode SetCustomTitle(Call c)
    {
        var chat = c.Chat();
        CheckGroup(chat);
        CheckAccess(c, chat);
        var chatId = (long)chat["id"]!;
        if (!StubStore.HasRight(c.Me(chatId), "can_promote_members")) throw Bad("not enough rights to change custom title of the user");
        var m = RecordedMember(c, chatId);
        if ((string?)m["status"] != "administrator") throw Bad("user is not an administrator");
        c.Text = c.Str("custom_title");
        if (c.Text?.Length > 16) throw Bad("ADMIN_RANK_INVALID");
        Set(m, "custom_title", string.IsNullOrEmpty(c.Text) ? null : c.Text);
        return True;
    }

    static JsonNode Promote(Call c)
    {
        var chat = c.Chat();
        if (!StubStore.IsGroup(chat)) throw Bad("method is available only for supergroups and channel");
        CheckAccess(c, chat);
        var chatId = (long)chat["id"]!;
        if (!StubStore.HasRight(c.Me(chatId), "can_promote_members")) throw Bad("not enough rights");
        var old = RecordedMember(c, chatId);
        if ((string?)old["status"] == "creator") throw Bad("can't promote the chat owner");
        var rights = new JsonObject();
        foreach (var r in StubStore.AdminRights.Append("is_anonymous")) if (c.P[r] is not null) rights[r] = c.Bool(r);
        var promote = StubStore.AdminRights.Any(c.Bool) || c.Bool("can_post_messages") || c.Bool("can_edit_messages");
        if (promote) { rights["can_be_edited"] = true; Set(rights, "custom_title", old["custom_title"]?.DeepClone()); }
        c.S.Members[(chatId, (long)old["user"]!["id"]!)] = StubStore.BuildMember(promote ? "administrator" : "member", (JsonObject)old["user"]!, rights);
        return True;
    }

    static JsonNode GetProfilePhotos(Call c)
    {
        var userId = c.ReqLong("user_id");
        if (!c.S.Users.ContainsKey(userId)) throw Bad("user not found");
        var photos = c.S.ProfilePhotos(userId);
        var offset = (int)Math.Max(0, c.Long("offset") ?? 0);
        var limit = (int)Math.Clamp(c.Long("limit") ?? 100, 1, 100);
        return new JsonObject { ["total_count"] = photos.Count, ["photos"] = Arr(photos.Skip(offset).Take(limit)!) };
    }

    static JsonNode GetFile(Call c)
    {
        var f = c.S.Files.GetValueOrDefault(c.ReqStr("file_id")) ?? throw Bad("invalid file_id");
        return new JsonObject
        {
            ["file_id"] = f["file_id"]!.DeepClone(), ["file_unique_id"] = f["file_unique_id"]!.DeepClone(),
            ["file_size"] = f["file_size"]!.DeepClone(), ["file_path"] = f["file_path"]!.DeepClone(),
        };
    }

    static string ScopeKey(Call c)
    {
        var scope = c.P["scope"] as JsonObject;
        return $"{(string?)scope?["type"] ?? "default"}|{scope?["chat_id"]}|{scope?["user_id"]}|{c.Str("language_code")}";
    }

    static JsonNode SetCommands(Call c)
    {
        if (c.P["commands"] is not JsonArray { Count: <= 100 } cmds) throw Bad("parameter \"commands\" is required");
        foreach (var cmd in cmds)
        {
            if (cmd?["command"] is not JsonValue cv || !Regex.IsMatch((string)cv!, "^[a-z0-9_]{1,32}$")) throw Bad("BOT_COMMAND_INVALID");
            if (cmd["description"] is not JsonValue dv || ((string)dv!).Length is 0 or > 256) throw Bad("BOT_COMMAND_DESCRIPTION_INVALID");
        }
        c.S.Commands[ScopeKey(c)] = (JsonArray)cmds.DeepClone();
        return True;
    }

    static JsonNode Pin(Call c)
    {
        var m = Target(c, "pin");
        var chat = c.S.EnsureChat(c.ChatId!.Value);
        CheckAccess(c, chat);
        if (StubStore.IsGroup(chat) && !StubStore.HasRight(c.Me(c.ChatId!.Value), "can_pin_messages"))
            throw Bad("not enough rights to manage pinned messages in the chat");
        // A chat keeps one pinned message id here, so a new pin replaces the old one; Telegram
        // keeps several pinned messages in a chat.
        c.S.Pinned[c.ChatId!.Value] = (int)m["message_id"]!;
        return True;
    }

    static JsonNode Unpin(Call c, bool all)
    {
        var chatId = (long)c.Chat()["id"]!;
        // With no message_id, or with the pinned id, the chat is left with nothing pinned; in
        // Telegram, unpinning the latest pin leaves the earlier pinned messages in place.
        if (all || c.Long("message_id") is not long id || c.S.Pinned.GetValueOrDefault(chatId) == id) c.S.Pinned.Remove(chatId);
        return True;
    }

    static JsonNode Leave(Call c)
    {
        var chat = c.Chat();
        if (!StubStore.IsGroup(chat)) throw Bad("chat member status can't be changed in private chats");
        c.S.Members[((long)chat["id"]!, c.BotId)] = StubStore.BuildMember("left", c.Bot, null);
        return True;
    }

    /// <summary>
    /// Only the message's existence is checked, and the reaction is neither validated nor stored,
    /// while Telegram rejects reactions the chat does not allow.
    /// </summary>
    static JsonNode React(Call c)
    {
        Target(c, "react");
        return True;
    }

    static JsonNode CopyOrForward(Call c, bool forward)
    {
        var chat = c.Chat();
        CheckSend(c, chat);
        var from = c.Chat("from_chat_id");
        var src = c.S.GetMessage((long)from["id"]!, c.ReqLong("message_id")) ?? throw Bad($"message to {(forward ? "forward" : "copy")} not found");
        (string Text, JsonArray? Entities)? caption = !forward && c.Str("caption") is { } cap ? Format(c, cap, c.Str("parse_mode"), c.P["caption_entities"]) : null;
        var markup = forward ? null : InlineMarkup(c);
        var m = NewMessage(c, chat);
        foreach (var k in ContentKeys) if (src[k] is { } v) m[k] = v.DeepClone();
        if (forward)
            m["forward_origin"] = src["forward_origin"]?.DeepClone() ?? ((string?)from["type"] == "channel"
                ? new JsonObject { ["type"] = "channel", ["chat"] = StubStore.ChatRef(from), ["message_id"] = src["message_id"]!.DeepClone(), ["date"] = src["date"]!.DeepClone() }
                : new JsonObject { ["type"] = "user", ["sender_user"] = src["from"]?.DeepClone() ?? c.Bot, ["date"] = src["date"]!.DeepClone() });
        else
        {
            if (caption is { } cp && m["text"] is null) { Set(m, "caption", cp.Text.Length > 0 ? cp.Text : null); Set(m, "caption_entities", cp.Entities); }
            Set(m, "reply_markup", markup);
        }
        var saved = Save(c, m);
        return forward ? saved : new JsonObject { ["message_id"] = saved["message_id"]!.DeepClone() };
    }

    // ------------------------------------------------------------------ HTML parse mode

    static readonly Regex AttrRx = new(@"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))");
    static readonly Regex EntityRx = new(@"\G&(#\d+|#[xX][0-9a-fA-F]+|lt|gt|amp|quot|apos|nbsp);");

    /// <summary>Parses Telegram's HTML subset into plain text + entities; malformed markup answers 400 like Telegram does.</summary>
    static (string Text, JsonArray? Entities) ParseHtml(Call c, string s)
    {
        var sb = new StringBuilder();
        var ents = new List<JsonObject>();
        var stack = new Stack<(string Tag, int Start, JsonObject? Ent)>();
        int i = 0;
        string At() => $"byte offset {Encoding.UTF8.GetByteCount(s.AsSpan(0, i))}";
        while (i < s.Length)
        {
            // Besides numeric entities, &apos; and &nbsp; are decoded here too, while Telegram's
            // HTML mode names only &lt;, &gt;, &amp; and &quot;.
            if (s[i] == '&' && EntityRx.Match(s, i) is { Success: true } em) { sb.Append(WebUtility.HtmlDecode(em.Value)); i += em.Length; continue; }
            if (s[i] != '<') { sb.Append(s[i++]); continue; }
            int end = s.IndexOf('>', i);
            if (end < 0) throw Bad($"can't parse entities: Unclosed start tag at {At()}");
            var tag = s[(i + 1)..end];
            if (tag.StartsWith('/'))
            {
                var name = tag[1..].Trim().ToLowerInvariant();
                if (stack.Count == 0) throw Bad($"can't parse entities: Unexpected end tag at {At()}");
                var (open, start, ent) = stack.Pop();
                if (open != name) throw Bad($"can't parse entities: Unmatched end tag at {At()}, expected \"</{open}>\", found \"</{name}>\"");
                if (ent != null && sb.Length > start) { ent["offset"] = start; ent["length"] = sb.Length - start; ents.Add(ent); }
            }
            else
            {
                var tagName = Regex.Match(tag, @"^[a-zA-Z][\w-]*").Value;
                var name = tagName.ToLowerInvariant();
                var attrs = new Dictionary<string, string>();
                foreach (Match a in AttrRx.Matches(tag[tagName.Length..]))
                    attrs[a.Groups[1].Value.ToLowerInvariant()] = WebUtility.HtmlDecode(a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value);
                var type = name switch
                {
                    "b" or "strong" => "bold", "i" or "em" => "italic", "u" or "ins" => "underline",
                    "s" or "strike" or "del" => "strikethrough", "tg-spoiler" => "spoiler",
                    "span" when attrs.GetValueOrDefault("class") == "tg-spoiler" => "spoiler",
                    "a" => "text_link", "code" => "code", "pre" => "pre", "tg-emoji" => "custom_emoji",
                    "blockquote" => tag.Contains("expandable") ? "expandable_blockquote" : "blockquote",
                    _ => throw Bad($"can't parse entities: Unsupported start tag \"{(name.Length > 0 ? name : tag)}\" at {At()}"),
                };
                JsonObject? ent = new() { ["type"] = type };
                if (name == "a")
                {
                    var href = attrs.GetValueOrDefault("href") ?? "";
                    if (href.StartsWith("tg://user?id=") && long.TryParse(href[13..], out var uid) && c.S.Users.TryGetValue(uid, out var u))
                    { ent["type"] = "text_mention"; ent["user"] = u.DeepClone(); }
                    else if (href.Length > 0) ent["url"] = href;
                    else ent = null;
                }
                if (name == "tg-emoji") ent!["custom_emoji_id"] = attrs.GetValueOrDefault("emoji-id");
                if (name == "code" && stack.TryPeek(out var top) && top.Tag == "pre" && top.Ent != null)
                {
                    if (attrs.GetValueOrDefault("class") is { } cls && cls.StartsWith("language-")) top.Ent["language"] = cls[9..];
                    ent = null;
                }
                stack.Push((name, sb.Length, ent));
            }
            i = end + 1;
        }
        if (stack.Count > 0) throw Bad($"can't parse entities: Can't find end tag corresponding to start tag \"{stack.Peek().Tag}\"");
        var sorted = ents.OrderBy(e => (int)e["offset"]!).ThenByDescending(e => (int)e["length"]!).ToArray<JsonNode?>();
        return (sb.ToString(), sorted.Length > 0 ? new JsonArray(sorted) : null);
    }

    // ------------------------------------------------------------------ tester endpoints

    static JsonNode PostUpdate(StubStore s, JsonObject u)
    {
        u.Remove("update_id");
        var type = StubStore.UpdateType(u);
        switch (type)
        {
            case "message" or "edited_message" or "channel_post" or "edited_channel_post" or "business_message":
                var msg = Obj(u[type]);
                var edited = type.StartsWith("edited");
                if (edited && msg["chat"]?["id"] is { } cid && msg["message_id"] is { } mid && s.GetMessage((long)cid, (long)mid) is { } old)
                {
                    var merged = (JsonObject)old.DeepClone();
                    foreach (var (k, v) in msg) merged[k] = v?.DeepClone();
                    u[type] = msg = merged;
                }
                s.StoreIncoming(msg, edited);
                break;
            case "callback_query":
                var q = Obj(u[type]);
                if (q["from"] is JsonObject from) s.RememberUser(from);
                long? chatId = null; int? messageId = null;
                if (q["message"] is JsonObject qm && qm["chat"]?["id"] is { } qc && qm["message_id"] is { } qmid)
                {
                    chatId = (long)qc; messageId = (int)qmid;
                    if (s.GetMessage(chatId.Value, messageId.Value) is { } stored) q["message"] = stored.DeepClone();
                    else qm["date"] ??= StubStore.Now;
                }
                if (q["id"] is null) q["id"] = s.NewQueryId(false, chatId, messageId);
                else s.Queries[(string)q["id"]!] = new StubStore.Query { ChatId = chatId, MessageId = messageId };
                q["chat_instance"] ??= $"{chatId ?? 0}";
                break;
            case "inline_query":
                var iq = Obj(u[type]);
                if (iq["from"] is JsonObject ifrom) s.RememberUser(ifrom);
                if (iq["id"] is null) iq["id"] = s.NewQueryId(true, null, null);
                else s.Queries[(string)iq["id"]!] = new StubStore.Query { Inline = true };
                iq["query"] ??= ""; iq["offset"] ??= "";
                break;
            case "my_chat_member" or "chat_member":
                var cm = Obj(u[type]);
                var chat = s.RememberChat(Obj(cm["chat"]));
                var chatKey = (long)chat["id"]!;
                if (cm["from"] is JsonObject cfrom) s.RememberUser(cfrom);
                cm["date"] ??= StubStore.Now;
                var member = Obj(cm["new_chat_member"]);
                var user = s.RememberUser(Obj(member["user"]));
                var userId = (long)user["id"]!;
                var isBot = type == "my_chat_member";
                cm["old_chat_member"] ??= s.MemberOf(chatKey, userId, isBot ? userId : 0)?.DeepClone() ?? StubStore.BuildMember("left", user, null);
                s.Members[(chatKey, userId)] = (JsonObject)member.DeepClone();
                if (isBot && (string?)chat["type"] == "private")
                {   // the user blocked / restarted the bot
                    if ((string?)member["status"] == "kicked") s.Blocked[chatKey] = "Forbidden: bot was blocked by the user";
                    else s.Blocked.Remove(chatKey);
                }
                break;
        }
        return s.Enqueue(u);
    }

    static JsonNode SetMember(StubStore s, JsonObject b)
    {
        var userId = (long?)Field(b, "userId") ?? throw new ArgumentException("userId is required");
        if (!s.Users.TryGetValue(userId, out var user))
            user = s.RememberUser(new JsonObject { ["id"] = userId });
        foreach (var (field, key) in new[] { ("firstName", "first_name"), ("lastName", "last_name"), ("username", "username"), ("isBot", "is_bot"), ("languageCode", "language_code") })
            if (Field(b, field) is { } v) user[key] = v.DeepClone();
        if ((bool?)Field(b, "hasAvatar") is bool avatar) { if (avatar) s.Avatars.Add(userId); else s.Avatars.Remove(userId); }
        if (Field(b, "chatId") is not { } chatNode) return user;
        var chatId = (long)chatNode;
        s.EnsureChat(chatId);
        var status = (string?)Field(b, "status") ?? "member";
        if (status is not ("creator" or "administrator" or "member" or "restricted" or "left" or "kicked"))
            throw new ArgumentException($"unknown status '{status}'");
        var extra = new JsonObject();
        foreach (var (k, v) in b)
        {
            var key = Snake(k);
            if (key.StartsWith("can_") || key is "is_anonymous" or "custom_title" or "tag" or "until_date" or "is_member") extra[key] = v?.DeepClone();
        }
        return s.Members[(chatId, userId)] = StubStore.BuildMember(status, user, extra);
    }

    static JsonNode SetFailure(StubStore s, JsonObject b)
    {
        var method = ((string?)Field(b, "method") ?? throw new ArgumentException("method is required")).ToLowerInvariant();
        if ((int?)Field(b, "delayMs") is int delay) { if (delay > 0) s.DelaysMs[method] = delay; else s.DelaysMs.Remove(method); }
        if ((int?)Field(b, "errorCode") is int code)
        {
            var count = (int?)Field(b, "count") ?? 1;
            var retryAfter = (int?)Field(b, "retryAfter");
            var description = (string?)Field(b, "description") ?? code switch
            {
                400 => "Bad Request: stub failure", 401 => "Unauthorized", 403 => "Forbidden: bot was blocked by the user",
                404 => "Not Found", 409 => "Conflict: terminated by other getUpdates request; make sure that only one bot instance is running",
                429 => $"Too Many Requests: retry after {retryAfter ?? 1}", 502 => "Bad Gateway", _ => "Internal Server Error",
            };
            if (code > 0 && count > 0) s.Failures[method] = new StubStore.Failure { Code = code, Description = description, Count = count, RetryAfter = retryAfter };
            else s.Failures.Remove(method);
        }
        var f = s.Failures.GetValueOrDefault(method);
        return new JsonObject
        {
            ["method"] = method, ["errorCode"] = f?.Code, ["description"] = f?.Description, ["count"] = f?.Count ?? 0,
            ["retryAfter"] = f?.RetryAfter, ["delayMs"] = s.DelaysMs.GetValueOrDefault(method),
        };
    }

    // ------------------------------------------------------------------ FCM and files

    static JsonObject FcmError(int code, string status, string message, string? errorCode) => new()
    {
        ["error"] = new JsonObject
        {
            ["code"] = code, ["message"] = message, ["status"] = status,
            ["details"] = errorCode == null ? new JsonArray() : new JsonArray(new JsonObject
            {
                ["@type"] = "type.googleapis.com/google.firebase.fcm.v1.FcmError", ["errorCode"] = errorCode,
            }),
        },
    };

    static async Task Fcm(HttpContext ctx, StubStore s, string project)
    {
        JsonNode? body;
        try { body = await ReadJson(ctx.Request); }
        catch (JsonException e) { await Write(ctx, 400, FcmError(400, "INVALID_ARGUMENT", "Invalid JSON payload received. " + e.Message, null)); return; }
        int status; JsonObject answer = new();
        lock (s.Sync)
        {
            // A message object with no token, topic or condition still gets 200 in this stub,
            // whereas FCM rejects a message without a target as INVALID_ARGUMENT.
            var token = body?["message"]?["token"] is JsonValue tv && tv.GetValueKind() == JsonValueKind.String ? (string?)tv : null;
            if (s.TakeFailure("fcm") is { } f)
            {
                status = f.Code;
                var st = f.Code switch { 401 => "UNAUTHENTICATED", 403 => "PERMISSION_DENIED", 404 => "NOT_FOUND", 429 => "RESOURCE_EXHAUSTED", 503 => "UNAVAILABLE", 500 => "INTERNAL", _ => "INVALID_ARGUMENT" };
                answer = FcmError(f.Code, st, f.Description, st == "NOT_FOUND" ? "UNREGISTERED" : st == "RESOURCE_EXHAUSTED" ? "QUOTA_EXCEEDED" : st);
            }
            else if (body?["message"] is not JsonObject)
            { status = 400; answer = FcmError(400, "INVALID_ARGUMENT", "Request contains an invalid argument.", "INVALID_ARGUMENT"); }
            else if (token != null && s.InvalidFcmTokens.Contains(token))
            { status = 404; answer = FcmError(404, "NOT_FOUND", "Requested entity was not found.", "UNREGISTERED"); }
            else status = 200;
            // The Authorization header is only passed to the push log that /test/fcm returns and
            // is never checked, unlike FCM, which answers 401 UNAUTHENTICATED without a valid
            // OAuth 2 access token.
            var push = s.AddPush(project, token, status, body, ctx.Request.Headers.Authorization.ToString());
            if (status == 200) answer = new JsonObject { ["name"] = push["name"]!.DeepClone() };
        }
        await Write(ctx, status, answer);
    }

    static async Task ServeFile(HttpContext ctx, StubStore s, string path)
    {
        JsonObject? file;
        lock (s.Sync) file = s.Files.Values.FirstOrDefault(f => (string?)f["file_path"] == path)?.DeepClone().AsObject();
        if (file == null) { await WriteError(ctx, new ApiException(404, "Not Found: file not found")); return; }
        var png = Png(Math.Clamp((int?)file["width"] ?? 64, 1, 320), Math.Clamp((int?)file["height"] ?? 64, 1, 320), (uint)path.GetHashCode());
        ctx.Response.ContentType = "image/png";
        ctx.Response.ContentLength = png.Length;
        await ctx.Response.Body.WriteAsync(png);
    }

    /// <summary>A valid RGB PNG: a solid colour (from <paramref name="seed"/>) with a lighter disc in the middle.</summary>
    static byte[] Png(int w, int h, uint seed)
    {
        var raw = new byte[(w * 3 + 1) * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double dx = x - w / 2.0, dy = y - h / 2.0;
                var inDisc = dx * dx + dy * dy < Math.Min(w, h) * Math.Min(w, h) / 9.0;
                for (int ch = 0; ch < 3; ch++)
                {
                    var v = (byte)(64 + (seed >> (ch * 8)) % 128);
                    raw[y * (w * 3 + 1) + 1 + x * 3 + ch] = inDisc ? (byte)(v + 96) : v;
                }
            }
        using var ms = new MemoryStream();
        ms.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, w);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
        header[8] = 8; header[9] = 2; // 8-bit RGB
        PngChunk(ms, "IHDR", header);
        using (var z = new MemoryStream())
        {
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) zs.Write(raw);
            PngChunk(ms, "IDAT", z.ToArray());
        }
        PngChunk(ms, "IEND", []);
        return ms.ToArray();
    }

    static void PngChunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[data.Length + 12];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
        Encoding.ASCII.GetBytes(type, buf.AsSpan(4));
        data.CopyTo(buf, 8);
        uint crc = 0xFFFFFFFF;
        foreach (var b in buf.AsSpan(4, data.Length + 4))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(data.Length + 8), ~crc);
        s.Write(buf);
    }
}
