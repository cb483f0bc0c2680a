/*
 * Posts game-event announcements to Discord webhooks from the server. WebhookRules creates a
 * config file the first time it is needed. The file holds a URL and a sender name for each of six
 * categories, and a text template for each message key; the file is reloaded whenever its write
 * time changes. WebhookEvents.Announce looks up a key's template and category, cleans and formats
 * the arguments, and passes the text to WebhookDiscord.Send. Send builds the JSON body and adds it
 * to a bounded queue. A single background task drains that queue, making up to three POST attempts
 * per message. Stop refuses new messages, waits briefly for the queue to drain, then cancels
 * in-flight work and drops what is left.
 */
using UnityEngine;

namespace ReignOfKings
{
    internal static class WebhookRules
    {
        /// <summary>
        /// Stays null until a load completes, so a non-null value means every entry below is bound.
        /// </summary>
        private static BepInEx.Configuration.ConfigFile _config;
        /// <summary>
        /// Last write time seen for the file, compared on each call to detect outside edits.
        /// </summary>
        private static System.DateTime _stamp;

        /// <summary>
        /// Enabled reads this entry's Value directly, so it throws while the entry is still null.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> CE_Enabled = null;
        /// <summary>
        /// Keyed by category name ("Reign", "Duel", ...), as are Titles; Messages is keyed by
        /// message key and names the category whose link and title the message uses.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, BepInEx.Configuration.ConfigEntry<string>> Links =
            new System.Collections.Generic.Dictionary<string, BepInEx.Configuration.ConfigEntry<string>>();
        internal static readonly System.Collections.Generic.Dictionary<string, BepInEx.Configuration.ConfigEntry<string>> Titles =
            new System.Collections.Generic.Dictionary<string, BepInEx.Configuration.ConfigEntry<string>>();
        internal static readonly System.Collections.Generic.Dictionary<string, (string Category, BepInEx.Configuration.ConfigEntry<string> Text)> Messages =
            new System.Collections.Generic.Dictionary<string, (string, BepInEx.Configuration.ConfigEntry<string>)>();

        internal static bool Enabled { get { return CE_Enabled.Value; } }
        /// <summary>
        /// Resolves to DataFolder/DiscordWebhooks/webhooks.cfg.
        /// </summary>
        internal static string FilePath { get { return System.IO.Path.Combine(RoKPaths.DataFolder, "DiscordWebhooks", "webhooks.cfg"); } }

