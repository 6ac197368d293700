// Stand-in for Discord's record of the guild (roles, channels, members, DM channels) and for the RSI
// citizen records, loaded from guild.json; also shapes them as Discord's JSON objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIn
{
    public sealed class Role { public string Id, Name; public int Position; }
    public sealed class Channel { public string Id, Name, DmWith; }   // DmWith: the member of a DM channel
    public sealed class Member { public string Id, Name; public List<string> Roles = new List<string>(); }   // role ids
    public sealed class Citizen { public string Handle, Org, Sid; }

    sealed class Guild
    {
#pragma warning disable CS0649   // filled by the JSON reader
        sealed class Seed
        {
            public string id, name; public Member bot; public List<string> roles;
            public List<Channel> channels; public List<SeedMember> members; public List<Citizen> citizens;
        }
        sealed class SeedMember { public string name, id; public List<string> roles; }
#pragma warning restore CS0649

        /// <summary>
        /// Every member and the bot share this one joined_at, whereas Discord gives each member its
        /// own join time.
        /// </summary>
        public const string Joined = "2019-02-01T00:00:00.000000+00:00";
        public string Id, Name;
        public Member Bot;
        public List<Role> Roles = new List<Role>();
        public List<Channel> Channels = new List<Channel>();
        public List<Member> Members = new List<Member>();   // the bot is the first
        public List<Citizen> Citizens;
        static long counter;

        public Guild(string path)
        {
            var o = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };
            var s = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), o);
            Id = s.id; Name = s.name; Bot = s.bot; Channels = s.channels; Citizens = s.citizens;
            Roles.Add(new Role { Id = Id, Name = "@everyone", Position = 0 });
            for (int i = 0; i < s.roles.Count; i++)
                Roles.Add(new Role { Id = (1100000000000001001L + i).ToString(), Name = s.roles[i], Position = s.roles.Count - i });
            Members.Add(Bot);
            foreach (var m in s.members)
                Members.Add(new Member { Id = m.id, Name = m.name, Roles = m.roles.Select(r => RoleNamed(r).Id).ToList() });
        }

        public static string NewId() =>
            (((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1420070400000L) << 22) | (Interlocked.Increment(ref counter) & 0xFFF)).ToString();

        public Role RoleNamed(string name) => Roles.FirstOrDefault(r => r.Name == name) ?? throw new ArgumentException("no role " + name);
        public Member MemberNamed(string name) => Members.FirstOrDefault(m => m.Name == name);
        public Member MemberById(string id) => Members.FirstOrDefault(m => m.Id == id);
        public Channel ChannelById(string id) => Channels.FirstOrDefault(c => c.Id == id);

        // What a person types -> what Discord's client sends: @member -> <@id>, @Role -> <@&id>, #channel -> <#id>.
        public string Mentionize(string text) => Regex.Replace(text, @"(?<![<\w])([@#])([\w-]+)", x =>
        {
            string n = x.Groups[2].Value;
            if (x.Groups[1].Value == "#")
                return Channels.FirstOrDefault(c => c.Name == n && c.DmWith == null) is Channel c ? $"<#{c.Id}>" : x.Value;
            if (MemberNamed(n) is Member m) return $"<@{m.Id}>";
            return Roles.FirstOrDefault(r => r.Name == n) is Role r ? $"<@&{r.Id}>" : x.Value;
        });

        // The other way, for printing: <@id> -> @name, <@&id> -> @Role, <#id> -> #channel.
        public string Readable(string text) => Regex.Replace(text ?? "", @"<(@!?|@&|#)(\d+)>", x =>
        {
            string id = x.Groups[2].Value;
            string name = x.Groups[1].Value == "@&" ? Roles.FirstOrDefault(r => r.Id == id)?.Name
                : x.Groups[1].Value == "#" ? ChannelById(id)?.Name : MemberById(id)?.Name;
            return name == null ? x.Value : (x.Groups[1].Value == "#" ? "#" : name.StartsWith("@") ? "" : "@") + name;
        });

        static JsonObject J(object o) => JsonSerializer.SerializeToNode(o).AsObject();

        public JsonObject UserJson(Member m) => J(new
        {
            id = m.Id, username = m.Name, discriminator = m == Bot ? "0001" : "0", global_name = (string)null,
            avatar = (string)null, bot = m == Bot, public_flags = 0
        });

        public JsonObject MemberJson(Member m, bool withUser = true)
        {
            var o = J(new
            {
                roles = m.Roles, nick = (string)null, avatar = (string)null, joined_at = Joined, premium_since = (string)null,
                deaf = false, mute = false, pending = false, flags = 0, communication_disabled_until = (string)null
            });
            if (withUser) o["user"] = UserJson(m);
            return o;
        }

        public JsonObject RoleJson(Role r) => J(new
        {
            id = r.Id, name = r.Name, color = 0, hoist = false, icon = (string)null, unicode_emoji = (string)null,
            position = r.Position, permissions = r.Id == Id ? "1071698660929" : "0", managed = false, mentionable = true, flags = 0
        });

        public JsonObject ChannelJson(Channel c) => c.DmWith == null
            ? J(new
            {
                id = c.Id, type = 0, guild_id = Id, name = c.Name, position = Channels.IndexOf(c), permission_overwrites = new object[0],
                topic = (string)null, nsfw = false, last_message_id = (string)null, rate_limit_per_user = 0, parent_id = (string)null
            })
            : J(new { id = c.Id, type = 1, last_message_id = (string)null, flags = 0, recipients = new[] { UserJson(MemberNamed(c.DmWith)) } });

        /// <summary>
        /// The owner is always the first member after the bot, and the system channel is always the
        /// first listed channel.
        /// </summary>
        public JsonObject GuildJson() => J(new
        {
            id = Id, name = Name, icon = (string)null, splash = (string)null, discovery_splash = (string)null, banner = (string)null,
            description = (string)null, owner_id = Members[1].Id, afk_channel_id = (string)null, afk_timeout = 300,
            verification_level = 0, default_message_notifications = 0, explicit_content_filter = 0, mfa_level = 0, nsfw_level = 0,
            application_id = (string)null, system_channel_id = Channels[0].Id, system_channel_flags = 0, rules_channel_id = (string)null,
            public_updates_channel_id = (string)null, vanity_url_code = (string)null, premium_tier = 0, premium_subscription_count = 0,
            preferred_locale = "en-US", max_members = 500000, premium_progress_bar_enabled = false, features = new string[0],
            roles = Roles.Select(RoleJson), emojis = new object[0], stickers = new object[0],
            joined_at = Joined, large = false, unavailable = false, member_count = Members.Count,
            members = Members.Select(m => MemberJson(m)), channels = Channels.Where(c => c.DmWith == null).Select(ChannelJson),
            voice_states = new object[0], presences = new object[0], threads = new object[0], stage_instances = new object[0],
            guild_scheduled_events = new object[0], soundboard_sounds = new object[0]
        });

        // A message object as Discord sends it, with the mentions its content makes.
        public JsonObject MessageJson(string id, Channel c, Member author, string content, JsonArray embeds)
        {
            var users = Regex.Matches(content, @"<@!?(\d+)>").Select(x => MemberById(x.Groups[1].Value)).Where(m => m != null).Distinct();
            var roles = Regex.Matches(content, @"<@&(\d+)>").Select(x => x.Groups[1].Value).Distinct();
            // mention_everyone is always false, whereas Discord sets it when the message mentions
            // everyone; mentions come only from the <@id> and <@&id> forms.
            var o = J(new
            {
                id, channel_id = c.Id, author = UserJson(author), content, timestamp = DateTimeOffset.UtcNow.ToString("o"),
                edited_timestamp = (string)null, tts = false, mention_everyone = false,
                mentions = users.Select(m => { var u = UserJson(m); if (c.DmWith == null) u["member"] = MemberJson(m, false); return u; }),
                mention_roles = roles, attachments = new object[0], embeds = embeds ?? new JsonArray(), pinned = false, type = 0, flags = 0,
                components = new object[0]
            });
            if (c.DmWith == null) { o["guild_id"] = Id; o["member"] = MemberJson(author, false); }
            return o;
        }
    }
}
