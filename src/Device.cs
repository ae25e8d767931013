/*
 * Gives the desktop client a device identity. Connect returns a cached, stored or newly activated
 * Device, all under one lock, and checks any reused credential against the service's verify route
 * first. A new identity starts from a challenge nonce. The client sends an HMAC proof over the
 * running assembly's bytes to the activate route, then stores the returned id and credential
 * DPAPI-encrypted for the current user. Both Request and Apply use Sign, which HMACs the method,
 * path and query, id, timestamp and nonce with the credential.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

sealed class Device
{
    internal sealed class ClockException : Exception { public ClockException() { } }
    internal sealed class VerificationException : Exception { public VerificationException() { } }

    /// <summary>
    /// Serializes Connect, network calls included, so concurrent callers share one load or
    /// activation.
    /// </summary>
    static readonly object Guard = new object();
    /// <summary>
    /// Passed as entropy to both ProtectedData.Protect and Unprotect; the two must match or
    /// decryption fails and Connect activates again.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("desktop-win-1@workshop.example");
    static readonly string FileName = Path.Combine(Path.GetDirectoryName(WorkshopSite.Profile), "device.bin");
    /// <summary>
    /// Last device that passed Verify or activation; shared callers get it back without a new
    /// check.
    /// </summary>
    static Device loaded;
    readonly string id;
    readonly byte[] credential;
    Device(string value)
    {
        // Expects 48 hex characters, a colon, then 64 hex characters, so the credential decodes to
        // a 32-byte HMAC key.
        if (!Regex.IsMatch(value, "\\A[a-f0-9]{48}:[a-f0-9]{64}\\z")) throw new InvalidDataException();
        id = value.Substring(0, 48);
        // Index 49 skips the 48-character id and the colon.
        credential = Decode(value.Substring(49));
    }
    static byte[] Decode(string s)
    {
        // Two hex characters per byte, so "0aff" gives {0x0A, 0xFF}.
        var bytes = new byte[s.Length / 2];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return bytes;
    }
    static string Mac(byte[] secret, byte[] content)
    {
        // Produces 64 lowercase hex characters, the form used both for proofs and for request
        // signatures.
        using (var hash = new HMACSHA256(secret)) return BitConverter.ToString(hash.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
    }
    static string Field(string json, string name, int length)
    {
        var found = Regex.Match(json, "\"" + name + "\":\"([a-f0-9]{" + length + "})\"").Groups[1].Value;
        // A missing field leaves the group empty, so this check rejects it along with wrong-length
        // values.
        if (found.Length != length) throw new InvalidDataException();
        return found;
    }
    void Sign(string method, Uri uri, Action<string, string> header)
    {
        var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        // Gives, for example, "GET\n/api/desktop/verify\n<id>\n<ms>\n<nonce>"; the time and nonce
        // are fresh per call.
        var content = string.Join("\n", new[] { method, uri.PathAndQuery, id, time, nonce });
        header("X-Client-Type", "desktop");
        header("X-Device-Id", id);
        header("X-Client-Ts", time);
        header("X-Client-Nonce", nonce);
        header("X-Client-Sig", Mac(credential, Encoding.UTF8.GetBytes(content)));
    }
    static string Request(string route, string body, Device signedBy = null)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var req = (HttpWebRequest)WebRequest.Create("https://" + WorkshopSite.Domain + "/api/desktop/" + route);
        req.ServicePoint.Expect100Continue = false;
        req.AllowAutoRedirect = false;
        req.Timeout = 16000;
        req.ReadWriteTimeout = 16000;
        req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        // The unsigned challenge and activate calls still identify themselves as desktop.
        if (signedBy == null) req.Headers["X-Client-Type"] = "desktop";
        else signedBy.Sign(req.Method, req.RequestUri, delegate(string key, string value) { req.Headers[key] = value; });
        if (body != null)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.ContentLength = bytes.Length;
            using (var stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        using (var resp = (HttpWebResponse)req.GetResponse())
        {
            // A declared length above 1024 bytes is rejected, while an undeclared length of -1
            // passes.
            if (resp.StatusCode != HttpStatusCode.OK || resp.ContentLength > 1024) throw new InvalidDataException();
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
    static bool Verified(string reply, long reference)
    {
        var valid = Regex.Match(reply, "\"valid\"\\s*:\\s*(true|false)\\s*[,}]");
        var server = Regex.Match(reply, "\"serverTime\"\\s*:\\s*([0-9]{13})\\s*[,}]");
        long serverTime;
        // Format errors raise InvalidDataException before the clock is checked, and only then does
        // the valid flag count.
        if (!valid.Success || !server.Success || !long.TryParse(server.Groups[1].Value, out serverTime)) throw new InvalidDataException();
        // A serverTime of 1800000000000 against a reference of 1800000090001 differs by 90001, so
        // this throws, as SelfTest expects.
        if (Math.Abs(serverTime - reference) > 90000) throw new ClockException();
        return valid.Groups[1].Value == "true";
    }
    bool Verify()
    {
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var reply = Request("verify", null, this);
        // Midpoint of the round trip: before 1000 and after 1400 give a reference of 1200.
        return Verified(reply, (before + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 2);
    }
    internal static void SelfTest()
    {
        // Checks that true and false replies both decode, that a time one millisecond past the
        // window fails, and that a missing serverTime raises InvalidDataException.
        if (!Verified("{\"valid\":true,\"serverTime\":1800000000000}", 1800000000000L)) throw new InvalidDataException();
        if (Verified("{\"valid\":false,\"serverTime\":1800000000000}", 1800000000000L)) throw new InvalidDataException();
        try
        {
            Verified("{\"valid\":false,\"serverTime\":1800000000000}", 1800000090001L);
            throw new InvalidDataException();
        }
        catch (ClockException) { }
        try
        {
            Verified("{\"valid\":false}", 1800000000000L);
            throw new VerificationException();
        }
        catch (InvalidDataException) { }
    }
    public static Device Connect(bool ephemeral, bool shared)
    {
        lock (Guard)
        {
            if (shared && loaded != null) return loaded;
            // Without shared, an already loaded device is verified again rather than returned
            // directly.
            var candidate = loaded;
            // Ephemeral callers never read the file, and files of 32 KiB or more are ignored.
            if (candidate == null && !ephemeral && File.Exists(FileName) && new FileInfo(FileName).Length < 32 * 1024)
            {
                try
                {
                    var raw = ProtectedData.Unprotect(File.ReadAllBytes(FileName), Entropy, DataProtectionScope.CurrentUser);
                    candidate = new Device(Encoding.ASCII.GetString(raw));
                }
                catch (CryptographicException) { }
                catch (InvalidDataException) { }
            }
            // Exceptions from Verify, such as ClockException or network errors, are not caught
            // here and leave Connect.
            if (candidate != null && candidate.Verify()) return loaded = candidate;
            var nonce = Field(Request("challenge", null, null), "nonce", 64);
            // The nonce decodes to a 32-byte HMAC key over this assembly's file content.
            var proof = Mac(Decode(nonce), File.ReadAllBytes(System.Reflection.Assembly.GetExecutingAssembly().Location));
            var reply = Request("activate", "{\"nonce\":\"" + nonce + "\",\"proof\":\"" + proof + "\"}", null);
            var value = Field(reply, "id", 48) + ":" + Field(reply, "credential", 64);
            var activated = new Device(value);
            if (!activated.Verify()) throw new VerificationException();
            if (!ephemeral)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                var encrypted = ProtectedData.Protect(Encoding.ASCII.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
                // The credential is written to a uniquely named file first, so the real file is
                // swapped only after the write completes.
                var temporary = FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, encrypted);
                    if (File.Exists(FileName)) File.Replace(temporary, FileName, null);
                    else File.Move(temporary, FileName);
                }
                finally
                {
                    // Removes the temporary file only when Replace or Move did not consume it, for
                    // example after a failed write.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
            return loaded = activated;
        }
    }
    public void Apply(CoreWebView2WebResourceRequest request)
    {
        Uri uri;
        // Only https requests to workshop.example on port 443 get signed; other requests pass
        // through untouched.
        if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != WorkshopSite.Domain || uri.Port != 443) return;
        var path = uri.AbsolutePath;
        // Accepts exactly /app or /app.html, or paths under /api/ or /previews/; "/app/" does not
        // match.
        if (path != "/app" && path != "/app.html" && !path.StartsWith("/api/", StringComparison.Ordinal) && !path.StartsWith("/previews/", StringComparison.Ordinal)) return;
        Sign(request.Method, uri, request.Headers.SetHeader);
    }
}
