namespace VideoPhonePeer.Models;

using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

using VideoPhonePeer.Services;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;


    /// <summary>The opening exchange of a connection: each side's key, ephemeral key and
    /// nonce, and a signature over them.</summary>
    public sealed class Handshake
    {
        public string Protocol { get; set; } = Models.Protocol.Version;
        public string Key { get; set; } = "";
        public string Ephemeral { get; set; } = "";
        public string Nonce { get; set; } = "";
        public string Signature { get; set; } = "";
        /// <summary>
        /// Protocol is not checked here; only the four fields that carry key material and the
        /// signature must be non-empty.
        /// </summary>
        public bool IsWellFormed => Key.Length > 0 && Ephemeral.Length > 0
            && Nonce.Length > 0 && Signature.Length > 0;

        /// <summary>
        /// Both ends must use the same preamble, or every handshake signature fails.
        /// </summary>
        public const string PeerPreamble = "videophonepeer-handshake-v1";

        /// <summary>The hello's own signed part, over who is speaking and what they offer.</summary>
        public static byte[] ClientPart(Handshake client, string preamble = PeerPreamble)
            => Encoding.UTF8.GetBytes(Preamble(client, preamble));

        /// <summary>The reply signs over its own fields AND a full copy of the hello it was
        /// answering, so a captured hello cannot be paired with a different reply.</summary>
        public static byte[] Transcript(Handshake client, Handshake server, string preamble = PeerPreamble)
        {
            // Starting from the same bytes the hello signed means a reply verifies only against
            // that exact hello; neither side's Signature is part of these bytes.
            var chars = new StringBuilder(Preamble(client, preamble));
            chars.Append("server-protocol=").Append(server.Protocol).Append('\n');
            chars.Append("server-key=").Append(server.Key).Append('\n');
            chars.Append("server-eph=").Append(server.Ephemeral).Append('\n');
            chars.Append("server-nonce=").Append(server.Nonce).Append('\n');
            return Encoding.UTF8.GetBytes(chars.ToString());
        }

        static string Preamble(Handshake client, string preamble)
        {
            var chars = new StringBuilder();
            chars.Append(preamble).Append('\n');
            chars.Append("client-protocol=").Append(client.Protocol).Append('\n');
            chars.Append("client-key=").Append(client.Key).Append('\n');
            chars.Append("client-eph=").Append(client.Ephemeral).Append('\n');
            chars.Append("client-nonce=").Append(client.Nonce).Append('\n');
            return chars.ToString();
        }

    }

    /// <summary>What an administrator has decided about one member of a group.</summary>
    public sealed class MemberGrant
    {
        public string GroupId { get; set; } = "";
        /// <summary>The key of the person the grant is about.</summary>
        public string SubjectKey { get; set; } = "";
        /// <summary>
        /// Worked out from the key on each read and never serialized, so it cannot disagree with
        /// the key that was sent.
        /// </summary>
        [JsonIgnore] public string SubjectPeerId => Identity.PeerIdFor(SubjectKey);

        /// <summary>What the issuer names this member.</summary>
        public string DisplayName { get; set; } = "";

        public MemberRole Role { get; set; } = MemberRole.Member;
        public MemberStatus Status { get; set; } = MemberStatus.Approved;
        public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>Who signed it, and the copy of their name that rides along for
        /// display. The key is the identity.</summary>
        public string IssuerKey { get; set; } = "";
        [JsonIgnore] public string IssuerPeerId => Identity.PeerIdFor(IssuerKey);

        public string IssuerName { get; set; } = "";
        public string Signature { get; set; } = "";
        /// <summary>
        /// Ordinal, so keys that differ only in case count as different people.
        /// </summary>
        [JsonIgnore] public bool SelfIssued => string.Equals(SubjectKey, IssuerKey, StringComparison.Ordinal);

        /// <summary>A self-issued decline by a plain member reads as that person leaving.</summary>
        [JsonIgnore] public bool IsLeaving => SelfIssued && Status == MemberStatus.Declined && Role == MemberRole.Member;

        public byte[] CanonicalBytes()
        {
            var chars = new StringBuilder();
            chars.Append("videophonepeer-grant-v1\n");
            chars.Append("group=").Append(GroupId).Append('\n');
            chars.Append("subject=").Append(SubjectKey).Append('\n');
            // The name is Base64-encoded, so a name containing a line break cannot add or shift
            // fields in these bytes.
            chars.Append("name=").Append(Encode(DisplayName)).Append('\n');
            // Role and Status go in by enum name, not number, so renaming a member invalidates
            // every grant already signed with it, while reordering does not.
            chars.Append("role=").Append(Role).Append('\n');
            chars.Append("status=").Append(Status).Append('\n');
            // Written as UTC in round-trip form, so the same instant given with a +02:00 offset or
            // in UTC yields the same text and the same signature.
            chars.Append("issued=").Append(IssuedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
            chars.Append("issuer=").Append(IssuerKey).Append('\n');
            return Encoding.UTF8.GetBytes(chars.ToString());
        }

        /// <summary>
        /// This only proves that IssuerKey signed these bytes; whether that key may issue grants is
        /// not decided here.
        /// </summary>
        public bool SignatureValid() => Identity.Verify(IssuerKey, CanonicalBytes(), Signature);

        // Key text is already ASCII, but names and codes are not, so those are the
        // parts that get encoded.
        internal static string Encode(string value)
            => Canonical.Encode(value);
    }

    /// <summary>A member's own signed statement about themselves: their name and their
    /// message-sealing key.</summary>
    public sealed class MemberCard
    {
        public string GroupId { get; set; } = "";
        public string SubjectKey { get; set; } = "";
        /// <summary>What this person asked to be called. May be empty.</summary>
        public string DisplayName { get; set; } = "";
        /// <summary>This person's message-sealing key.</summary>
        public string SealingKey { get; set; } = "";
        /// <summary>When the subject made this statement.</summary>
        public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
        [JsonIgnore] public string SubjectPeerId => Identity.PeerIdFor(SubjectKey);
        public string Signature { get; set; } = "";

        public byte[] CanonicalBytes()
        {
            var chars = new StringBuilder();
            // The preamble depends on whether a name is present, so an unnamed card yields the
            // same bytes as before names existed and its older signatures still verify.
            chars.Append(DisplayName.Length > 0 ? "videophonepeer-member-v2\n" : "videophonepeer-member-v1\n");  // v2 carries the name
            chars.Append("group=").Append(GroupId).Append('\n');
            chars.Append("subject=").Append(SubjectKey).Append('\n');
            // Unlike a grant, the name here is written unencoded.
            chars.Append("sealing=").Append(SealingKey).Append('\n');
            // Omitted when empty, so a card without a name keeps the v1 form.
            if (DisplayName.Length > 0)
                chars.Append("name=").Append(DisplayName).Append('\n');
            chars.Append("updated=").Append(UpdatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
            return Encoding.UTF8.GetBytes(chars.ToString());
        }

        /// <summary>The name is written into the canonical bytes as it stands, so a name
        /// carrying a line break would make them ambiguous; such a card is refused.</summary>
        public bool SignatureValid()
            => SubjectKey.Length > 0 && SealingKey.Length > 0
               && DisplayName.IndexOfAny(new[] { '\n', '\r' }) < 0
               && Identity.Verify(SubjectKey, CanonicalBytes(), Signature);
    }

    /// <summary>A signed request to belong to a group.</summary>
    public sealed class JoinRequest
    {
        public string GroupId { get; set; } = "";
        public string SubjectKey { get; set; } = "";
        /// <summary>What the person calls themselves. Optional.</summary>
        public string DisplayName { get; set; } = "";
        public DateTimeOffset RequestedUtc { get; set; } = DateTimeOffset.UtcNow;
        [JsonIgnore] public string SubjectPeerId => Identity.PeerIdFor(SubjectKey);
        public string Signature { get; set; } = "";
        public byte[] CanonicalBytes()
        {
            var chars = new StringBuilder();
            chars.Append("videophonepeer-join-v1\n");
            chars.Append("group=").Append(GroupId).Append('\n');
            chars.Append("subject=").Append(SubjectKey).Append('\n');
            chars.Append("name=").Append(MemberGrant.Encode(DisplayName)).Append('\n');
            chars.Append("requested=").Append(RequestedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            chars.Append('\n');
            return Encoding.UTF8.GetBytes(chars.ToString());
        }
        public bool SignatureValid() => Identity.Verify(SubjectKey, CanonicalBytes(), Signature);
    }

    /// <summary>An admin changing a group's invitation code.</summary>
    public sealed class CodeChange
    {
        public string GroupId { get; set; } = "";
        public string Code { get; set; } = "";
        public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;
        public string IssuerKey { get; set; } = "";
        [JsonIgnore] public string IssuerPeerId => Identity.PeerIdFor(IssuerKey);
        public string IssuerName { get; set; } = "";
        public string Signature { get; set; } = "";
        public byte[] CanonicalBytes()
        {
            var chars = new StringBuilder();
            chars.Append("videophonepeer-code-v1\n");
            chars.Append("group=").Append(GroupId).Append('\n');
            chars.Append("code=").Append(MemberGrant.Encode(Code)).Append('\n');
            chars.Append("issued=").Append(IssuedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
            chars.Append("issuer=").Append(IssuerKey).Append('\n');
            return Encoding.UTF8.GetBytes(chars.ToString());
        }
        public bool SignatureValid() => Identity.Verify(IssuerKey, CanonicalBytes(), Signature);
    }

    /// <summary>A voice note left on a missed call, or a text sent while the peer is away:
    /// sealed, short, and kept until it can move.</summary>
    public sealed class Message
    {
        public const int MaxTextLength = 2000;
        public const string SignaturePreamble = "videophonepeer-message-v1";

        /// <summary>
        /// Guid "N" format gives 32 lower-case hex digits, which is exactly what IsWellFormedId
        /// accepts.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public MessageKind Kind { get; set; }
        public string GroupId { get; set; } = "";
        public string FromPeerId { get; set; } = "";
        public string FromName { get; set; } = "";
        public string Signature { get; set; } = "";
        public string ToPeerId { get; set; } = "";
        public string ToName { get; set; } = "";
        public DateTimeOffset RecordedUtc { get; set; } = DateTimeOffset.UtcNow;
        public double Seconds { get; set; }
        public byte[]? Payload { get; set; }
        /// <summary>
        /// Never serialized; only the sealed Payload is stored or sent.
        /// </summary>
        [JsonIgnore] public string Text { get; set; } = "";
        public bool Heard { get; set; }
        [JsonIgnore] public MessageDirection Direction { get; set; }
        public int Attempts { get; set; }
        public List<string> HandedTo { get; set; } = new List<string>();

        /// <summary>What the sender signs: the message's fields and a digest of the sealed payload.</summary>
        public byte[] SignedPart(byte[] sealedPayload)
        {
            var chars = new StringBuilder();
            chars.Append(SignaturePreamble).Append('\n');
            chars.Append("id=").Append(Id).Append('\n');
            // FromName, ToName, Heard, Attempts and HandedTo are left out, so a carrier can update
            // them without breaking the sender's signature.
            chars.Append("kind=").Append(Kind.ToString()).Append('\n');
            chars.Append("group=").Append(GroupId).Append('\n');
            chars.Append("from=").Append(FromPeerId).Append('\n');
            chars.Append("to=").Append(ToPeerId).Append('\n');
            // Ticks of the UTC instant are independent of the offset the value carries, and they
            // keep full precision.
            chars.Append("recorded=").Append(RecordedUtc.UtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // "R" round-trips the double, so signer and verifier produce the same digits for the
            // same value.
            chars.Append("seconds=").Append(Seconds.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            // Signing a digest covers the sealed content without copying it; ToHexString gives
            // upper-case hex.
            chars.Append("payload=").Append(Convert.ToHexString(SHA256.HashData(sealedPayload))).Append('\n');
            return Encoding.UTF8.GetBytes(chars.ToString());
        }

        /// <summary>Thirty-two lower-case hex digits.</summary>
        public static bool IsWellFormedId(string id)
            => id != null && id.Length == 32
               && id.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        /// <summary>
        /// Under a minute the minutes digit is a literal 0, so 42.7 seconds shows "0:42"; 75
        /// seconds shows "1:15".
        /// </summary>
        [JsonIgnore]
        public string Length
            => TimeSpan.FromSeconds(Seconds).ToString(Seconds >= 60 ? "m\\:ss" : "\\0\\:ss");

        [JsonIgnore]
        public string Summary
        {
            get
            {
                switch (Direction)
                {
                    case MessageDirection.Received:
                        return Kind == MessageKind.Voice
                            ? $"Missed call from {FromName} - {Length} message"
                            : FromName + ": " + Text;
                    case MessageDirection.Outgoing:
                        return Kind == MessageKind.Voice
                            ? $"Message for {ToName} - {Length}, not delivered yet"
                            : $"To {ToName}: {Text} - not delivered yet";
                    // Carried is the only remaining direction.
                    default:
                        return "Carrying a message for " + ToName + " - sealed, passed on when they appear";
                }
            }
        }

        [JsonIgnore] public bool CanPlay => Direction == MessageDirection.Received && Kind == MessageKind.Voice;

        [JsonIgnore] public string When => RecordedUtc.ToLocalTime().ToString("ddd d MMM, HH:mm");
    }

    /// <summary>A known peer as shown in the list.</summary>
    public sealed class PeerInfo : INotifyPropertyChanged
    {
        private string _name = "";
        private string _host = "";
        private int _port;
        private int _itemCount;
        private int _eventCount;
        private List<string> _groupIds = new List<string>();
        private DateTimeOffset _lastSeenUtc = DateTimeOffset.UtcNow;
        private string _lastResult = "";

        /// <summary>
        /// PeerId and IsManual raise no change notification.
        /// </summary>
        public string PeerId { get; set; } = "";

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public string Host
        {
            get => _host;
            set { if (Set(ref _host, value)) Raise("Address"); }
        }

        public int Port
        {
            get => _port;
            set { if (Set(ref _port, value)) Raise("Address"); }
        }

        public int ItemCount
        {
            get => _itemCount;
            set { if (Set(ref _itemCount, value)) Raise("ContentSummary"); }
        }

        public int EventCount
        {
            get => _eventCount;
            set { if (Set(ref _eventCount, value)) Raise("ContentSummary"); }
        }

        public List<string> GroupIds
        {
            get => _groupIds;
            // Null becomes an empty list. Equality is by reference, so changing the current list
            // in place raises nothing.
            set => Set(ref _groupIds, value ?? new List<string>());
        }

        public string ContentSummary
            => EventCount <= 0 ? $"{ItemCount} items" : $"{ItemCount} items, {EventCount} events";

        public DateTimeOffset LastSeenUtc
        {
            get => _lastSeenUtc;
            set { if (Set(ref _lastSeenUtc, value)) Raise("LastSeenText"); }
        }

        public bool IsManual { get; set; }

        public string LastResult
        {
            get => _lastResult;
            set => Set(ref _lastResult, value);
        }

        public string Address => $"{Host}:{Port}";

        public string LastSeenText
        {
            get
            {
                // This text changes with the clock, not with any property, so the display is
                // refreshed only when TouchDisplay is called. At 45 seconds it shows "45s ago",
                // and at 5 minutes "5m ago".
                var age = DateTimeOffset.UtcNow - LastSeenUtc;
                if (age < TimeSpan.FromSeconds(10))
                    return "online";
                if (age < TimeSpan.FromMinutes(1))
                    return $"{(int)age.TotalSeconds}s ago";
                if (age < TimeSpan.FromHours(1))
                    return $"{(int)age.TotalMinutes}m ago";
                return LastSeenUtc.ToLocalTime().ToString("MMM d HH:mm");
            }
        }

        /// <summary>Refreshes the relative "last seen" text.</summary>
        public void TouchDisplay() => Raise("LastSeenText");

        public event PropertyChangedEventHandler? PropertyChanged;

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Returning false on an unchanged value keeps the callers from raising their dependent
            // names, such as Address or ContentSummary.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            Raise(name);
            return true;
        }

        private void Raise(string? name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>How a peer describes itself on the wire.</summary>
    public sealed class PeerDescriptor
    {
        public string PeerId { get; set; } = "";
        public string Name { get; set; } = "";
        public int Port { get; set; }
        public List<string> GroupIds { get; set; } = new List<string>();
        public string Protocol { get; set; } = Models.Protocol.Version;
    }

    public sealed class PeerRequest
    {
        public string Op { get; set; } = "";
        public string InviteCode { get; set; } = "";
        public string GroupId { get; set; } = "";
        public PeerDescriptor From { get; set; } = new PeerDescriptor();
        public GroupProfile? Group { get; set; }
        public CodeChange? Code { get; set; }
        public JoinRequest? Join { get; set; }
        public CallSignal? Signal { get; set; }
        public Message? Postbox { get; set; }
    }

    public sealed class PeerResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public PeerDescriptor From { get; set; } = new PeerDescriptor();
        public GroupProfile? Group { get; set; }
        public CodeChange? Code { get; set; }
    }

    /// <summary>A request as sent: its JSON, signed by the sender together with a nonce
    /// and the time it was sent.</summary>
    public sealed class SignedEnvelope
    {
        public static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(2);

        public string SenderKey { get; set; } = "";
        public string Nonce { get; set; } = "";
        public DateTimeOffset SentUtc { get; set; } = DateTimeOffset.UtcNow;
        public string Payload { get; set; } = "";
        public string Signature { get; set; } = "";

        public byte[] SignedBytes()
        {
            var chars = new StringBuilder();
            chars.Append("videophonepeer-request-v1\n");
            chars.Append("sender=").Append(SenderKey).Append('\n');
            chars.Append("nonce=").Append(Nonce).Append('\n');
            chars.Append("sent=").Append(SentUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\n');
            // The payload goes in as a digest of its UTF-8 bytes, so any change to the JSON text,
            // even whitespace, breaks the signature.
            chars.Append("payload=").Append(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Payload)))).Append('\n');
            return Encoding.UTF8.GetBytes(chars.ToString());
        }

        public static SignedEnvelope Wrap(PeerRequest request, Identity identity, JsonSerializerOptions json)
        {
            // SentUtc is taken when the envelope is built, and the nonce is 16 random bytes, 24
            // Base64 characters.
            var envelope = new SignedEnvelope
            {
                SenderKey = identity.PublicKeyText,
                Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
                Payload = JsonSerializer.Serialize(request, json)
            };
            // The signature is set only after SignedBytes, which does not include it.
            envelope.Signature = Convert.ToBase64String(identity.Sign(envelope.SignedBytes()));
            return envelope;
        }

        /// <summary>Signed by the key it names, and sent within the replay window either side of now.</summary>
        public bool Verify()
        {
            if (SenderKey.Length == 0 || Signature.Length == 0 || Payload.Length == 0)
                return false;
            // The window applies in both directions, so a sender whose clock runs up to two
            // minutes ahead is still accepted.
            var age = DateTimeOffset.UtcNow - SentUtc;
            if (age > ReplayWindow || age < -ReplayWindow)
                return false;
            // The nonce is only signed here, not checked for repeats; that takes ReplayGuard.IsNew
            // as well.
            return Identity.Verify(SenderKey, SignedBytes(), Signature);
        }
    }

    /// <summary>Remembers the nonces seen within the replay window.</summary>
    public sealed class ReplayGuard
    {
        private readonly Dictionary<string, DateTimeOffset> _seen = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        private readonly object _gate = new object();

        public bool IsNew(string nonce)
        {
            lock (_gate)
            {
                var now = DateTimeOffset.UtcNow;
                // Entries are pruned on every call under the lock, so the dictionary holds only
                // nonces first seen within the last window, and each call costs time proportional
                // to that count.
                foreach (var stale in _seen.Where(e => now - e.Value > SignedEnvelope.ReplayWindow).ToList())
                    _seen.Remove(stale.Key);
                if (_seen.ContainsKey(nonce))
                    return false;
                // The stored time is when the nonce was first seen here, not the envelope's
                // SentUtc.
                _seen[nonce] = now;
                return true;
            }
        }
    }

    public static class Canonical
    {
        /// <summary>
        /// Null is treated as empty. The output never contains a line break, so it cannot split
        /// canonical lines; "Ann" becomes "QW5u".
        /// </summary>
        public static string Encode(string value)
            => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
    }

    /// <summary>Something one side tells another about a call.</summary>
    public enum CallSignalKind
    {
        Offer,
        Answer,
        Candidate,
        End,
        Roster,
        Invite
    }

    public enum CandidateKind
    {
        Host,
        Reflexive,
        Relayed
    }

    /// <summary>Who may do what in a group. Declared weakest first.</summary>
    public enum MemberRole
    {
        /// <summary>
        /// Changing the order changes the numeric values behind any comparison of roles.
        /// </summary>
        Member,
        Admin,
        Owner
    }

    /// <summary>Whether an admin has agreed that someone may be a member.</summary>
    public enum MemberStatus
    {
        Pending,
        Approved,
        Declined
    }

    /// <summary>Where a message sits in the peer's possession.</summary>
    public enum MessageDirection
    {
        /// <summary>Addressed to this peer.</summary>
        Received,
        /// <summary>Sent by this peer, not delivered yet.</summary>
        Outgoing,
        /// <summary>Addressed to someone else, carried for them.</summary>
        Carried
    }

    /// <summary>What a message is carrying.</summary>
    public enum MessageKind
    {
        Text,
        Voice
    }

    public static class Protocol
    {
        public const string Version = "vpp-1";
        public const string OpHello = "hello";
        public const string OpJoin = "join";
        /// <summary>
        /// Peers match on this string, so changing it cuts off peers that still send "voicemail".
        /// </summary>
        public const string OpMessage = "voicemail";   // wire name, kept
    }
