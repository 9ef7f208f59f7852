/*
 * Keeps one chat account's local desktop data in a SQLite file: drafts, unsent messages, options,
 * contact aliases, named preferences and muted chats. The constructor creates the file, tables and
 * any missing columns. After that, every public method opens its own short-lived connection
 * through Open, runs one statement and disposes it, so no connection is shared between calls.
 * Every row is keyed by accountKey, so several accounts or servers can share one database without
 * seeing each other's rows. Message formatting spans are stored as JSON text, and an empty string
 * means no formatting.
 */
using System.Text.Json;
using System.Data.Common;
using Microsoft.Data.Sqlite;
namespace BelvaRen;

sealed class LocalStore
{
    /// <summary>
    /// accountKey joins the origin's scheme, host and port (path and query dropped) with "|" and
    /// the account name. Every query filters on it, so the same account name on two servers gets
    /// separate rows.
    /// </summary>
    readonly string connectionString, accountKey;
    public string Folder { get; }

    public LocalStore(Uri origin, string account, string? folder = null)
    {
        accountKey = origin.GetLeftPart(UriPartial.Authority) + "|" + account;
        // With no folder given, the store goes in a BelvaRen directory under the per-user local
        // application data folder.
        folder ??= Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "BelvaRen");
        Folder = folder;
        Directory.CreateDirectory(folder);
        // DefaultTimeout is the command timeout in seconds, so a statement blocked by another
        // connection fails after about 2 seconds instead of waiting.
        connectionString = new SqliteConnectionStringBuilder
            { DataSource = Path.Combine(folder, "chat.sqlite"), DefaultTimeout = 2 }.ToString();
        using var db = Open();
        using var c = db.CreateCommand();
        // The tables are created idempotently. WAL journal mode is a persistent database setting,
        // so running it on every construction is harmless.
        c.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS drafts (
                account TEXT NOT NULL, chat TEXT NOT NULL, body TEXT NOT NULL, reply INTEGER NOT NULL,
                PRIMARY KEY(account, chat)
            );
            CREATE TABLE IF NOT EXISTS pending (
                account TEXT NOT NULL, chat TEXT NOT NULL, client TEXT NOT NULL, body TEXT NOT NULL,
                reply INTEGER NOT NULL, visible_from INTEGER NOT NULL, PRIMARY KEY(account, chat)
            );
            CREATE TABLE IF NOT EXISTS desktop_options (
                account TEXT PRIMARY KEY, alerts INTEGER NOT NULL, alert_text INTEGER NOT NULL,
                enter_sends INTEGER NOT NULL, first_show_contacts INTEGER NOT NULL, list_previews INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS contact_aliases (
                account TEXT NOT NULL, person TEXT NOT NULL, alias TEXT NOT NULL, PRIMARY KEY(account, person)
            );
            CREATE TABLE IF NOT EXISTS desktop_event_preferences (
                account TEXT NOT NULL, name TEXT NOT NULL, value TEXT NOT NULL, PRIMARY KEY(account,name)
            );
            CREATE TABLE IF NOT EXISTS muted_chats (
                account TEXT NOT NULL, chat TEXT NOT NULL, PRIMARY KEY(account, chat)
            );
            """;
        c.ExecuteNonQuery();
        // Columns missing from an existing database are added inside one transaction, so a failure
        // part-way commits none of them. The table and column names spliced into the SQL come only
        // from the fixed lists below, never from callers.
        using var transaction = db.BeginTransaction();
        c.Transaction = transaction;
        c.CommandText = "SELECT COUNT(*) FROM pragma_table_info('pending') WHERE name='attachment'";
        if ((long)c.ExecuteScalar()! == 0)
        {
            // The NOT NULL DEFAULT '' gives existing rows an empty value, which ReadPending and
            // ReadFormat treat as absent.
            c.CommandText = "ALTER TABLE pending ADD COLUMN attachment TEXT NOT NULL DEFAULT ''";
            c.ExecuteNonQuery();
        }
        c.CommandText = "SELECT COUNT(*) FROM pragma_table_info('pending') WHERE name='attachment_ids'";
        if ((long)c.ExecuteScalar()! == 0)
        {
            c.CommandText = "ALTER TABLE pending ADD COLUMN attachment_ids TEXT NOT NULL DEFAULT ''";
            c.ExecuteNonQuery();
        }
        foreach (var tableName in new[] { "drafts", "pending" })
        {
            c.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{tableName}') WHERE name='format_v1'";
            if ((long)c.ExecuteScalar()! == 0)
            {
                c.CommandText = $"ALTER TABLE {tableName} ADD COLUMN format_v1 TEXT NOT NULL DEFAULT ''";
                c.ExecuteNonQuery();
            }
        }
        // Each default here matches the value ReadOptions falls back to when an account has no
        // row. A row that predates a column therefore reads the same as a missing row. For
        // example, birthday_days reads 3 and birthday_hours reads 6.
        foreach (var (column, enabled) in new[]
        {
            ("message_sounds", 1), ("blink_tray", 1), ("flash_taskbar", 1), ("attachment_alerts", 1),
            ("online_alerts", 0), ("status_alerts", 0), ("incoming_sounds", 1), ("outgoing_sounds", 1),
            ("typing_signals", 1), ("buzz_alerts", 1), ("buzz_sounds", 1), ("buzz_shake", 1),
            ("birthday_alerts", 1), ("birthday_days", 3), ("birthday_repeat", 0),
            ("birthday_hours", 6), ("birthday_each_login", 0)
        })
        {
            c.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('desktop_options') WHERE name='{column}'";
            if ((long)c.ExecuteScalar()! == 0)
            {
                c.CommandText = $"ALTER TABLE desktop_options ADD COLUMN {column} INTEGER NOT NULL DEFAULT {enabled}";
                c.ExecuteNonQuery();
            }
        }
        transaction.Commit();
    }

    SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        // If Open throws, the connection is disposed before the exception is rethrown, so no
        // half-built connection is left behind.
        try { db.Open(); return db; } catch { db.Dispose(); throw; }
    }

    /// <summary>
    /// Binds both the account key and $chat. Preference methods reuse $chat to carry the preference
    /// name rather than a chat id.
    /// </summary>
    SqliteCommand Command(SqliteConnection db, string sql, string chat)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$account", accountKey);
        command.Parameters.AddWithValue("$chat", chat);
        return command;
    }

    /// <summary>
    /// Returns null when the account has no stored value for this name.
    /// </summary>
    public string? ReadPreference(string name)
    {
        using var db = Open();
        using var c = Command(db,
            "SELECT value FROM desktop_event_preferences WHERE account=$account AND name=$chat", name);
        return c.ExecuteScalar() as string;
    }

    public void WritePreference(string name, string value)
    {
        using var db = Open();
        using var c = Command(db, """
            INSERT INTO desktop_event_preferences(account,name,value) VALUES($account,$chat,$value)
            ON CONFLICT(account,name) DO UPDATE SET value=excluded.value
            """, name);
        c.Parameters.AddWithValue("$value", value);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads by column position, so the SELECT order must match the DesktopOptions constructor's
    /// parameter order. Columns 17 and 19 are the integer day and hour counts, and all the others
    /// are booleans. first_show_contacts is stored but not read here.
    /// </summary>
    public DesktopOptions ReadOptions()
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = """
            SELECT alerts, alert_text, enter_sends, list_previews, message_sounds, blink_tray, flash_taskbar,
                attachment_alerts, online_alerts, status_alerts, incoming_sounds, outgoing_sounds, typing_signals,
                buzz_alerts, buzz_sounds, buzz_shake, birthday_alerts, birthday_days, birthday_repeat,
                birthday_hours, birthday_each_login
            FROM desktop_options WHERE account=$account
            """;
        c.Parameters.AddWithValue("$account", accountKey);
        using var r = c.ExecuteReader();
        return r.Read()
            ? new DesktopOptions(
                r.GetBoolean(0), r.GetBoolean(1), r.GetBoolean(2), r.GetBoolean(3), r.GetBoolean(4), r.GetBoolean(5),
                r.GetBoolean(6), r.GetBoolean(7), r.GetBoolean(8), r.GetBoolean(9), r.GetBoolean(10), r.GetBoolean(11),
                r.GetBoolean(12), r.GetBoolean(13), r.GetBoolean(14), r.GetBoolean(15), r.GetBoolean(16),
                r.GetInt32(17), r.GetBoolean(18), r.GetInt32(19), r.GetBoolean(20))
            : new DesktopOptions(true, true, true, true, true, true, true, true, false, false, true, true,
                true, true, true, true, true, 3, false, 6, false);
    }

    public void SaveOptions(DesktopOptions options)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // first_show_contacts is written as 1 only when the row is first inserted. The update
        // branch leaves it untouched, so saving options never resets it.
        c.CommandText = """
            INSERT INTO desktop_options(account,alerts,alert_text,enter_sends,first_show_contacts,list_previews,
                message_sounds,blink_tray,flash_taskbar,attachment_alerts,online_alerts,status_alerts,incoming_sounds,
                outgoing_sounds,typing_signals,buzz_alerts,buzz_sounds,buzz_shake,
                birthday_alerts,birthday_days,birthday_repeat,birthday_hours,birthday_each_login)
                VALUES($account,$alerts,$text,$enter,1,$previews,$sounds,$blink,$flash,$attachments,$online,$status,
                    $incoming,$outgoing,$typing,$buzz,$ring,$shake,
                    $birthdays,$days,$repeat,$hours,$login)
            ON CONFLICT(account) DO UPDATE SET alerts=excluded.alerts, alert_text=excluded.alert_text,
                enter_sends=excluded.enter_sends, list_previews=excluded.list_previews, message_sounds=excluded.message_sounds,
                blink_tray=excluded.blink_tray, flash_taskbar=excluded.flash_taskbar,
                attachment_alerts=excluded.attachment_alerts, online_alerts=excluded.online_alerts,
                status_alerts=excluded.status_alerts, incoming_sounds=excluded.incoming_sounds,
                outgoing_sounds=excluded.outgoing_sounds, typing_signals=excluded.typing_signals,
                buzz_alerts=excluded.buzz_alerts, buzz_sounds=excluded.buzz_sounds, buzz_shake=excluded.buzz_shake,
                birthday_alerts=excluded.birthday_alerts, birthday_days=excluded.birthday_days,
                birthday_repeat=excluded.birthday_repeat, birthday_hours=excluded.birthday_hours,
                birthday_each_login=excluded.birthday_each_login
            """;
        // Booleans are bound directly and Microsoft.Data.Sqlite stores them as the integers 0 and
        // 1, which GetBoolean reads back in ReadOptions.
        c.Parameters.AddWithValue("$account", accountKey);
        c.Parameters.AddWithValue("$alerts", options.Alerts);
        c.Parameters.AddWithValue("$text", options.AlertText);
        c.Parameters.AddWithValue("$enter", options.EnterSends);
        c.Parameters.AddWithValue("$previews", options.ListPreviews);
        c.Parameters.AddWithValue("$sounds", options.MessageSounds);
        c.Parameters.AddWithValue("$blink", options.BlinkTray);
        c.Parameters.AddWithValue("$flash", options.FlashTaskbar);
        c.Parameters.AddWithValue("$attachments", options.AttachmentAlerts);
        c.Parameters.AddWithValue("$online", options.OnlineAlerts);
        c.Parameters.AddWithValue("$status", options.StatusAlerts);
        c.Parameters.AddWithValue("$incoming", options.IncomingSounds);
        c.Parameters.AddWithValue("$outgoing", options.OutgoingSounds);
        c.Parameters.AddWithValue("$typing", options.TypingSignals);
        c.Parameters.AddWithValue("$buzz", options.BuzzAlerts);
        c.Parameters.AddWithValue("$ring", options.BuzzSounds);
        c.Parameters.AddWithValue("$shake", options.BuzzShake);
        c.Parameters.AddWithValue("$birthdays", options.BirthdayAlerts);
        c.Parameters.AddWithValue("$days", options.BirthdayDays);
        c.Parameters.AddWithValue("$repeat", options.BirthdayRepeat);
        c.Parameters.AddWithValue("$hours", options.BirthdayHours);
        c.Parameters.AddWithValue("$login", options.BirthdayEachLogin);
        c.ExecuteNonQuery();
    }

    public Dictionary<string, string> ContactAliases()
    {
        using var db = Open(); using var c = db.CreateCommand();
        c.CommandText = "SELECT person,alias FROM contact_aliases WHERE account=$account";
        c.Parameters.AddWithValue("$account", accountKey);
        using var r = c.ExecuteReader();
        // Add cannot hit a duplicate key here: the (account, person) primary key allows only one
        // alias per person per account.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        while (r.Read()) values.Add(r.GetString(0), r.GetString(1));
        return values;
    }

    public void SetAlias(string person, string alias)
    {
        using var db = Open(); using var c = db.CreateCommand();
        // An empty alias deletes the entry instead of storing "". The $alias parameter is bound
        // only for the insert, where it is used. The insert lists no columns, so it relies on the
        // table's column order: account, person, alias.
        c.CommandText = alias.Length == 0
            ? "DELETE FROM contact_aliases WHERE account=$account AND person=$person"
            : """
              INSERT INTO contact_aliases VALUES($account,$person,$alias)
              ON CONFLICT(account,person) DO UPDATE SET alias=excluded.alias
              """;
        c.Parameters.AddWithValue("$account", accountKey);
        c.Parameters.AddWithValue("$person", person);
        if (alias.Length > 0) c.Parameters.AddWithValue("$alias", alias);
        c.ExecuteNonQuery();
    }

    public bool IsMuted(string chat)
    {
        using var db = Open();
        using var c = Command(db, "SELECT 1 FROM muted_chats WHERE account=$account AND chat=$chat", chat);
        // SELECT 1 yields a non-null scalar only when a matching row exists.
        return c.ExecuteScalar() is not null;
    }

    public void SetMuted(string chat, bool muted)
    {
        using var db = Open();
        using var c = Command(db,
            muted
                ? "INSERT OR IGNORE INTO muted_chats VALUES($account,$chat)"
                : "DELETE FROM muted_chats WHERE account=$account AND chat=$chat",
            chat);
        c.ExecuteNonQuery();
    }

    public Draft ReadDraft(string chat)
    {
        using var db = Open();
        using var c = Command(db,
            "SELECT body,reply,format_v1 FROM drafts WHERE account=$account AND chat=$chat", chat);
        using var r = c.ExecuteReader();
        return r.Read()
            ? new Draft(r.GetString(0), r.GetInt64(1), ReadFormat(r.GetString(2)))
            : new Draft("", 0, null);
    }

    public void SaveDraft(string chat, Draft draft)
    {
        using var db = Open();
        using var c = Command(db, """
            INSERT INTO drafts(account,chat,body,reply,format_v1) VALUES($account,$chat,$body,$reply,$format)
            ON CONFLICT(account,chat) DO UPDATE SET body=excluded.body,reply=excluded.reply,format_v1=excluded.format_v1
            """, chat);
        c.Parameters.AddWithValue("$body", draft.Body);
        c.Parameters.AddWithValue("$reply", draft.ReplyTo);
        c.Parameters.AddWithValue("$format", SerializeFormat(draft.FormatV1));
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the chat has no unsent message. Attachment ids come from the JSON
    /// attachment_ids column when it is non-empty. Otherwise the single id in the attachment column
    /// is used, and otherwise the list is empty. For example, attachment_ids '' with attachment
    /// 'x1' gives ["x1"]. A stored JSON null also gives an empty array.
    /// </summary>
    public Pending? ReadPending(string chat)
    {
        using var db = Open();
        using var c = Command(db,
            "SELECT client,body,reply,visible_from,attachment,format_v1,attachment_ids FROM pending WHERE account=$account AND chat=$chat", chat);
        using var r = c.ExecuteReader();
        if (!r.Read()) return null;
        var legacy = r.GetString(4);
        var encoded = r.GetString(6);
        var ids = encoded.Length > 0
            ? JsonSerializer.Deserialize<string[]>(encoded) ?? []
            : legacy.Length > 0 ? [legacy] : [];
        return new Pending(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3), ids,
            ReadFormat(r.GetString(5)));
    }

    public void SavePending(string chat, Pending pending)
    {
        using var db = Open();
        // This is a plain INSERT with no conflict clause. While a chat already has a pending row,
        // the (account, chat) primary key makes a second save throw, until ClearPending removes
        // the first row.
        using var c = Command(db, """
            INSERT INTO pending(account,chat,client,body,reply,visible_from,attachment,format_v1,attachment_ids) VALUES($account,$chat,$client,$body,$reply,$visible,$file,$format,$ids)
            """, chat);
        c.Parameters.AddWithValue("$client", pending.ClientId);
        c.Parameters.AddWithValue("$body", pending.Body);
        c.Parameters.AddWithValue("$reply", pending.ReplyTo);
        c.Parameters.AddWithValue("$visible", pending.VisibleFrom);
        // The attachment column holds the id only when there is exactly one. With zero or several
        // ids it is "", and ReadPending then relies on the JSON list.
        c.Parameters.AddWithValue("$file", pending.AttachmentIds is [var one] ? one : "");
        c.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(pending.AttachmentIds));
        c.Parameters.AddWithValue("$format", SerializeFormat(pending.FormatV1));
        c.ExecuteNonQuery();
    }
    static string SerializeFormat(FormatSpan[]? spans) =>
        spans is null ? "" : JsonSerializer.Serialize(spans, MessageFormat.Json);

    static FormatSpan[]? ReadFormat(string json)
    {
        if (json.Length == 0) return null;
        // Malformed format JSON reads as no formatting instead of throwing, so a bad row cannot
        // block loading a draft or pending message.
        try { return JsonSerializer.Deserialize<FormatSpan[]>(json, MessageFormat.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Deletes only when the client id also matches. A pending row saved later for the same chat
    /// under another client id is kept.
    /// </summary>
    public void ClearPending(string chat, string clientId)
    {
        using var db = Open();
        using var c = Command(db,
            "DELETE FROM pending WHERE account=$account AND chat=$chat AND client=$client", chat);
        c.Parameters.AddWithValue("$client", clientId);
        c.ExecuteNonQuery();
    }

}