        /// <summary>
        /// Returns false off the server or when any step throws; the exception is logged by type
        /// name only. The first call binds everything, a later call rewrites a deleted file, and
        /// otherwise the file is reloaded if its write time changed.
        /// </summary>
        internal static bool EnsureLoaded()
        {
            if (!RoKNet.IsServer) return false;

            try
            {
                if (_config == null)
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                    // Constructed with saveOnInit false and SaveOnConfigSet off so the many Bind
                    // calls do not each write the file; the single Save below does it.
                    var config = new BepInEx.Configuration.ConfigFile(FilePath, false) { SaveOnConfigSet = false };

                    // Binds one template in the "Webhook Messages" section as "<name> Webhook
                    // Message", with the placeholder list as its description. A repeated key
                    // replaces the earlier entry.
                    void Bind(string key, string name, string category, string text, string placeholders)
                    {
                        Messages[key] = (category, config.Bind("Webhook Messages", name + " Webhook Message",
                            text, "Placeholders: " + placeholders));
                    }

                    // _config is assigned only at the end, so a build that threw partway leaves
                    // these filled but _config null; clearing lets the retry start from empty.
                    Links.Clear();
                    Titles.Clear();
                    Messages.Clear();

                    // Every category passed to Bind below must appear in this list, because
                    // Announce indexes Links and Titles by category without a lookup check.
                    foreach (var category in new[] { "Reign", "Duel", "Revolt", "Treasury", "Decrees", "TreasureHunt" })
                    {
                        Links[category] = config.Bind("Webhook Links", category + " Webhook Link", "",
                            "Discord webhook URL. Empty disables this category. Server only.");
                        Titles[category] = config.Bind("Webhook Titles", category + " Webhook Title", "Reign of Kings - " + category,
                            "Name displayed as the sender on Discord.");
                    }

                    // The {n} placeholders are filled by position from Announce's arguments, so
                    // the order in the description must match the order the caller passes them.
                    Bind("$rok_msg_new_king", "Coronation", "Reign", "**{0}** is the new king!", "{0}=King");
                    Bind("$rok_msg_new_king_guild", "CoronationGuild", "Reign", "**{0}** of **{1}** is the new king!", "{0}=King {1}=Guild");
                    Bind("$rok_dethrone_absence", "DethronedAbsence", "Reign", "King **{0}** was dethroned for absence.", "{0}=King");
                    Bind("$rok_dethrone_maxreign", "ReignEnded", "Reign", "The reign of King **{0}** has ended.", "{0}=King");
                    Bind("$rok_dethrone_leftarea", "DethronedAbandonment", "Reign", "King **{0}** abandoned the royal lands and lost the throne.", "{0}=King");
                    Bind("$rok_dethrone_usurped", "DethronedUsurped", "Reign", "King **{0}** was usurped.", "{0}=King");
                    Bind("$rok_dethrone_death", "DethronedDeath", "Reign", "King **{0}** died and lost the throne.", "{0}=King");
                    Bind("$rok_dethrone_abdicate", "Abdication", "Reign", "King **{0}** abdicated the throne.", "{0}=King");
                    Bind("$rok_dethrone_admin", "DethronedAdmin", "Reign", "King **{0}** was removed by an administrator.", "{0}=King");
                    Bind("$rok_dethrone_bankrupt", "DethronedBankruptcy", "Reign", "King **{0}** lost the throne because the treasury could not pay the upkeep.", "{0}=King");
                    Bind("$rok_dethrone_walkover", "DethronedWalkover", "Reign", "King **{0}** lost the throne by walkover.", "{0}=King");
                    Bind("$rok_dethrone_duel", "DethronedDuel", "Reign", "King **{0}** lost the throne in a duel.", "{0}=King");
                    Bind("$rok_dethrone_revolt", "DethronedRevolt", "Reign", "King **{0}** lost the throne to a revolt.", "{0}=King");
                    Bind("$rok_msg_duel_challenge", "DuelChallenge", "Duel", "**{0}** challenged King **{1}**. Both have **{2} seconds** to enter the royal lands.", "{0}=Challenger {1}=King {2}=EntrySeconds");
                    Bind("$rok_msg_duel_start", "DuelStarted", "Duel", "The duel begins: King **{0}** vs **{1}**! Duration: **{2} minutes**.", "{0}=King {1}=Challenger {2}=Minutes");
                    Bind("$rok_msg_duel_king_wins", "DuelKingWon", "Duel", "King **{0}** defeated **{1}** and keeps the throne!", "{0}=King {1}=Challenger");
                    Bind("$rok_msg_duel_timeout", "DuelTimedOut", "Duel", "The duel timed out. King **{0}** keeps the throne against **{1}**.", "{0}=King {1}=Challenger");
                    Bind("$rok_msg_duel_challenger_wins", "DuelChallengerWon", "Duel", "**{0}** defeated King **{1}**! The throne is vacant.", "{0}=Challenger {1}=King");
                    Bind("$rok_msg_duel_walkover", "DuelWalkover", "Duel", "King **{0}** did not answer the challenge of **{1}**.", "{0}=King {1}=Challenger");
                    Bind("$rok_msg_duel_cancelled", "DuelCancelled", "Duel", "The duel of **{0}** was cancelled.", "{0}=Challenger");
                    Bind("$rok_msg_duel_challenger_absent", "DuelChallengerAbsent", "Duel", "**{1}** did not enter the royal lands in time. King **{0}** keeps the throne.", "{0}=King {1}=Challenger");
                    Bind("$rok_msg_duel_challenger_fled", "DuelChallengerFled", "Duel", "**{1}** fled the duel. King **{0}** keeps the throne.", "{0}=King {1}=Challenger");
                    Bind("$rok_msg_revolt_start", "RevoltStarted", "Revolt", "**{0}** started a revolt against King **{1}**!", "{0}=Initiator {1}=King");
                    Bind("$rok_msg_revolt_success", "RevoltSucceeded", "Revolt", "The revolt succeeded! King **{0}** was overthrown.", "{0}=King");
                    Bind("$rok_msg_revolt_failed", "RevoltFailed", "Revolt", "The revolt against King **{0}** failed.", "{0}=King");
                    Bind("$rok_msg_tax_changed", "TaxChanged", "Treasury", "King **{0}** set the tax to **{1}%**.", "{0}=King {1}=TaxPercent");
                    Bind("$rok_webhook_bonus", "BlessingGranted", "Treasury", "King **{0}** granted **{1}** for **{2} minutes**!", "{0}=King {1}=BlessingId {2}=Minutes");
                    Bind("$rok_msg_decree_drop", "DropBonusStarted", "Decrees", "King **{0}** decreed **{2}** for **{1} minutes**!", "{0}=King {1}=Minutes {2}=Decree");
                    Bind("$rok_msg_decree_drop_end", "DropBonusEnded", "Decrees", "The resource bonus has ended.", "None");
                    Bind("$rok_msg_decree_peace", "PeaceStarted", "Decrees", "King **{0}** decreed **{2}** for **{1} minutes**. PvP is forbidden.", "{0}=King {1}=Minutes {2}=Decree");
                    Bind("$rok_msg_decree_peace_end", "PeaceEnded", "Decrees", "The King's Peace has ended. PvP is allowed again.", "None");
                    Bind("$rok_msg_decree_harvest", "HarvestStarted", "Decrees", "King **{0}** decreed **{2}** for **{1} minutes**!", "{0}=King {1}=Minutes {2}=Decree");
                    Bind("$rok_msg_decree_harvest_end", "HarvestEnded", "Decrees", "The Bountiful Harvest has ended.", "None");
                    Bind("$rok_msg_decree_grace", "GraceStarted", "Decrees", "King **{0}** decreed **{2}** for **{1} minutes**.", "{0}=King {1}=Minutes {2}=Decree");
                    Bind("$rok_msg_decree_grace_end", "GraceEnded", "Decrees", "The weather decree has ended. Normal weather returns.", "None");
                    Bind("$rok_msg_hunt_start", "HuntStarted", "TreasureHunt", "**{0}** launched a treasure hunt in **{1}**! Prize: **{2}**. Duration: **{3} minutes**.", "{0}=Launcher {1}=Biome {2}=Prize {3}=Minutes");
                    Bind("$rok_msg_hunt_found", "HuntFound", "TreasureHunt", "**{0}** found the royal treasure!", "{0}=Finder");
                    Bind("$rok_msg_hunt_looted", "HuntLooted", "TreasureHunt", "The royal treasure has been emptied. The hunt is over.", "None");
                    Bind("$rok_msg_hunt_timeout", "HuntTimedOut", "TreasureHunt", "Nobody found the royal treasure in time. The hunt is over.", "None");
                    Bind("$rok_msg_hunt_over", "HuntEnded", "TreasureHunt", "The treasure hunt has ended. Remaining rewards were removed.", "None");
                    Bind("$rok_msg_hunt_cancelled", "HuntCancelled", "TreasureHunt", "The treasure hunt was cancelled.", "None");
                    // Writes all bound entries, creating the file with defaults. _config and
                    // _stamp are set only afterwards, so a failed save makes the next call rebuild
                    // everything.
                    config.Save();
                    _config = config;
                    _stamp = System.IO.File.GetLastWriteTimeUtc(FilePath);
                }
                else if (!System.IO.File.Exists(FilePath))
                {
                    // The file was deleted after loading, so it is recreated from the values
                    // currently in memory.
                    _config.Save();
                    _stamp = System.IO.File.GetLastWriteTimeUtc(FilePath);
                }
                else
                {
                    var time = System.IO.File.GetLastWriteTimeUtc(FilePath);
                    // ConfigFile.Reload re-reads values into the already bound entries, so the
                    // dictionaries keep pointing at live entries.
                    if (time != _stamp) { _config.Reload(); _stamp = time; }
                }
                return true;
            }
            catch (System.Exception error)
            {
                ReignOfKingsPlugin.Log.LogWarning("[Webhook] Failed to load configuration: " + error.GetType().Name);
                return false;
            }
        }
    }

    internal static class WebhookEvents
    {
        /// <summary>
        /// Does nothing if the key is unknown or if its category URL or template is blank. Any
        /// exception, including a format error, is logged with the key and is not rethrown.
        /// </summary>
        internal static void Announce(string key, params string[] args)
        {
            if (!RoKNet.IsServer || !WebhookRules.Enabled) return;

            try
            {
                // EnsureLoaded may reload the file here, so edits made while the server runs apply
                // to the next announcement.
                if (!WebhookRules.EnsureLoaded()) return;
                if (!WebhookRules.Messages.TryGetValue(key, out var announcement)) return;
                var url = WebhookRules.Links[announcement.Category].Value;
                var template = announcement.Text.Value;
                if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(template)) return;

                var values = new string[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    var value = args[i];
                    // Drops the 7-character "$biome_" prefix, e.g. "$biome_Forest" becomes
                    // "Forest".
                    if (value.StartsWith("$biome_", System.StringComparison.Ordinal)) value = value.Substring(7);
                    // Removes anything between angle brackets, e.g. "<color=red>Bob</color>"
                    // becomes "Bob". A null argument throws here and is caught below.
                    values[i] = System.Text.RegularExpressions.Regex.Replace(value, "<[^>]*>", string.Empty);
                }
                // Uses the invariant culture. A template that names a placeholder beyond the
                // arguments given, e.g. {3} with three values, throws FormatException, which is
                // logged below.
                var message = System.String.Format(System.Globalization.CultureInfo.InvariantCulture, template, values);
                WebhookDiscord.Send(message, WebhookRules.Titles[announcement.Category].Value, url);
            }
            catch (System.Exception error)
            {
                ReignOfKingsPlugin.Log.LogWarning("[Webhook] Announcement " + key + " failed: " + error.GetType().Name);
            }
        }
    }

    internal static class WebhookDiscord
    {
        /// <summary>
        /// Largest number of unsent messages held at once; further messages are dropped with a
        /// warning.
        /// </summary>
        private const int QueueLimit = 128;
        private static readonly object _queueLock = new object();
        private static readonly System.Collections.Generic.Queue<(string Url, string Json)> _pending =
            new System.Collections.Generic.Queue<(string, string)>();
        /// <summary>
        /// Non-null while a drain task runs. It is set and cleared only under _queueLock, so at
        /// most one task sends at a time and messages go out in queue order.
        /// </summary>
        private static System.Threading.Tasks.Task _worker;
        /// <summary>
        /// Once set it is never cleared, so every later Send is silently ignored.
        /// </summary>
        private static bool _stopping;
        /// <summary>
        /// Cancelled once by Stop. It aborts in-flight requests and retry delays, and it is never
        /// recreated.
        /// </summary>
        private static readonly System.Threading.CancellationTokenSource _shutdown =
            new System.Threading.CancellationTokenSource();

        internal static void Send(string message, string title, string url)
        {
            // Checks the server role through ZNet.instance itself, so direct callers of Send get
            // the same server-only rule as Announce.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrWhiteSpace(url)) return;

            // Accepts only absolute http or https URLs; anything else is logged and dropped.
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out System.Uri address) ||
                (address.Scheme != System.Uri.UriSchemeHttps && address.Scheme != System.Uri.UriSchemeHttp))
            {
                ReignOfKingsPlugin.Log.LogWarning("[Webhook] URL is invalid."); return;
            }
            if (string.IsNullOrWhiteSpace(message)) return;

            // The body is built by hand. An empty allowed_mentions parse list stops Discord from
            // pinging users or roles named in the text.
            var json = "{\"username\":\"" + JsonEscape(title) + "\",\"content\":\"" +
                JsonEscape(LimitContent(message)) + "\",\"allowed_mentions\":{\"parse\":[]}}";
            lock (_queueLock)
            {
                if (_stopping) return;
                if (_pending.Count >= QueueLimit)
                {
                    ReignOfKingsPlugin.Log.LogWarning("[Webhook] queue is full; the new message was discarded.");
                    return;
                }
                // The URL is stored with wait=true so Discord responds only after the message is
                // created, which lets errors come back as HTTP statuses.
                _pending.Enqueue((WithConfirmation(address), json));
                // DrainAsync clears _worker under this same lock when it finds the queue empty, so
                // a message added after that point starts a new task rather than being stranded.
                if (_worker == null) _worker = System.Threading.Tasks.Task.Run(DrainAsync);
            }
        }

        /// <summary>
        /// Keeps the other query parameters, drops any wait= parameter (case-insensitive), and
        /// appends wait=true; "?thread_id=5&amp;WAIT=false" becomes "?thread_id=5&amp;wait=true".
        /// </summary>
        private static string WithConfirmation(System.Uri address)
        {
            var builder = new System.UriBuilder(address);
            var parameters = new System.Collections.Generic.List<string>();
            foreach (var parameter in builder.Query.TrimStart('?').Split('&'))
                if (!string.IsNullOrEmpty(parameter) &&
                    !parameter.StartsWith("wait=", System.StringComparison.OrdinalIgnoreCase))
                    parameters.Add(parameter);
            parameters.Add("wait=true");
            builder.Query = string.Join("&", parameters);
            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Sends one message at a time. A failed message is logged and the loop moves on; only a
        /// cancellation caused by shutdown ends the loop before the queue is empty.
        /// </summary>
        private static async System.Threading.Tasks.Task DrainAsync()
        {
            while (true)
            {
                (string Url, string Json) request;
                lock (_queueLock)
                {
                    if (_pending.Count == 0) { _worker = null; break; }
                    request = _pending.Dequeue();
                }

                // TaskCanceledException from a cancelled retry delay is also an
                // OperationCanceledException, so shutdown during a wait ends the loop here.
                try { await DeliverAsync(request.Url, request.Json).ConfigureAwait(false); }
                catch (System.OperationCanceledException) when (_shutdown.IsCancellationRequested)
                { lock (_queueLock) { _worker = null; break; } }
                catch (System.Exception error)
                {
                    ReignOfKingsPlugin.Log.LogWarning("[Webhook] Delivery failed: " + error.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Makes at most three attempts. Default waits before attempts two and three are 2 and 4
        /// seconds (2 × (attempt + 1)); a 429 response replaces that wait with its Retry-After
        /// value.
        /// </summary>
        private static async System.Threading.Tasks.Task DeliverAsync(string url, string json)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                _shutdown.Token.ThrowIfCancellationRequested();
                double retrySeconds = 2 * (attempt + 1);
                bool retry = false;
                try
                {
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    request.ContentType = "application/json";
                    request.Method = "POST";
                    request.Timeout = request.ReadWriteTimeout = 5000;
                    var data = System.Text.Encoding.UTF8.GetBytes(json);
                    request.ContentLength = data.Length;

                    // A token linked to shutdown that fires after 5 seconds bounds the whole
                    // attempt, including the async calls.
                    using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token))
                    {
                        timeout.CancelAfter(5000);
                        // Abort makes a pending GetRequestStreamAsync or GetResponseAsync throw
                        // WebException with RequestCanceled. That status is retried below, unless
                        // shutdown caused it.
                        using (timeout.Token.Register(request.Abort))
                        {
                            using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                                await stream.WriteAsync(data, 0, data.Length, timeout.Token).ConfigureAwait(false);
                            // Any successful status ends delivery. Error statuses throw
                            // WebException carrying the response.
                            using (await request.GetResponseAsync().ConfigureAwait(false)) return;
                        }
                    }
                }
                catch (System.OperationCanceledException) when (!_shutdown.IsCancellationRequested)
                {
                    // Cancellation from the 5-second token alone, not from shutdown, counts as a
                    // timeout and is retried.
                    retry = true;
                    if (attempt == 2) ReignOfKingsPlugin.Log.LogWarning("[Webhook] Delivery failed: timeout.");
                }
                catch (System.Net.WebException error)
                {
                    using (var response = error.Response as System.Net.HttpWebResponse)
                    {
                        // Status 0 means no HTTP response arrived, so the transport status decides
                        // whether to retry.
                        var status = response == null ? 0 : (int)response.StatusCode;
                        // If shutdown triggered the abort, this rethrows as cancellation so
                        // DrainAsync stops instead of retrying or logging.
                        _shutdown.Token.ThrowIfCancellationRequested();
                        // Retries rate limits, server errors, and transient network failures.
                        // Other statuses, such as 404 for a deleted webhook, fail at once.
                        retry = status == 429 || status >= 500 || (status == 0 &&
                            (error.Status == System.Net.WebExceptionStatus.Timeout ||
                            error.Status == System.Net.WebExceptionStatus.RequestCanceled ||
                            error.Status == System.Net.WebExceptionStatus.ConnectFailure ||
                            error.Status == System.Net.WebExceptionStatus.NameResolutionFailure ||
                            error.Status == System.Net.WebExceptionStatus.ConnectionClosed ||
                            error.Status == System.Net.WebExceptionStatus.ReceiveFailure ||
                            error.Status == System.Net.WebExceptionStatus.SendFailure ||
                            error.Status == System.Net.WebExceptionStatus.KeepAliveFailure));
                        // response is non-null here because status is 429; a missing header gives
                        // null, which GetRetryDelay turns into 2 seconds.
                        if (status == 429) retrySeconds = GetRetryDelay(response.Headers["Retry-After"]);
                        if (!retry || attempt == 2)
                            ReignOfKingsPlugin.Log.LogWarning("[Webhook] delivery failed: " + (status == 0 ? error.Status.ToString() : "HTTP " + status));
                    }
                }
                if (!retry || attempt == 2) return;
                // Shutdown cancels this wait, and the cancellation propagates to DrainAsync.
                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(retrySeconds), _shutdown.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads Retry-After either as seconds ("1.5" gives 1.5, "0" gives 0.1) or as an HTTP date
        /// (seconds until then, at least 0.1 even if already past). Anything unparsable gives 2.
        /// </summary>
        internal static double GetRetryDelay(string value)
        {
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds) &&
                !double.IsNaN(seconds) && !double.IsInfinity(seconds) && seconds >= 0)
                return System.Math.Max(0.1, seconds);

            return System.DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out System.DateTimeOffset retryAt)
                ? System.Math.Max(0.1, (retryAt - System.DateTimeOffset.UtcNow).TotalSeconds) : 2;
        }

        /// <summary>
        /// Only the first call has any effect. It blocks the caller for up to 6 seconds while the
        /// worker keeps draining, because cancellation is requested only afterwards.
        /// </summary>
        internal static void Stop()
        {
            System.Threading.Tasks.Task worker;
            lock (_queueLock)
            {
                if (_stopping) return;
                _stopping = true;
                worker = _worker;
            }
            if (worker != null && !worker.Wait(6000))
                ReignOfKingsPlugin.Log.LogWarning("[Webhook] Shutdown wait expired; pending deliveries may be lost.");
            // Aborts any in-flight request through its registration and cancels retry delays.
            _shutdown.Cancel();
            // Drops messages that were not sent within the wait.
            lock (_queueLock) { _pending.Clear(); }
        }
        /// <summary>
        /// Caps the text at Discord's 2000-character content limit. For example, 2500 characters
        /// become the first 1999 plus "…"; if character 1998 is a high surrogate, the cut moves to
        /// 1998 so the surrogate pair is not split.
        /// </summary>
        internal static string LimitContent(string message)
        {
            if (message.Length <= 2000) return message;
            int length = char.IsHighSurrogate(message[1998]) ? 1998 : 1999;
            return message.Substring(0, length) + "…";
        }

        internal static string JsonEscape(string value)
        {
            var builder = new System.Text.StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (character == '\\') builder.Append("\\\\");
                else if (character == '"') builder.Append("\\\"");
                else if (character < ' ') builder.Append("\\u" + ((int)character).ToString("x4"));
                else builder.Append(character);
            }
            return builder.ToString();
        }
    }
}
