/*
 * Keeps a 20-byte pairing key and derives from it, with HMAC-SHA256 and a usage label, the bearer
 * token, per-scope encryption and authentication keys, and the check symbols of the pairing code.
 * The key moves between computers as a 35-symbol code that Code builds and Parse decodes and
 * verifies. Save and Load store it with DPAPI for the current Windows user. Put packs a snapshot
 * into an encrypt-then-authenticate envelope and uploads it with If-Match on the expected
 * revision; Fetch downloads and unpacks the latest save with its ETag as the revision; IsCurrent
 * compares revisions with a HEAD request. A conflicting upload surfaces as
 * RevisionChangedException, and other failures surface as exceptions carrying user-facing
 * guidance.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SaveLink
{
    // A save downloaded from the cloud, with the machine that uploaded it and its revision.
    public sealed class Remote
    {
        /// <summary>
        /// The inner snapshot bytes, after the envelope is verified and decrypted and the
        /// machine-name prefix is stripped.
        /// </summary>
        public byte[] Bytes;
        public string Machine;
        /// <summary>
        /// The service ETag for this download, a GUID without quotes; pass it back to Put as the
        /// expected revision.
        /// </summary>
        public string Revision;
    }

    // Another machine saved while this computer was preparing its own save. Earlier downloaded
    // bytes are no longer considered current and must be checked and merged again.
    public sealed class RevisionChangedException : InvalidOperationException
    {
        /// <summary>
        /// Raised by StatusError for HTTP 409 and 412, which is what an upload gets when its
        /// If-Match revision no longer matches the cloud.
        /// </summary>
        public RevisionChangedException()
            : base("השמירה בענן השתנתה מאז הבדיקה. יש לרענן ולהשוות שוב.") { }
    }

    // Sync protocol: an encrypted save travels in a v1 authenticated envelope. The transport
    // credential, encryption key and display check are all derived from the single 160-bit
    // pairing key.
    public sealed class Vault
    {
        const string Origin = "https://sync-service.example/v1/";
        const string Latest = "latest";
        const int MaxSnapshot = 16 * 1024 * 1024;
        /// <summary>
        /// Cap on a raw GET body: the snapshot limit plus 1 MiB of headroom for the type, IV,
        /// machine name, padding and tag.
        /// </summary>
        const int MaxResponse = MaxSnapshot + 1024 * 1024;
        /// <summary>
        /// 20 bytes is 160 bits, exactly 32 five-bit code symbols, so Parse needs no padding.
        /// </summary>
        const int KeyLength = 20;
        /// <summary>
        /// 32 symbols, one per five bits; I, L, O and U are absent, so Parse can fold look-alike
        /// characters onto digits.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        const string CodeError = "קוד החיבור שגוי או חסר. יש להעתיק את הקוד המלא מהמחשב המחובר.";
        const string NetworkError = "לא התקבל אישור מהשרת. כדאי לבדוק את החיבור לאינטרנט ולרענן לפני ניסיון נוסף.";
        const string ServerError = "התקבלה תשובה לא תקינה משירות הסנכרון. יש לרענן ולנסות שוב.";
        const string IntegrityError = "לא ניתן לאמת את השמירה מהענן. יש לבדוק את קוד החיבור ולרענן.";

        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// DPAPI optional entropy; Unprotect only succeeds with the same bytes Protect used, so
        /// changing it makes existing pair files unreadable.
        /// </summary>
        static readonly byte[] Entropy = Utf8.GetBytes("SaveLink/v1/pair.dat");
        readonly byte[] master;

        Vault(byte[] bytes)
        {
            if (bytes == null || bytes.Length != KeyLength)
                throw new FormatException(CodeError);
            // Copies the key, so clearing the caller's array afterwards (as Parse and ReadKey do)
            // leaves the vault intact.
            master = (byte[])bytes.Clone();
        }

        static byte[] RandomBytes(int count)
        {
            var b = new byte[count];
            using (var r = RandomNumberGenerator.Create())
                r.GetBytes(b);
            return b;
        }
        public static Vault Create() { return new Vault(RandomBytes(KeyLength)); }
        static string Hex(byte[] bytes)
        {
            // Lowercase hex with no separators; for example, bytes 0xAB 0x01 become "ab01".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        // A separate key for each usage, derived from the pairing key.
        byte[] Derive(string usage)
        {
            // HMAC-SHA256 keyed by the pairing key over a label gives a 32-byte key per label;
            // Pack and Unpack use "latest/aes-256-cbc" and "latest/auth", so the cipher and MAC
            // keys differ.
            using (var h = new HMACSHA256(master))
                return h.ComputeHash(Utf8.GetBytes("SaveLink/v1/" + usage));
        }
        /// <summary>
        /// 64 hex characters from the "transport" key, sent as the Authorization bearer on every
        /// request.
        /// </summary>
        string Bearer { get { return Hex(Derive("transport")); } }
        public string TokenHash
        {
            get
            {
                // A SHA-256 digest of the bearer's hex string, not of the raw key; the digest does
                // not reveal the bearer itself.
                using (var s = SHA256.Create())
                    return Hex(s.ComputeHash(Utf8.GetBytes(Bearer)));
            }
        }

        // The 35-symbol pairing code shown on both devices: the key followed by check symbols
        // derived from it, grouped in fives.
        public string Code
        {
            get
            {
                // Only the first two check bytes are read: 35 symbols need 175 bits, which is 22
                // bytes, so the last three symbols carry all of check[0] and seven bits of
                // check[1].
                var check = Derive("pair-check");
                var b = new StringBuilder(41);
                // buffer holds unread bits and bits counts them; made counts emitted symbols;
                // source indexes the key bytes followed by the check bytes.
                int buffer = 0, bits = 0, made = 0, source = 0;
                while (made < 35)
                {
                    // Refills only when fewer than five bits remain; masking to the low five bits
                    // before shifting drops bits already emitted.
                    if (bits < 5)
                    {
                        byte next = source < KeyLength ? master[source] : check[source - KeyLength];
                        source++;
                        buffer = ((buffer & 31) << 8) | next;
                        bits += 8;
                    }
                    // A dash after each full group of five, six dashes in all, gives the 41
                    // characters reserved above.
                    if (made > 0 && made % 5 == 0)
                        b.Append('-');
                    bits -= 5;
                    // Takes the top five unread bits; for example, a first key byte of 0xFF sets
                    // bits from 8 to 3, and (255 >> 3) & 31 = 31 gives 'Z'.
                    b.Append(Alphabet[(buffer >> bits) & 31]);
                    made++;
                }
                return b.ToString();
            }
        }

        // Accepts the full displayed code, ignoring dashes and whitespace and normalising
        // look-alike characters, and verifies its check symbols.
        public static Vault Parse(string code)
        {
            // The length cap bounds the work done on pasted text before cleaning.
            if (string.IsNullOrWhiteSpace(code) || code.Length > 256)
                throw new FormatException(CodeError);
            var clean = new StringBuilder(35);
            foreach (char ch in code)
            {
                if (ch == '-' || char.IsWhiteSpace(ch)) continue;
                char c = char.ToUpperInvariant(ch);
                if (c == 'O') c = '0'; // Crockford's alphabet maps O->0 and 1/I/L->1.
                if (c == 'I' || c == 'L') c = '1';
                // Any other character, including U, rejects the whole code.
                if (Alphabet.IndexOf(c) < 0)
                    throw new FormatException(CodeError);
                clean.Append(c);
            }
            // Exactly 35 symbols must remain after dropping separators; where the dashes were
            // placed is not checked.
            if (clean.Length != 35)
                throw new FormatException(CodeError);

            var decoded = new byte[KeyLength];
            int buffer = 0, bits = 0, used = 0;
            // Only the first 32 symbols carry key bits; 32 × 5 = 160 bits fill the 20 bytes with
            // nothing left over.
            for (int i = 0; i < 32; i++)
            {
                // Keeping only the low eight leftover bits before shifting in five more keeps the
                // buffer small.
                buffer = ((buffer & 255) << 5) | Alphabet.IndexOf(clean[i]);
                bits += 5;
                if (bits >= 8) { bits -= 8; decoded[used++] = (byte)((buffer >> bits) & 255); }
            }
            var vault = new Vault(decoded);
            // Clearing works here because the constructor keeps its own copy.
            Array.Clear(decoded, 0, decoded.Length);
            // Re-encoding the decoded key recomputes the three check symbols; a mistyped symbol
            // changes either the key or the check, and the comparison fails.
            if (!string.Equals(vault.Code.Replace("-", ""), clean.ToString(), StringComparison.Ordinal))
                throw new FormatException(CodeError);
            return vault;
        }

        static string PairFile
        {
            get
            {
                string d = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(d)) throw new IOException("תיקיית המשתמש אינה זמינה.");
                return Path.Combine(d, "SaveLink", "pair.dat");
            }
        }

        static void CheckLocation(string path)
        {
            string dir = Path.GetDirectoryName(path);
            // Because && binds tighter than ||, this rejects the location when either the existing
            // folder or the existing file is a reparse point, such as a junction or symlink.
            if (Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0 ||
                File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("תיקיית קוד החיבור אינה תקינה.");
        }
        // Missing is "not paired"; corrupt or hijacked is an error, never silently re-paired.
        public static Vault Load() { return ReadKey(PairFile); }
        static Vault ReadKey(string path)
        {
            try
            {
                CheckLocation(path);
                // A missing file is the only case that returns null; the catch below wraps every
                // other failure into one IOException.
                if (!File.Exists(path)) return null;
                var info = new FileInfo(path);
                // Rejects an empty file, or one over 16 KiB, before handing it to DPAPI.
                if (info.Length < 1 || info.Length > 16 * 1024) throw new InvalidDataException();
                // Decryption is bound to the current Windows user and to Entropy; a file copied to
                // another account fails here.
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                try { return new Vault(bytes); }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            catch (Exception) { throw new IOException("לא ניתן לפתוח את קוד החיבור השמור במחשב הזה. יש להתחבר מחדש."); }
        }
        public void Save() { WriteKey(PairFile); }
        void WriteKey(string path)
        {
            // A unique temporary name beside the target; CreateNew refuses to open a file that
            // already exists.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            bool pending = false;
            try
            {
                // The location check runs after the folder is created, so the folder itself is
                // inspected too.
                Directory.CreateDirectory(Path.GetDirectoryName(path)); CheckLocation(path);
                var bytes = ProtectedData.Protect(master, Entropy, DataProtectionScope.CurrentUser);
                using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The flag is set as soon as the temporary file exists, so the finally block
                    // deletes it if writing, flushing or renaming fails; Flush(true) pushes the
                    // bytes to disk before the swap.
                    pending = true; file.Write(bytes, 0, bytes.Length); file.Flush(true);
                }
                // Replace swaps an existing pair file in one step; Move is used when none exists
                // yet.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                // Cleared after the rename, so the finally block does not delete the published
                // file.
                pending = false;
            }
            catch (Exception) { throw new IOException("לא ניתן לשמור את קוד החיבור במחשב הזה. יש לבדוק הרשאות כתיבה."); }
            finally { if (pending) { try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }

        // Layout: ASCII "SLK1" type | 16 random IV | AES-256-CBC over one byte machine-name length,
        // one reserved zero byte, UTF-8 machine name, and the inner snapshot ZIP | authentication
        // tag over the complete type/IV/ciphertext envelope.
        byte[] Pack(string scope, string machine, byte[] bytes)
        {
            if (bytes == null || bytes.Length < 1 || bytes.Length > MaxSnapshot)
                throw new InvalidDataException("גודל השמירה אינו מתאים לסנכרון.");
            var machineBytes = Utf8.GetBytes(machine);
            // The name's byte length must fit in the single length byte written into the
            // plaintext.
            if (machineBytes.Length < 1 || machineBytes.Length > 255)
                throw new InvalidDataException("שם המחשב אינו תקין.");
            using (var outer = new MemoryStream(bytes.Length + machineBytes.Length + 80))
            using (var aes = Aes.Create())
            {
                aes.Key = Derive(scope + "/aes-256-cbc");
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // A fresh random IV for every upload; it is stored in clear right after the type
                // marker.
                aes.GenerateIV();
                var envelope = Utf8.GetBytes("SLK1");
                outer.Write(envelope, 0, envelope.Length);
                outer.Write(aes.IV, 0, 16);
                using (var encryptor = aes.CreateEncryptor())
                using (var stream = new CryptoStream(outer, encryptor, CryptoStreamMode.Write, true))
                {
                    stream.WriteByte((byte)machineBytes.Length);
                    stream.WriteByte(0);
                    stream.Write(machineBytes, 0, machineBytes.Length);
                    stream.Write(bytes, 0, bytes.Length);
                    // FlushFinalBlock writes the PKCS7 padding, so the ciphertext is a whole
                    // number of 16-byte blocks, at least one.
                    stream.FlushFinalBlock();
                }
                using (var mac = new HMACSHA256(Derive(scope + "/auth")))
                {
                    // GetBuffer can be longer than the data, so only outer.Length bytes are
                    // authenticated: the type, IV and ciphertext.
                    var tag = mac.ComputeHash(outer.GetBuffer(), 0, (int)outer.Length);
                    outer.Write(tag, 0, tag.Length);
                }
                return outer.ToArray();
            }
        }
        static bool SameBytes(byte[] a, int start, byte[] b)
        {
            int diff = 0;
            // Collects every byte difference without exiting early, so timing does not depend on
            // where the first mismatch sits; b.Length sets how many bytes are compared.
            for (int i = 0; i < b.Length; i++) diff |= a[start + i] ^ b[i];
            return diff == 0;
        }

        // Authenticate the complete envelope first, then decrypt. CryptographicException therefore
        // means hostile or corrupt content.
        Remote Unpack(string scope, byte[] body, string revision)
        {
            // 68 bytes is the type, IV, tag and one cipher block; after subtracting the 52 fixed
            // bytes, whole 16-byte blocks must remain, so 84 passes and 83 fails.
            if (body == null || body.Length < 4 + 16 + 32 + 16 || body.Length > MaxResponse ||
                ((body.Length - 52) % 16) != 0)
                throw new InvalidDataException(IntegrityError);
            int tagStart = body.Length - 32;
            using (var mac = new HMACSHA256(Derive(scope + "/auth")))
            {
                var expected = mac.ComputeHash(body, 0, tagStart);
                // The tag is checked before the type marker and before any decryption, so a wrong
                // key or an altered byte is reported as IntegrityError without reaching the
                // cipher.
                if (!SameBytes(body, tagStart, expected) || !SameBytes(body, 0, Utf8.GetBytes("SLK1")))
                    throw new InvalidDataException(IntegrityError);
            }
            try
            {
                var iv = new byte[16];
                Buffer.BlockCopy(body, 4, iv, 0, iv.Length);
                using (var aes = Aes.Create())
                {
                    aes.Key = Derive(scope + "/aes-256-cbc");
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    byte[] plain;
                    using (var decryptor = aes.CreateDecryptor())
                        plain = decryptor.TransformFinalBlock(body, 4 + 16, tagStart - (4 + 16));
                    // Needs at least four bytes: the length byte, the reserved zero, one name byte
                    // and one snapshot byte; a zero name length is refused.
                    if (plain.Length < 4 || plain[0] == 0 || plain[1] != 0)
                        throw new InvalidDataException(IntegrityError);
                    // For example, 10 plaintext bytes with a name length of 5 leave 10 - 2 - 5 = 3
                    // snapshot bytes; a name length larger than the plaintext makes this negative
                    // and fails below.
                    int payloadLength = plain.Length - 2 - plain[0];
                    if (payloadLength < 1 || payloadLength > MaxSnapshot)
                        throw new InvalidDataException(IntegrityError);
                    // Utf8 throws on invalid sequences, and the DecoderFallbackException catch
                    // turns that into IntegrityError.
                    var machine = Utf8.GetString(plain, 2, plain[0]);
                    foreach (char c in machine)
                    {
                        UnicodeCategory cat = char.GetUnicodeCategory(c);
                        // Control and format characters in the name fail the whole download
                        // instead of being displayed.
                        if (char.IsControl(c) || cat == UnicodeCategory.Format)
                            throw new InvalidDataException(IntegrityError);
                    }
                    var snapshot = new byte[payloadLength];
                    Buffer.BlockCopy(plain, plain.Length - payloadLength, snapshot, 0, payloadLength);
                    return new Remote { Machine = machine, Revision = revision, Bytes = snapshot };
                }
            }
            catch (CryptographicException) { throw new InvalidDataException(IntegrityError); }
            catch (DecoderFallbackException) { throw new InvalidDataException(IntegrityError); }
        }

        static string ValidateId(string id)
        {
            Guid g;
            // Accepts only the 36-character hyphenated GUID form.
            if (id == null || id.Length != 36 || !Guid.TryParseExact(id, "D", out g))
                throw new InvalidDataException(ServerError);
            return id;
        }
        static string ReadTag(string tag)
        {
            // The ETag must be exactly a GUID in quotes: 38 characters, with a quote at each end.
            if (tag == null || tag.Length != 38 || tag[0] != '"' || tag[37] != '"')
                throw new InvalidDataException(ServerError);
            return ValidateId(tag.Substring(1, 36));
        }
        static byte[] ReadLimited(Stream stream, long expected)
        {
            // expected is the Content-Length, or -1 when absent; zero, or a declared size over the
            // cap, is rejected before reading.
            if (expected > MaxResponse || expected == 0) throw new InvalidDataException(ServerError);
            using (var ms = new MemoryStream(expected > 0 ? (int)expected : 8192))
            {
                var b = new byte[64 * 1024];
                int n;
                while ((n = stream.Read(b, 0, b.Length)) > 0)
                {
                    // Never trust a missing Content-Length. A crafted response may stream forever;
                    // stop as soon as the raw response bound is exceeded.
                    if (ms.Length + n > MaxResponse)
                        throw new InvalidDataException(ServerError);
                    ms.Write(b, 0, n);
                }
                // When a length was declared, the body must match it exactly, so a truncated
                // transfer is an error.
                if (expected >= 0 && ms.Length != expected)
                    throw new InvalidDataException(ServerError);
                return ms.ToArray();
            }
        }
        // Hebrew guidance instead of raw server text: the person needs to know what to DO next.
        static Exception StatusError(int status)
        {
            // Status 0, which Request uses when there is no HTTP response, falls through to the
            // network message.
            switch (status)
            {
                case 401: case 403:
                    return new UnauthorizedAccessException("קוד החיבור לא התקבל. יש לבדוק שהקוד הועתק מהמחשב המחובר.");
                case 409: case 412:
                    return new RevisionChangedException();
                case 413:
                    return new InvalidDataException("השמירה גדולה מדי עבור שירות הסנכרון.");
                case 429:
                    return new IOException("נשלחו יותר מדי בקשות. כדאי להמתין דקה ולרענן.");
                default:
                    return new IOException(NetworkError);
            }
        }

        // Both the overall request and each read or write are bounded by a timeout.
        System.Net.HttpWebRequest BuildRequest(string scope, string verb, byte[] payload, string expectedId)
        {
            // This assignment is process-wide and applies to every later connection made through
            // ServicePointManager.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var wr = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                (Environment.GetEnvironmentVariable("SAVELINK_ORIGIN") ?? Origin) + scope);
            wr.Method = verb;
            wr.UserAgent = "SaveLink/1.0 (Windows)";
            wr.AllowAutoRedirect = false; // Never resend the bearer token to another host.
            wr.UseDefaultCredentials = false; // Never send Windows credentials.
            wr.Timeout = 60000;
            wr.ReadWriteTimeout = 60000;
            // No caching, so HEAD and GET always reach the service and return the cloud's current
            // revision.
            wr.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            wr.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + Bearer;
            if (verb == "PUT")
            {
                wr.ContentType = "application/octet-stream";
                // The expected revision is sent as a quoted GUID, or as the quoted literal "empty"
                // when none is known; ValidateId throws on a malformed revision before anything is
                // sent.
                wr.Headers[System.Net.HttpRequestHeader.IfMatch] =
                    "\"" + (expectedId == null ? "empty" : ValidateId(expectedId)) + "\"";
                wr.ContentLength = payload.Length;
            }
            return wr;
        }

        // Returns the remote revision (ETag), and for GET also the body; null = empty cloud.
        string Request(string scope, string verb, byte[] payload, string expectedId, out byte[] body)
        {
            body = null;
            var wr = BuildRequest(scope, verb, payload, expectedId);
            try
            {
                if (payload != null)
                    using (var s = wr.GetRequestStream()) s.Write(payload, 0, payload.Length);
                using (var resp = (System.Net.HttpWebResponse)wr.GetResponse())
                {
                    int status = (int)resp.StatusCode;
                    // 204 means no save for GET and HEAD; for PUT it falls through to StatusError.
                    if (status == 204 && verb != "PUT") return null; // empty cloud
                    if (status != 200 || verb == "DELETE") throw StatusError(status);
                    // Every accepted 200 must carry a valid ETag, including a PUT, whose ETag is
                    // the new revision.
                    string etag = ReadTag(resp.Headers[System.Net.HttpResponseHeader.ETag]);
                    if (verb == "GET")
                        using (var stream = resp.GetResponseStream()) body = ReadLimited(stream, resp.ContentLength);
                    return etag;
                }
            }
            catch (System.Net.WebException x)
            {
                // HttpWebRequest reports non-success statuses as WebException; the status is
                // mapped and the error response disposed, and with no response at all, status 0
                // gives the network message.
                var r = x.Response as System.Net.HttpWebResponse;
                try { throw StatusError(r == null ? 0 : (int)r.StatusCode); }
                finally { if (r != null) r.Dispose(); }
            }
            catch (IOException) { throw new IOException(NetworkError); }
        }
        Remote Get(string scope)
        {
            byte[] body;
            string revision = Request(scope, "GET", null, null, out body);
            // A null revision means the cloud is empty, so there is nothing to unpack.
            if (revision == null) return null;
            return Unpack(scope, body, revision);
        }
        // HEAD is the cheap way to ask "did the cloud change?" without downloading anything.
        string Head(string scope)
        {
            byte[] body;
            // Returns the current ETag, or null when the cloud is empty.
            return Request(scope, "HEAD", null, null, out body);
        }
        string Upload(string scope, string machine, byte[] bytes, string expectedRevision)
        {
            byte[] body;
            // Pack runs before any request, so a size or name error throws without contacting the
            // service.
            return Request(scope, "PUT", Pack(scope, machine, bytes), expectedRevision, out body);
        }
        public Remote Fetch() { return Get(Latest); }
        public string Put(byte[] bytes, string expectedRevision)
        {
            // Records this computer's name inside the encrypted payload; the returned revision is
            // the expected revision for the next upload.
            return Upload(Latest, Environment.MachineName, bytes, expectedRevision);
        }
        /// <summary>
        /// An empty cloud also counts as current when the given revision is null, since both sides
        /// are then null.
        /// </summary>
        public bool IsCurrent(string revision) { return string.Equals(Head(Latest), revision, StringComparison.Ordinal); }
    }

    // One local save as the app sees it.
    public sealed class Snapshot
    {
        public byte[] Bytes;
        public string Id;
        public DateTime TimeUtc;
        public int Slots;
        public int Files;
        public long Size;
        public string Slot;
    }
}
