/*
 * Checks for, verifies and hands off signed updates to a local installation before the launcher
 * starts. CheckBeforeLaunch shows a modal dialog and runs CheckCore on a pool thread. CheckCore
 * finds the installation root, then either resumes a pending package or fetches the feed envelope
 * over certificate-pinned TLS. It verifies the envelope's RSA signature and sequence, stages
 * content-addressed blobs, and starts a copied worker process. That worker enters through
 * TryHandleWorker, waits for the launcher to exit, applies the package through
 * UpdateTransaction.Apply and restarts the launcher. The path helpers and the strict JSON
 * pre-check shared by all these steps reject reparse points, non-local roots, private files and
 * lenient JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VallaRel
{
    /// <summary>
    /// Every helper reports a problem by throwing, mostly InvalidDataException, IOException or
    /// CryptographicException, and never by returning a status. Callers decide which of these end
    /// the update quietly.
    /// </summary>
    internal static class AutoUpdate
    {
        internal const int MinimumSequence = 1;
        /// <summary>
        /// 768 KiB, which is 786432 bytes. It caps the feed download, stored envelopes read from
        /// disk and the serializer's MaxJsonLength.
        /// </summary>
        internal const int EnvelopeLimit = 768 * 1024;
        /// <summary>
        /// 512 KiB of decoded payload bytes. The cap is checked after base64 decoding and before
        /// the signature is verified.
        /// </summary>
        internal const int PayloadLimit = 512 * 1024;
        /// <summary>
        /// Uninstall key under HKLM. RegisteredRoot reads its InstallLocation and DisplayName
        /// values from both the 64-bit and the 32-bit registry view.
        /// </summary>
        internal const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C247E012-A44D-42D6-9191-5DCC435A1331}_is1";
        /// <summary>
        /// The second argument makes decoding throw on invalid UTF-8 instead of substituting
        /// replacement characters. The text checked by JsonCheck is therefore exactly what the
        /// bytes hold.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Returns 64 lowercase hex characters. This is the same form that Digest accepts and that
        /// manifest sha256 fields are compared against ordinally.
        /// </summary>
        internal static string HashBytes(byte[] value)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(value));
        }

        private static string Hex(byte[] value)
        {
            // BitConverter yields "AB-CD-…"; removing dashes and lowercasing gives "abcd…".
            return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
        }

        internal static string HashFile(string path)
        {
            // Requires an existing regular file that is not a reparse point. A missing path throws
            // from File.GetAttributes.
            Ordinary(path, false);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(stream));
        }

        internal static byte[] ReadSmall(string path, int limit)
        {
            Ordinary(path, false);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The accepted length is 1 to limit inclusive, so an empty file is rejected as
                // well as an oversized one.
                if (stream.Length < 1 || stream.Length > limit)
                    throw new InvalidDataException("File length");
                byte[] value = new byte[(int)stream.Length];
                int offset = 0, count;
                // Read may return fewer bytes than requested, so the loop continues until the
                // buffer is full or the stream ends.
                while (offset < value.Length && (count = stream.Read(value, offset, value.Length - offset)) > 0)
                    offset += count;
                // Catches a file that shrank (offset short) or grew (an extra byte is readable)
                // after Length was taken.
                if (offset != value.Length || stream.ReadByte() != -1)
                    throw new InvalidDataException("Short file");
                return value;
            }
        }

        /// <summary>
        /// When directory is true the path must be a directory; when false it must not be one.
        /// Reparse points fail in both cases. For example, expecting a file (false) on a directory
        /// gives (false)==false, which throws. A missing path throws FileNotFoundException or
        /// DirectoryNotFoundException, and SafePath relies on that.
        /// </summary>
        internal static void Ordinary(string path, bool directory)
        {
            FileAttributes value = File.GetAttributes(path);
            if ((value & FileAttributes.ReparsePoint) != 0 || ((value & FileAttributes.Directory) == 0) == directory)
                throw new InvalidDataException("Ordinary path required");
        }

        internal static string Canonical(string root)
        {
            // Trimming the trailing separator turns "C:\Games\" into "C:\Games", so later
            // Path.Combine and prefix comparisons see one form.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // Only drive-letter paths with at least one character after "X:\" pass. A bare drive
            // ("C:" after trimming) and UNC paths such as "\\host\share" (root[1] is '\\') are
            // rejected.
            if (root.Length < 4 || root[1] != ':' || root[2] != '\\')
                throw new InvalidDataException("Local installation required");
            // Checks every ancestor up to the drive root, so no directory on the way may be a
            // reparse point.
            for (DirectoryInfo cursor = new DirectoryInfo(root); cursor != null; cursor = cursor.Parent)
                Ordinary(cursor.FullName, true);
            return root;
        }

        /// <summary>
        /// Manifest paths use forward slashes, hold at most 240 characters and use only ASCII
        /// letters, digits, underscore, dot, space, slash and hyphen.
        /// </summary>
        internal static void ValidateRelative(string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.Length > 240 || !Regex.IsMatch(relative, @"\A[A-Za-z0-9_. /-]+\z"))
                throw new InvalidDataException("Managed path");
            string[] parts = relative.Split('/');
            foreach (string part in parts)
            {
                // Rejects empty segments (leading, trailing or doubled slashes), "." and "..",
                // names that start or end with a dot, and trailing spaces. Reserved device names
                // are rejected even with an extension: "nul.txt" splits to "nul" and fails.
                if (part.Length == 0 || part.StartsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) ||
                    Regex.IsMatch(part.Split('.')[0], @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Ambiguous managed path");
                string lowerPart = part.ToLowerInvariant();
                // These configuration names are blocked in any segment and in any letter case.
                if (lowerPart == "server.env" || lowerPart == "client-installation.json" || lowerPart == "client-enrollment.json" ||
                    lowerPart.StartsWith("remote-client", StringComparison.Ordinal))
                    throw new InvalidDataException("Private configuration");
            }
            string first = parts[0].ToLowerInvariant();
            // Only the first segment is tested, so "Game/data/x" is allowed while "Data/x" is not.
            if (first == "data" || first == "logs" || first == "config" || first == "updates")
                throw new InvalidDataException("Private directory");
            // The suffix test ignores case, but the two exemptions must match exactly, so
            // "game/ca.pem" is still rejected.
            if (Regex.IsMatch(relative, @"\.(pem|pfx|p12|key)\z", RegexOptions.IgnoreCase) &&
                relative != "Game/ANet.key" && relative != "Game/ca.pem")
                throw new InvalidDataException("Private key");
        }

        /// <summary>
        /// Builds the Windows path one segment at a time under the canonical root. Each existing
        /// intermediate component must be a plain directory and the final one a plain file.
        /// allowMissing only tolerates a missing final component; a missing intermediate directory
        /// still throws.
        /// </summary>
        internal static string SafePath(string root, string relative, bool allowMissing)
        {
            ValidateRelative(relative);
            root = Canonical(root);
            string current = root;
            string[] parts = relative.Split('/');
            for (int index = 0; index < parts.Length; index++)
            {
                current = Path.Combine(current, parts[index]);
                try { Ordinary(current, index < parts.Length - 1); }
                catch (FileNotFoundException) { if (index != parts.Length - 1 || !allowMissing) throw; }
                catch (DirectoryNotFoundException) { if (index != parts.Length - 1 || !allowMissing) throw; }
            }
            return current;
        }

        /// <summary>
        /// Exactly 64 lowercase hex digits. Uppercase digests are rejected, which keeps string
        /// comparison with Hex output exact.
        /// </summary>
        internal static bool Digest(string value)
        {
            return value != null && Regex.IsMatch(value, @"\A[0-9a-f]{64}\z");
        }

        /// <summary>
        /// Recursive-descent validator run before JavaScriptSerializer, which it does not replace.
        /// It enforces the JSON grammar, decoded-name uniqueness per object, a nesting limit and no
        /// trailing data. It builds no value.
        /// </summary>
        private sealed class JsonCheck
        {
            /// <summary>
            /// at is the single cursor shared by every method; each method advances it past what it
            /// consumed.
            /// </summary>
            private readonly string source; private int at;
            internal JsonCheck(string text) { source = text; }
            private void Space() { while (at < source.Length && (source[at] == ' ' || source[at] == '\r' || source[at] == '\n' || source[at] == '\t')) at++; }
            private void Need(char c) { Space(); if (at >= source.Length || source[at++] != c) throw new InvalidDataException("JSON grammar"); }
            private string StringValue()
            {
                // start is taken after whitespace and before Need consumes the opening quote, so
                // the substring decoded below includes both quotes.
                Space(); int start = at; Need('"'); bool closed = false;
                while (at < source.Length)
                {
                    char c = source[at++];
                    if (c == '"') { closed = true; break; }
                    if (c < 32) throw new InvalidDataException("JSON control");
                    if (c == '\\')
                    {
                        if (at >= source.Length) throw new InvalidDataException("JSON escape"); c = source[at++];
                        if (c == 'u') { for (int i = 0; i < 4; i++) { if (at >= source.Length || !Uri.IsHexDigit(source[at++])) throw new InvalidDataException("JSON unicode"); } }
                        else if ("\"\\/bfnrt".IndexOf(c) < 0) throw new InvalidDataException("JSON escape");
                    }
                }
                if (!closed) throw new InvalidDataException("JSON string");
                return new JavaScriptSerializer().Deserialize<string>(source.Substring(start, at - start));
            }
            private void Value(int depth)
            {
                // The top-level value has depth 0, so the 21st nested container level is the
                // deepest accepted. This stays under the serializer's RecursionLimit of 24.
                Space(); if (depth > 20 || at >= source.Length) throw new InvalidDataException("JSON depth");
                char c = source[at];
                if (c == '"') { StringValue(); return; }
                // Member names are unique per object and compared ordinally, so "a" and "A" are
                // both allowed.
                if (c == '{') { at++; Space(); HashSet<string> names = new HashSet<string>(StringComparer.Ordinal); if (at < source.Length && source[at] == '}') { at++; return; }
                    while (true) { string name = StringValue(); if (!names.Add(name)) throw new InvalidDataException("Duplicate JSON member"); Need(':'); Value(depth + 1); Space(); if (at < source.Length && source[at] == '}') { at++; return; } Need(','); }
                }
                if (c == '[') { at++; Space(); if (at < source.Length && source[at] == ']') { at++; return; }
                    while (true) { Value(depth + 1); Space(); if (at < source.Length && source[at] == ']') { at++; return; } Need(','); }
                }
                // A bare token runs until a delimiter or whitespace. The whole token must then be
                // a JSON literal, so "01", "+1", "1.", "NaN" and "True" are rejected.
                int start = at; while (at < source.Length && ",]} \r\n\t".IndexOf(source[at]) < 0) at++;
                if (!Regex.IsMatch(source.Substring(start, at - start), @"\A(true|false|null|-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?)\z")) throw new InvalidDataException("JSON literal");
            }
            /// <summary>
            /// Value and trailing-data checks share the cursor, so each instance must be used for a
            /// single Check.
            /// </summary>
            internal void Check() { Value(0); Space(); if (at != source.Length) throw new InvalidDataException("JSON trailing data"); }
        }

        internal static Dictionary<string, object> JsonObject(byte[] raw, params string[] keys)
        {
            // Invalid UTF-8 throws here because of the throwing encoder.
            string text = Utf8.GetString(raw);
            new JsonCheck(text).Check();
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = EnvelopeLimit, RecursionLimit = 24 };
            // The grammar check above runs first. A non-object root, such as an array or a string,
            // yields null and is rejected.
            Dictionary<string, object> value = serializer.DeserializeObject(text) as Dictionary<string, object>;
            if (value == null) throw new InvalidDataException("JSON object");
            // Passing no keys skips the shape check and returns whatever object was parsed.
            if (keys.Length != 0) Shape(value, keys);
            return value;
        }

        private static void Shape(Dictionary<string, object> value, params string[] keys)
        {
            // Equal count plus presence of every key means the object has exactly these members
            // and no extras.
            if (value.Count != keys.Length) throw new InvalidDataException("JSON shape");
            foreach (string key in keys) if (!value.ContainsKey(key)) throw new InvalidDataException("JSON field");
        }

        private static string StringField(Dictionary<string, object> value, string key)
        {
            // A JSON null, number, array or object in this field fails just like a missing string.
            string result = value[key] as string; if (result == null) throw new InvalidDataException("String field"); return result;
        }

        private static long Integer(Dictionary<string, object> value, string key, long min, long max)
        {
            // Only values the serializer produced as int or long are accepted; any other boxed
            // type fails. The bounds are inclusive.
            object raw = value[key]; if (!(raw is int) && !(raw is long)) throw new InvalidDataException("Integer field");
            long result = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            if (result < min || result > max) throw new InvalidDataException("Integer bounds"); return result;
        }

        /// <summary>
        /// Two layers: an outer envelope with a base64 payload and signature, and a signed inner
        /// release description. The signature is checked over the raw payload bytes before the
        /// payload is parsed. Each later step in this file calls Verify again on any envelope it
        /// reads back from disk.
        /// </summary>
        internal static UpdateRelease Verify(byte[] envelope)
        {
            if (envelope == null || envelope.Length < 1 || envelope.Length > EnvelopeLimit)
                throw new InvalidDataException("Envelope bounds");
            Dictionary<string, object> outer = JsonObject(envelope, "version", "keyId", "algorithm", "payload", "signature");
            // Only envelope version 1, the configured key id and RS256 are accepted. Anything else
            // is rejected before any decoding.
            if (Integer(outer, "version", 1, 1) != 1 || StringField(outer, "keyId") != UpdateTrust.KeyId ||
                StringField(outer, "algorithm") != "RS256") throw new InvalidDataException("Unknown update trust");
            string payloadText = StringField(outer, "payload"), signatureText = StringField(outer, "signature");
            // Malformed base64 throws FormatException here.
            byte[] payload = Convert.FromBase64String(payloadText), signature = Convert.FromBase64String(signatureText);
            // 384 bytes is the signature size for a 3072-bit modulus. Re-encoding and comparing
            // requires canonical base64 with no whitespace or alternate padding, so each envelope
            // has exactly one accepted text form.
            if (payload.Length == 0 || payload.Length > PayloadLimit || signature.Length != 384 ||
                Convert.ToBase64String(payload) != payloadText || Convert.ToBase64String(signature) != signatureText)
                throw new InvalidDataException("Signed lengths");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of persistent key-container storage.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(UpdateTrust.PublicModulusBase64), Exponent = Convert.FromBase64String(UpdateTrust.PublicExponentBase64) });
                // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the
                // SHA-256 of the payload bytes.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Update signature");
            }
            // The payload is parsed only after its signature is verified, and it must have exactly
            // these seven members.
            Dictionary<string, object> value = JsonObject(payload, "version", "product", "channel", "sequence", "release", "files", "remove");
            UpdateRelease release = new UpdateRelease {
                version = (int)Integer(value, "version", 1, 1), product = StringField(value, "product"),
                channel = StringField(value, "channel"), sequence = (int)Integer(value, "sequence", 1, int.MaxValue),
                release = StringField(value, "release")
            };
            // Product and channel must equal fixed strings. The release label starts with a digit
            // and is 1 to 64 characters long.
            if (release.product != "landato-test" || release.channel != "stable" ||
                !Regex.IsMatch(release.release, @"\A[0-9][0-9A-Za-z._-]{0,63}\z")) throw new InvalidDataException("Update product");
            // The serializer produces JSON arrays as object[]. At least 1 file entry is required,
            // and removals may be empty; both are capped at 512.
            object[] files = value["files"] as object[], removals = value["remove"] as object[];
            if (files == null || files.Length < 1 || files.Length > 512 || removals == null || removals.Length > 512)
                throw new InvalidDataException("Update count");
            // Case-insensitive, matching Windows paths, so "Game/a.dll" and "game/A.dll" count as
            // duplicates. Removal paths are added to the same set, so a path cannot be both
            // shipped and removed.
            HashSet<string> managed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<UpdateFile> rows = new List<UpdateFile>();
            foreach (object raw in files)
            {
                Dictionary<string, object> row = raw as Dictionary<string, object>;
                if (row == null) throw new InvalidDataException("File row"); Shape(row, "path", "size", "sha256");
                // Each file entry has exactly path, size and sha256. Size ranges from 0 to
                // 536870912 bytes (512 MiB), the same cap StagePackage passes to Download.
                UpdateFile file = new UpdateFile { path = StringField(row, "path"), size = Integer(row, "size", 0, 536870912L), sha256 = StringField(row, "sha256") };
                ValidateRelative(file.path); if (!managed.Add(file.path) || !Digest(file.sha256)) throw new InvalidDataException("Duplicate file or digest"); rows.Add(file);
            }
            List<UpdateRemoval> deletions = new List<UpdateRemoval>();
            foreach (object raw in removals)
            {
                Dictionary<string, object> row = raw as Dictionary<string, object>;
                if (row == null) throw new InvalidDataException("Removal row"); Shape(row, "path", "sha256");
                string path = StringField(row, "path"); object[] digestsRaw = row["sha256"] as object[];
                // Only one fixed executable path may be listed for removal, with 1 to 32 candidate
                // digests. Current treats that file as outdated only when its hash matches one of
                // them.
                if (path != "Landato-Test.exe" || !managed.Add(path) || digestsRaw == null || digestsRaw.Length < 1 || digestsRaw.Length > 32) throw new InvalidDataException("Unsupported removal");
                List<string> digests = new List<string>();
                foreach (object item in digestsRaw) { string digest = item as string; if (!Digest(digest)) throw new InvalidDataException("Removal digest"); digests.Add(digest); }
                deletions.Add(new UpdateRemoval { path = path, sha256 = digests.ToArray() });
            }
            release.files = rows.ToArray(); release.remove = deletions.ToArray();
            return release;
        }

        /// <summary>
        /// Rejects rollback against the envelope recorded under the update directory. With no
        /// record, any verified envelope passes. For example, with a stored sequence of 7: incoming
        /// 6 throws, incoming 7 with different bytes throws, identical bytes pass, and 8 passes.
        /// </summary>
        internal static void CheckSequence(string root, byte[] incoming)
        {
            UpdateRelease release = Verify(incoming);
            string path = Path.Combine(root, ".landato-update", "installed-envelope.json");
            if (!File.Exists(path)) return;
            // Checks that the record's directory chain has no reparse points before the record is
            // read.
            Canonical(Path.GetDirectoryName(path));
            byte[] storedBytes = ReadSmall(path, EnvelopeLimit);
            UpdateRelease stored = Verify(storedBytes);
            if (release.sequence < stored.sequence || (release.sequence == stored.sequence && HashBytes(incoming) != HashBytes(storedBytes)))
                throw new InvalidDataException("Update sequence was already used");
        }

        internal static string RegisteredRoot()
        {
            // The 64-bit view is tried first. The first view with a matching display name and a
            // non-empty location decides the result.
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in views)
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = baseKey.OpenSubKey(RegistryPath))
            {
                if (key == null) continue;
                string value = key.GetValue("InstallLocation") as string, name = key.GetValue("DisplayName") as string;
                if (string.IsNullOrEmpty(value) || name == null || !name.StartsWith("Landato Test", StringComparison.Ordinal)) continue;
                // The registered location must be a canonical local root holding both the manifest
                // and the game executable. A failing check throws rather than moving on to the
                // other view.
                string root = Canonical(value); SafePath(root, "client-payload-manifest.json", false); SafePath(root, "Game/landato.exe", false); return root;
            }
            return null;
        }

        /// <summary>
        /// Minimal HTTP/1.1 GET over TLS 1.2 to the fixed server address, writing the body to
        /// destination. Only the feed path or the blob prefix followed by a digest is requested.
        /// expected -1 means any length up to limit.
        /// </summary>
        private static void Download(string path, Stream destination, long expected, long limit, Action<long> progress)
        {
            if (path != UpdateTrust.FeedPath && (!path.StartsWith(UpdateTrust.BlobPrefix, StringComparison.Ordinal) ||
                !Digest(path.Substring(UpdateTrust.BlobPrefix.Length)))) throw new InvalidDataException("Update endpoint");
            using (TcpClient socket = new TcpClient())
            using (System.Threading.Timer wall = new System.Threading.Timer(delegate { socket.Close(); }, null, path == UpdateTrust.FeedPath ? 20000 : 600000, Timeout.Infinite))
            {
                // Connects to the configured address rather than resolving Host, and waits at most
                // 5 s for the connection.
                var connecting = socket.BeginConnect(UpdateTrust.ServerAddress, 443, null, null);
                using (WaitHandle ready = connecting.AsyncWaitHandle)
                if (!ready.WaitOne(5000)) throw new IOException("Update connection timeout");
                // EndConnect rethrows any connection failure that the wait did not report.
                socket.EndConnect(connecting); socket.ReceiveTimeout = 15000; socket.SendTimeout = 15000;
                using (SslStream tls = new SslStream(socket.GetStream(), false, delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors) {
                    // The server certificate is accepted only when its SHA-256 matches
                    // UpdateTrust.CertificateSha256; chain policy errors are ignored. Replacing the
                    // server certificate requires changing that value.
                    return cert != null && HashBytes(cert.GetRawCertData()) == UpdateTrust.CertificateSha256; }))
                {
                    tls.ReadTimeout = 15000; tls.WriteTimeout = 15000;
                    // Host is used as the TLS server name; certificate revocation checking is off.
                    tls.AuthenticateAsClient(UpdateTrust.Host, null, SslProtocols.Tls12, false);
                    // Identity encoding and Connection: close mean the body is raw bytes delimited
                    // only by Content-Length.
                    byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + UpdateTrust.Host + "\r\nUser-Agent: VallaRel/2\r\nAccept-Encoding: identity\r\nConnection: close\r\n\r\n");
                    tls.Write(request, 0, request.Length); tls.Flush();
                    List<byte> header = new List<byte>();
                    // Reads the header one byte at a time until CR LF CR LF. States 0 and 2 expect
                    // CR, and states 1 and 3 expect LF. A stray CR returns to state 1 and any
                    // other byte to 0. For example, "\r\n\r\r" ends in state 1. The header is
                    // capped at 16384 bytes.
                    for (int state = 0; state != 4; ) { int raw = tls.ReadByte(); if (raw < 0 || header.Count >= 16384) throw new IOException("Update response header"); header.Add((byte)raw);
                        int ch = state % 2 == 0 ? 13 : 10; state = raw == ch ? state + 1 : raw == 13 ? 1 : 0; }
                    // The header ends with CRLFCRLF, so the split leaves trailing empty strings;
                    // the loop below stops at the first one.
                    string[] lines = Encoding.ASCII.GetString(header.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // Only an exact 200 OK status line is accepted; redirects and other status
                    // codes fail.
                    if (lines[0] != "HTTP/1.1 200 OK" && lines[0] != "HTTP/1.0 200 OK") throw new IOException("Update unavailable");
                    long contentLength = -1; HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int index = 1; index < lines.Length && lines[index].Length != 0; index++)
                    {
                        int split = lines[index].IndexOf(':'); if (split < 1) throw new IOException("Update header");
                        string name = lines[index].Substring(0, split), value = lines[index].Substring(split + 1).Trim();
                        if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        { if (!seen.Add(name) || !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out contentLength)) throw new IOException("Update length"); }
                        // Any transfer or content coding is refused, so chunked responses are not
                        // read.
                        if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) || name.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase)) throw new IOException("Encoded update");
                    }
                    // For example, a blob expected at 1000 bytes with Content-Length 1001 fails
                    // before any body byte is read.
                    if (contentLength < 0 || contentLength > limit || (expected >= 0 && contentLength != expected)) throw new IOException("Update size mismatch");
                    byte[] buffer = new byte[65536]; long total = 0; Stopwatch age = Stopwatch.StartNew();
                    while (total < contentLength) { if (age.Elapsed.TotalMinutes > 10) throw new IOException("Update download timeout"); int count = tls.Read(buffer, 0, (int)Math.Min(buffer.Length, contentLength - total));
                        // A zero read before the full length means the server closed early.
                        // progress receives the cumulative byte count.
                        if (count == 0) throw new IOException("Incomplete update"); destination.Write(buffer, 0, count); total += count; if (progress != null) progress(total); }
                    destination.Flush();
                }
            }
        }

        internal static string UpdateDirectory(string root)
        {
            // Creates the update directory under the canonical root if needed. The returned path
            // has passed Canonical, so it is not a reparse point.
            root = Canonical(root); string path = Path.Combine(root, ".landato-update");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path); return Canonical(path);
        }

        /// <summary>
        /// Creates a fresh staged/&lt;32 hex&gt; package holding envelope.json and a blobs
        /// directory, with files named by their SHA-256. Each blob is either copied from a matching
        /// installed file or downloaded, then checked again from disk. Returns the package path.
        /// </summary>
        private static string StagePackage(string root, byte[] envelope, UpdateRelease release, Action<string> status)
        {
            string updateDirectory = UpdateDirectory(root), staged = Path.Combine(updateDirectory, "staged");
            if (!Directory.Exists(staged)) Directory.CreateDirectory(staged); Canonical(staged);
            string package = Path.Combine(staged, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(package); Canonical(package);
            string blobs = Path.Combine(package, "blobs"); Directory.CreateDirectory(blobs);
            using (FileStream envelopeOut = new FileStream(Path.Combine(package, "envelope.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { envelopeOut.Write(envelope, 0, envelope.Length); envelopeOut.Flush(true); }
            int done = 0;
            foreach (UpdateFile file in release.files)
            {
                // done counts every entry, including skipped ones, so the status numbering follows
                // manifest order.
                done++; string blob = Path.Combine(blobs, file.sha256);
                // The blobs directory is new for this package, so an existing blob can only come
                // from an earlier entry with the same digest that was already checked in this
                // loop.
                if (File.Exists(blob)) continue;
                status("Güncelleme indiriliyor (" + done + "/" + release.files.Length + ")");
                string current = SafePath(root, file.path, true); bool copied = false;
                // An installed file with matching size and hash is reused instead of downloaded.
                // SafePath allows this file to be missing.
                if (File.Exists(current) && new FileInfo(current).Length == file.size && HashFile(current) == file.sha256)
                { File.Copy(current, blob, false); copied = true; }
                if (!copied)
                using (FileStream output = new FileStream(blob, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    int percentage = -1;
                    Download(UpdateTrust.BlobPrefix + file.sha256, output, file.size, 536870912L, delegate (long written) {
                        // For example, a 2000-byte file at 500 written bytes gives 25. A zero-size
                        // file reports 100, avoiding division by zero, and status is only sent
                        // when the percentage changes.
                        int percent = file.size == 0 ? 100 : (int)(written * 100 / file.size);
                        if (percent != percentage) { percentage = percent; status("Güncelleme indiriliyor · %" + percent); }
                    });
                    output.Flush(true);
                }
                // Both copied and downloaded blobs are re-measured and re-hashed from disk before
                // the package is used.
                if (new FileInfo(blob).Length != file.size || HashFile(blob) != file.sha256) throw new CryptographicException("Downloaded file hash");
            }
            return package;
        }

        /// <summary>
        /// True only when every listed file exists with the right size and hash, and no listed
        /// removal target still has a listed digest. When the release contains the manifest, there
        /// must also be no layout retirements pending for it.
        /// </summary>
        private static bool Current(string root, UpdateRelease release)
        {
            byte[] envelope = null;
            foreach (UpdateFile file in release.files)
            {
                string path = SafePath(root, file.path, true);
                if (!File.Exists(path) || new FileInfo(path).Length != file.size || HashFile(path) != file.sha256) return false;
                // The manifest is read again to pass its bytes on. Those bytes are re-checked
                // because the file may differ from what was just hashed.
                if (file.path == "client-payload-manifest.json") { envelope = ReadSmall(path, EnvelopeLimit); if (envelope.Length != file.size || HashBytes(envelope) != file.sha256) return false; }
            }
            foreach (UpdateRemoval removal in release.remove)
            {
                string path = SafePath(root, removal.path, true);
                if (File.Exists(path) && Array.IndexOf(removal.sha256, HashFile(path)) >= 0) return false;
            }
            // When the release has no manifest entry, envelope stays null and the retirement check
            // is skipped.
            if (envelope != null && UpdateTransaction.HasLayoutRetirements(root, envelope)) return false;
            return true;
        }

        /// <summary>
        /// Windows argument parsing would treat a backslash before the closing quote as an escape
        /// and a quote inside as a delimiter, so both are refused.
        /// </summary>
        internal static string Quote(string value)
        {
            if (value.IndexOf('"') >= 0 || value.EndsWith("\\"))
                throw new InvalidDataException("Process argument");
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Chooses a launcher binary whose hash is pinned by a verified envelope, and copies it
        /// into a new workers/&lt;32 hex&gt; directory. That envelope is written next to it as
        /// worker-trust.json. The copy is then started with root, package, parent id and parent
        /// start time.
        /// </summary>
        private static void StartWorker(string root, string package)
        {
            string current = Assembly.GetExecutingAssembly().Location; Ordinary(current, false); string digest = HashFile(current);
            byte[] envelope = ReadSmall(Path.Combine(package, "envelope.json"), EnvelopeLimit);
            UpdateRelease release = Verify(envelope);
            // There are three cases. The running binary may be pinned by the incoming release.
            // Failing that, the incoming release's own launcher blob is used. Otherwise the
            // running binary must be pinned by the installed envelope, which then becomes the
            // trust file.
            if (!PinsLoader(release, digest))
            {
                UpdateFile copied = null;
                // Duplicate paths are rejected during Verify, so at most one entry matches.
                foreach (UpdateFile file in release.files) if (file.path == "VallaRel.exe") copied = file;
                if (copied != null)
                {
                    current = SafePath(package, "blobs/" + copied.sha256, false);
                    if (new FileInfo(current).Length != copied.size || HashFile(current) != copied.sha256)
                        throw new CryptographicException("Incoming worker copy");
                    digest = copied.sha256;
                }
                else
                {
                    // ReadSmall throws when no installed envelope exists, which ends the update
                    // with an error.
                    envelope = ReadSmall(Path.Combine(UpdateDirectory(root), "installed-envelope.json"), EnvelopeLimit);
                    if (!PinsLoader(Verify(envelope), digest)) throw new CryptographicException("Worker is not a published loader");
                }
            }
            string workerRoot = Path.Combine(UpdateDirectory(root), "workers");
            if (!Directory.Exists(workerRoot)) Directory.CreateDirectory(workerRoot); Canonical(workerRoot);
            string worker = Path.Combine(workerRoot, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(worker); Canonical(worker);
            // The worker directory is new, so the copy never overwrites a file. The copy is then
            // hashed because it is what actually runs.
            string trusted = Path.Combine(worker, "VallaRel.exe"); File.Copy(current, trusted, false);
            if (HashFile(trusted) != digest) throw new CryptographicException("Worker copy");
            // The trust file pins the worker's digest; CleanupWorkers verifies that pairing before
            // deleting anything.
            using (FileStream trust = new FileStream(Path.Combine(worker, "worker-trust.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { trust.Write(envelope, 0, envelope.Length); trust.Flush(true); }
            using (Process parent = Process.GetCurrentProcess())
            {
                // The start time, in UTC ticks, lets the worker confirm it is waiting on this
                // process even if its id is later reused.
                string arguments = "--apply-update " + Quote(root) + " " + Quote(package) + " " + parent.Id.ToString(CultureInfo.InvariantCulture) + " " +
                    parent.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
                using (Process process = Process.Start(new ProcessStartInfo(trusted, arguments) { UseShellExecute = false, WorkingDirectory = root, CreateNoWindow = true }))
                    if (process == null) throw new IOException("Update worker start");
            }
        }

        /// <summary>
        /// Ordinal comparison of the launcher entry's digest. Both sides are lowercase hex.
        /// </summary>
        private static bool PinsLoader(UpdateRelease release, string digest)
        {
            foreach (UpdateFile file in release.files) if (file.path == "VallaRel.exe" && file.sha256 == digest) return true;
            return false;
        }

        /// <summary>
        /// Removes leftover worker directories whose contents are exactly a launcher binary and a
        /// trust file. The trust envelope must verify and pin the binary's hash, and the binary
        /// must not be in use. Any failure leaves that directory in place and moves on.
        /// </summary>
        private static void CleanupWorkers(string root)
        {
            string workers = Path.Combine(UpdateDirectory(root), "workers"); if (!Directory.Exists(workers)) return; Canonical(workers);
            // Only names in Guid "N" form, as created by StartWorker, are considered.
            foreach (string directory in Directory.GetDirectories(workers)) if (Regex.IsMatch(Path.GetFileName(directory), @"\A[0-9a-f]{32}\z")) try { Canonical(directory);
                        string worker = Path.Combine(directory, "VallaRel.exe");
                        if (Directory.GetDirectories(directory).Length != 0 || Directory.GetFiles(directory).Length != 2) continue;
                        Ordinary(worker, false); string trust = Path.Combine(directory, "worker-trust.json");
                        if (!PinsLoader(Verify(ReadSmall(trust, EnvelopeLimit)), HashFile(worker))) continue;
                        // Opening with FileShare.None fails while the worker is running or open,
                        // so a live worker is skipped through the IOException handler.
                        using (FileStream exclusive = new FileStream(worker, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                        // Non-recursive delete, so it fails if anything new appeared in the
                        // directory.
                        File.Delete(worker); File.Delete(trust); Directory.Delete(directory, false); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (CryptographicException) { }
                    catch (ArgumentException) { }
        }

        /// <summary>
        /// Returns true when control has been handed off and the caller should exit; false lets the
        /// current files run. standalone is set when the workspace is not the installation root,
        /// meaning this copy runs from outside the installed tree.
        /// </summary>
        private static bool CheckCore(string workspace, Action<string> status, out bool standalone)
        {
            standalone = false;
            // A workspace containing the manifest is the root itself; otherwise the registered
            // installation is used.
            string root = File.Exists(Path.Combine(workspace, "client-payload-manifest.json")) ? Canonical(workspace) : RegisteredRoot();
            if (root == null) return false;
            standalone = !string.Equals(Canonical(workspace), root, StringComparison.OrdinalIgnoreCase);
            // A pending package takes priority and is resumed without contacting the server.
            string package = Path.Combine(UpdateDirectory(root), "pending");
            if (Directory.Exists(package))
            {
                Canonical(package); status("Güncelleme tamamlanıyor…"); StartWorker(root, package); return true;
            }
            // Leftover workers are cleared before the network check so each new worker starts
            // without older ones alongside.
            CleanupWorkers(root);
            status("Güncelleme kontrol ediliyor…");
            byte[] envelope;
            // Network failures let the installed launcher continue silently, but are rethrown for
            // a standalone copy. Verification and path errors propagate in both cases.
            try { using (MemoryStream buffer = new MemoryStream()) { Download(UpdateTrust.FeedPath, buffer, -1, EnvelopeLimit, null); envelope = buffer.ToArray(); } }
            catch (IOException) { if (standalone) throw; return false; }
            catch (SocketException) { if (standalone) throw; return false; }
            catch (ObjectDisposedException) { if (standalone) throw; return false; }
            // CheckSequence runs Verify again and compares against the recorded envelope.
            UpdateRelease release = Verify(envelope); CheckSequence(root, envelope);
            if (Current(root, release))
            {
                string installed = Path.Combine(UpdateDirectory(root), "installed-envelope.json");
                // When the files already match but the recorded envelope is missing or differs, a
                // package is still staged. Its blobs come from the installed files, and the worker
                // records the new envelope.
                if (!File.Exists(installed) || HashFile(installed) != HashBytes(envelope))
                { string refreshed = StagePackage(root, envelope, release, status); StartWorker(root, refreshed); return true; }
                // A standalone copy with everything current starts the installed launcher and
                // reports a handoff.
                if (standalone) using (Process.Start(new ProcessStartInfo(Path.Combine(root, "VallaRel.exe")) { UseShellExecute = false, WorkingDirectory = root })) { return true; }
                return false;
            }
            // Otherwise the changed files are staged and a worker is started to apply them.
            string staged = StagePackage(root, envelope, release, status); status("Güncelleme uygulanıyor…"); StartWorker(root, staged); return true;
        }

        /// <summary>
        /// The check runs on a pool thread while the dialog's message loop keeps running. The
        /// finally block closes the dialog, which ends ShowDialog after the task completes or
        /// fails.
        /// </summary>
        internal static bool CheckBeforeLaunch(string workspace)
        {
            bool handoff = false, standalone = false; Exception failure = null;
            using (Form dialog = new Form { Text = "VallaRel", Width = 390, Height = 128, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false, ControlBox = false, BackColor = Color.FromArgb(24, 26, 29) })
            using (Label label = new Label { Text = "Güncelleme kontrol ediliyor…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 10F) })
            {
                dialog.Controls.Add(label);
            dialog.Shown += async delegate {
                    // The Shown handler is async, so awaiting here returns control to the dialog's
                    // message loop instead of blocking it.
                    try { handoff = await Task.Factory.StartNew<bool>(delegate {
                            return CheckCore(workspace, delegate(string text) {
                                // Status updates are posted to the UI thread and dropped once the
                                // dialog is gone or has no handle.
                                if (!dialog.IsDisposed && dialog.IsHandleCreated) dialog.BeginInvoke((Action)(delegate { if (!label.IsDisposed) label.Text = text; }));
                            }, out standalone); }); }
                    catch (Exception ex) { failure = ex; }
                    finally { dialog.Close(); }
                }; dialog.ShowDialog(); }
            // A failure in the installed launcher means no handoff, so the caller continues with
            // the current files; a standalone copy's failure goes to the caller instead.
            if (failure != null && standalone) throw failure;
            if (failure != null) return false;
            // True means an update worker or the installed launcher was started and the caller
            // should exit.
            return handoff;
        }

        /// <summary>
        /// Returns false only when the first argument is not the worker flag. Otherwise it returns
        /// true, with exitCode 0 after a successful apply and restart, or 1 after any failure.
        /// </summary>
        internal static bool TryHandleWorker(string[] args, out int exitCode)
        {
            exitCode = 0;
            if (args.Length == 0 || args[0] != "--apply-update") return false;
            try
            {
                // Expected arguments are the flag, root, package, parent id and parent start
                // ticks.
                if (args.Length != 5) throw new InvalidDataException("Worker arguments");
                string root = Canonical(args[1]), package = Canonical(args[2]);
                int parentId; long parentTicks;
                // Both numbers must be plain positive digits; NumberStyles.None rejects signs and
                // spaces.
                if (!int.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out parentId) || parentId < 1 || !long.TryParse(args[4], NumberStyles.None, CultureInfo.InvariantCulture, out parentTicks) || parentTicks < 1)
                    throw new InvalidDataException("Worker parent");
                string updateDirectory = UpdateDirectory(root);
                string workerPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                string workerRoot = Path.Combine(updateDirectory, "workers") + Path.DirectorySeparatorChar;
                // The worker must run as the launcher file name under the workers directory. The
                // package must be the pending directory or lie under staged.
                if (!workerPath.StartsWith(workerRoot, StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileName(workerPath) != "VallaRel.exe" ||
                    (package != Path.Combine(updateDirectory, "pending") && !package.StartsWith(Path.Combine(updateDirectory, "staged") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Worker location");
                // The worker's own directory chain must contain no reparse points.
                Canonical(Path.GetDirectoryName(workerPath));
                UpdateRelease release = Verify(ReadSmall(Path.Combine(package, "envelope.json"), EnvelopeLimit));
                if (release.files.Length == 0) throw new InvalidDataException("Empty worker package");
                // GetProcessById throws ArgumentException when the parent has already exited,
                // which is treated as done. A matching parent gets up to 30 s to exit.
                try { using (Process parent = Process.GetProcessById(parentId)) {
                    // A different start time means the id now belongs to another process, and the
                    // update fails.
                    if (parent.StartTime.ToUniversalTime().Ticks != parentTicks) throw new InvalidDataException("Parent identity");
                    if (!parent.WaitForExit(30000)) throw new IOException("Launcher still running"); } }
                catch (ArgumentException) { }
                // Runs only after the parent launcher is gone.
                UpdateTransaction.Apply(root, package);
                // Starts the updated launcher from the installation root.
                using (Process restart = Process.Start(new ProcessStartInfo(Path.Combine(root, "VallaRel.exe")) { UseShellExecute = false, WorkingDirectory = root }))
                { if (restart == null) throw new IOException("Updated launcher start"); }
            }
            catch (Exception)
            {
                // Any failure, including a parent that did not exit, shows a warning and sets exit
                // code 1.
                exitCode = 1;
                MessageBox.Show("Güncelleme tamamlanamadı. Oyunu ve diğer Landato pencerelerini kapatıp loader'ı yeniden aç.", "VallaRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return true;
        }
    }
}
