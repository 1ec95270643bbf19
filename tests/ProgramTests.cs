/*
 * Tests the command-line URL checker end to end by running the built check_url.dll under dotnet as
 * a child process and asserting on its exit code and its combined stdout and stderr text. Serve
 * starts a local HttpListener whose per-request handler sets status, headers and body, and returns
 * the URL passed with -U. The NTLM test acts as the server of the handshake: Challenge answers the
 * client's first message, then Bytes, Field and Proves read the final message and check its NTLMv2
 * proof with a hand-written MD4. Exit code 0 is expected on success, 2 on timeout or error status,
 * 3 on help and argument errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace check_url.Tests
{
    /// <summary>
    /// Runs the built check_url.dll as a child process against an HttpListener on 127.0.0.1.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void HelpPrintsSyntaxAndExits3()
        {
            // Both -h and an empty argument list must print the syntax and exit 3.
            foreach (string[] args in new[] { new[] { "-h" }, new string[0] })
            {
                var (code, output) = Run(args);
                Assert.Equal(3, code);
                Assert.Contains("Syntax:", output);
            }
        }

        [Fact]
        public void ProbePrintsStatusAndTime()
        {
            var (code, output) = Run("-U", Serve(c => "hello"));
            Assert.Equal(0, code);
            // Trim removes the trailing newline, so the whole output must be exactly the status
            // text, a pipe, and a time in seconds followed by four semicolons.
            Assert.Matches(@"^OK\|time=[\d.]+s;;;;$", output.Trim());
        }

        [Fact]
        public void ShowPagePrintsBodyBeforeStatus()
        {
            var (code, output) = Run("-U", Serve(c => "hello"), "-O");
            Assert.Equal(0, code);
            // With -O the response body is written first and the status line after it.
            Assert.StartsWith("hello", output);
            Assert.Contains("OK|time=", output);
        }

        [Fact]
        public void RedirectIsFollowedOnlyWithF()
        {
            string url = Serve(c =>
            {
                // Only the root path redirects, and /page answers 200, so the reported status
                // shows whether the redirect was followed.
                if (c.Request.Url.AbsolutePath == "/")
                    c.Response.Redirect("/page");
                return "page";
            });
            var (code, output) = Run("-U", url);
            Assert.Equal(0, code);
            // Without -F the 302 itself is reported by its reason phrase.
            Assert.StartsWith("Found|time=", output);
            (code, output) = Run("-U", url, "-F");
            Assert.Equal(0, code);
            Assert.StartsWith("OK|time=", output);
        }

        [Fact]
        public void TimeoutExits2()
        {
            // The 300 given to -T must expire long before the handler's 3-second sleep ends.
            var (code, output) = Run("-U", Serve(c => { Thread.Sleep(3000); return ""; }), "-T", "300");
            Assert.Equal(2, code);
            Assert.Contains("timed out", output);
        }

        [Fact]
        public void BasicSendsAuthorizationHeader()
        {
            string authorization = null;
            // The handler stores the header before returning, and the client only gets its
            // response after that, so the value is set before Run returns.
            var (code, output) = Run("-U", Serve(c => { authorization = c.Request.Headers["Authorization"]; return ""; }), "--basic", "user:pass");
            Assert.Equal(0, code);
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pass")), authorization);
        }

        [Fact]
        public void ErrorStatusExits2()
        {
            var (code, output) = Run("-U", Serve(c => { c.Response.StatusCode = 404; return ""; }));
            Assert.Equal(2, code);
            Assert.Contains("(404) Not Found", output);
        }

        [Fact]
        public void NtlmSendsDomainUserAndPassword()
        {
            string domainUser = null;
            bool passwordProved = false;
            string url = Serve(c =>
            {
                string authorization = c.Request.Headers["Authorization"];
                // Substring(5) skips the "NTLM " prefix; a request without the header gets a bare
                // "NTLM" challenge.
                byte[] message = authorization == null ? null : Convert.FromBase64String(authorization.Substring(5));
                // Byte 8 is the message type after the 8-byte signature; type 3 is the client's
                // final message, which carries the credentials.
                if (message != null && message[8] == 3)
                {
                    // In a type 3 message the field headers at 28 and 36 describe the domain and
                    // user, and the one at 20 the NT response.
                    domainUser = Field(message, 28) + "\\" + Field(message, 36);
                    passwordProved = Proves(Bytes(message, 20), "bob", "CORP", "p:w");
                    return "";
                }
                c.Response.StatusCode = 401;
                // The first 401 only offers NTLM; the second carries the type 2 message built from
                // the client's type 1.
                c.Response.AddHeader("WWW-Authenticate", message == null ? "NTLM" : "NTLM " + Convert.ToBase64String(Challenge(message)));
                return "";
            });
            // The password itself contains a colon, so only the first colon after the user may
            // split user from password.
            var (code, output) = Run("-U", url, "--ntlm", @"CORP\bob:p:w");
            Assert.Equal(0, code);
            Assert.Equal(@"CORP\bob", domainUser);
            Assert.True(passwordProved);
        }

        // Whether an NTLMv2 response was made with this password, for the zero server challenge of Challenge.
        static bool Proves(byte[] response, string user, string domain, string password)
        {
            // The NTLMv2 key is HMAC-MD5, keyed by the MD4 of the UTF-16 password, over the
            // upper-cased user joined with the domain as given.
            byte[] key = HMACMD5.HashData(Md4(Encoding.Unicode.GetBytes(password)), Encoding.Unicode.GetBytes(user.ToUpperInvariant() + domain));
            // The response is a 16-byte proof followed by a client blob; the proof is HMAC-MD5
            // over the server challenge, eight zero bytes as Challenge sends, plus that blob.
            byte[] proof = HMACMD5.HashData(key, new byte[8].Concat(response.Skip(16)).ToArray());
            return proof.SequenceEqual(response.Take(16));
        }

        // MD4 (RFC 1320), which the NTLM password hash needs and .NET does not offer.
        static byte[] Md4(byte[] input)
        {
            // Room for the input, the 0x80 byte and the 8-byte length, rounded up to 64: 6 bytes
            // give (6+72)/64*64 = 64, one block, while 56 bytes give 128, since 56+1+8 exceeds 64.
            byte[] bytes = new byte[(input.Length + 72) / 64 * 64];
            input.CopyTo(bytes, 0);
            bytes[input.Length] = 0x80;
            BitConverter.GetBytes((long)input.Length * 8).CopyTo(bytes, bytes.Length - 8);
            uint[] h = { 0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476 };
            int[] order3 = { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };
            int[][] shifts = { new[] { 3, 7, 11, 19 }, new[] { 3, 5, 9, 13 }, new[] { 3, 9, 11, 15 } };
            uint[] adds = { 0, 0x5a827999, 0x6ed9eba1 };
            for (int block = 0; block < bytes.Length; block += 64)
            {
                uint a = h[0], b = h[1], c = h[2], d = h[3];
                for (int i = 0; i < 48; i++)
                {
                    int round = i / 16, j = i % 16;
                    uint f = round == 0 ? (b & c) | (~b & d) : round == 1 ? (b & c) | (b & d) | (c & d) : b ^ c ^ d;
                    // Round 1 reads words in order, round 2 column-wise (j=1 reads word 4, j=4
                    // reads word 1), round 3 in order3.
                    int k = round == 0 ? j : round == 1 ? j % 4 * 4 + j / 4 : order3[j];
                    uint t = BitOperations.RotateLeft(a + f + BitConverter.ToUInt32(bytes, block + k * 4) + adds[round], shifts[round][j % 4]);
                    // Renaming the registers puts the new value where the next step expects it,
                    // giving MD4's rotating abcd, dabc, cdab, bcda steps with one formula.
                    a = d; d = c; c = b; b = t;
                }
                // 48 steps is a multiple of four, so the registers are back in their starting
                // roles when added to the state.
                h[0] += a; h[1] += b; h[2] += c; h[3] += d;
            }
            return h.SelectMany(BitConverter.GetBytes).ToArray();
        }

        // A type 2 message that repeats the client's flags, with the names the client requires in its target info.
        static byte[] Challenge(byte[] negotiate)
        {
            var info = new MemoryStream();
            var writer = new BinaryWriter(info);
            // Target info pairs: id 2 holds the domain name and id 1 the server name, each with
            // its UTF-16 byte length.
            foreach (var (id, name) in new[] { (2, "CORP"), (1, "SERVER") })
            {
                writer.Write((short)id);
                writer.Write((short)(name.Length * 2));
                writer.Write(Encoding.Unicode.GetBytes(name));
            }
            // Four zero bytes form the terminating pair, id 0 with length 0.
            writer.Write(0);
            var message = new MemoryStream();
            writer = new BinaryWriter(message);
            writer.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"));
            // After the 8-byte signature and type come an empty 8-byte target name field, then the
            // client's flags from offset 12 of its negotiate message.
            writer.Write(2);
            writer.Write(0L);
            writer.Write(BitConverter.ToInt32(negotiate, 12));
            // An all-zero 8-byte server challenge and 8 reserved bytes.
            writer.Write(new byte[16]);
            writer.Write((short)info.Length);
            writer.Write((short)info.Length);
            // Header sizes 8+4+8+4+16+8, plus the 8 bytes after this, put the target info at
            // offset 56.
            writer.Write(56);
            writer.Write(new byte[8]);
            writer.Write(info.ToArray());
            return message.ToArray();
        }

        // A UTF-16 field of a type 3 message.
        static string Field(byte[] message, int header)
        {
            return Encoding.Unicode.GetString(Bytes(message, header));
        }

        // A field of a type 3 message, from its length and offset header.
        static byte[] Bytes(byte[] message, int header)
        {
            // Each field header is a 2-byte length, a 2-byte maximum length and a 4-byte offset at
            // header+4.
            return message.AsSpan(BitConverter.ToInt32(message, header + 4), BitConverter.ToUInt16(message, header)).ToArray();
        }

        /// <summary>
        /// Each case must exit 3, start with the expected text and print no exception; port 1 URLs
        /// mean parsing must reject them before any request is made.
        /// </summary>
        [Theory]
        [InlineData("ERROR in parsing argument -U: missing value", "-O", "-U")]
        [InlineData("ERROR in parsing argument -x, type -h for the help", "-x")]
        [InlineData("ERROR in parsing argument --basic", "--basic", "user:pass", "-U", "http://127.0.0.1:1/")]
        [InlineData("ERROR in parsing argument --ntlm", "-U", "http://127.0.0.1:1/", "--ntlm", "bob:pw")]
        [InlineData("ERROR in parsing argument -T", "-U", "http://127.0.0.1:1/", "-T", "5s")]
        [InlineData("ERROR in parsing argument -U", "-U", "notaurl")]
        [InlineData("ERROR in parsing argument -U", "-U", "ftp://127.0.0.1/")]
        [InlineData("Syntax:", "-O")]
        public void ArgumentErrorsExit3(string expected, params string[] args)
        {
            var (code, output) = Run(args);
            Assert.Equal(3, code);
            Assert.StartsWith(expected, output);
            Assert.DoesNotContain("Exception", output);
        }

        static (int Code, string Output) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "check_url.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Both streams are read before WaitForExit, and stdout text always comes before stderr
            // text in the result.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        // Serves each request with the body that answer returns, on a free port of 127.0.0.1.
        static string Serve(Func<HttpListenerContext, string> answer)
        {
            // Port 0 makes the system choose a free port, which is released so HttpListener can
            // bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The serving loop never ends and the listener is never stopped; it lives until the
            // test process exits.
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    // answer runs before the body is written, so status codes and headers it sets
                    // still apply.
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer(context)));
                    context.Response.Close();
                }
            });
            return url;
        }
    }
}
