/*
 * Asks a running SSH agent on Windows for its identities and wraps each one as a key source whose
 * signatures the agent makes, so no private key enters this process. Keys tries the transports in
 * order: the pipe named by SSH_AUTH_SOCK, then the default OpenSSH agent pipe, then Pageant. It
 * stops at the first transport that lists any key. Each key keeps the transport that found it and
 * sends every sign request back to it. Pipes and Pageant carry the same agent messages, each
 * framed as a four-byte big-endian length followed by the body.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace CaptainsDeck.Providers.Remote;

public static class SshAgent
{
    /// <summary>
    /// Message type bytes of the agent protocol: every request starts with one of them, and a reply
    /// is accepted only when its first byte is the expected answer code.
    /// </summary>
    private const byte RequestIdentities = 11, IdentitiesAnswer = 12, SignRequest = 13, SignResponse = 14;
    /// <summary>
    /// Flags sent in a sign request to choose the SHA-2 variant for an RSA key; other key types
    /// send 0.
    /// </summary>
    private const uint RsaSha256 = 2, RsaSha512 = 4;

    /// Key-holder we are willing to talk to: an agent inherited from Captain's Deck
    /// itself has very little business being listed here.
    public static bool Enabled { get; set; } = Environment.GetEnvironmentVariable("CD_AGENT_DIR") is null;

    /// <summary>
    /// Sends one unframed agent message and returns the unframed reply body, or null when that
    /// agent can't be reached; each transport does its own framing.
    /// </summary>
    internal delegate byte[]? Transport(byte[] request);

    /// OpenSSH's config plus whatever agent it talks to: exactly what a terminal session
    /// offers, so password, agent and key-file logins now behave the same in Captain's
    /// Deck as they do in the shell beside it.
    public static List<IPrivateKeySource> Keys(string? configHost)
    {
        var keys = new List<IPrivateKeySource>();
        // Off Windows there is no pipe or Pageant window to try, so the list stays empty instead
        // of throwing.
        if (!Enabled || !OperatingSystem.IsWindows()) return keys;
        // When the host's config sets IdentitiesOnly to yes, no agent key is offered at all.
        if (string.Equals(SshKeys.ConfigValue(configHost, "IdentitiesOnly"), "yes", StringComparison.OrdinalIgnoreCase))
            return keys;
        if (string.Equals(SshKeys.ConfigValue(configHost, "IdentityAgent"), "none", StringComparison.OrdinalIgnoreCase))
            return keys;
        // Transports is lazy, so a later agent is contacted only when every earlier one failed,
        // answered oddly or listed no keys.
        foreach (var transport in Transports())
        {
            try
            {
                var answer = transport([RequestIdentities]);
                if (answer is not { Length: > 0 } || answer[0] != IdentitiesAnswer) continue;
                foreach (var (blob, comment) in ParseIdentities(answer))
                    keys.Add(new AgentKey(transport, blob, comment));
                // The first transport that yields at least one key wins, and keys from later
                // agents are never mixed in.
                if (keys.Count > 0) return keys;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException) { }
        }
        return keys;
    }

    internal static IEnumerable<(byte[] Blob, string Comment)> ParseIdentities(byte[] answer)
    {
        // Starts past the type byte; the rest is a key count, then for each key a length-prefixed
        // public key blob and a length-prefixed comment.
        int at = 1;
        uint count = ReadUInt(answer, ref at);
        // Stopping at the end of the buffer keeps a count larger than the keys actually sent from
        // reading past the end.
        for (uint i = 0; i < count && at < answer.Length; i++)
            yield return (ReadString(answer, ref at), Encoding.UTF8.GetString(ReadString(answer, ref at)));
    }

    /// The algorithm name at the head of a public key blob.
    internal static string KeyType(byte[] blob)
    {
        int at = 0;
        return Encoding.ASCII.GetString(ReadString(blob, ref at));
    }

    private static uint ReadUInt(byte[] b, ref int at)
    {
        uint v = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at, 4));
        at += 4;
        return v;
    }

    private static byte[] ReadString(byte[] b, ref int at)
    {
        // Example: the bytes 00 00 00 07 then ssh-rsa, read from at = 0, give len 7, copy bytes 4
        // to 10 and leave at at 11.
        int len = checked((int)ReadUInt(b, ref at));
        if (len < 0 || at + len > b.Length) throw new InvalidOperationException("The SSH agent sent a broken answer.");
        var s = b.AsSpan(at, len).ToArray();
        at += len;
        return s;
    }

    /// <summary>
    /// An SSH string is a four-byte big-endian length followed by the raw bytes.
    /// </summary>
    private static void WriteString(List<byte> to, byte[] s) { WriteUInt(to, (uint)s.Length); to.AddRange(s); }

    private static void WriteUInt(List<byte> to, uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        to.AddRange(b.ToArray());
    }

    private static IEnumerable<Transport> Transports()
    {
        // The agent we were pointed at first, then every one OpenSSH might offer.
        var sock = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        // Only a named pipe path can be used here, and the pipe prefix is cut off because
        // NamedPipeClientStream takes the bare pipe name.
        if (!string.IsNullOrEmpty(sock) && sock.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase))
            yield return r => PipeExchange(sock[@"\\.\pipe\".Length..], r);
        yield return r => PipeExchange("openssh-ssh-agent", r);
        yield return Pageant.Exchange;
    }

    private static byte[]? PipeExchange(string pipe, byte[] request)
    {
        // Checking the pipe path first returns null at once when no agent listens there, instead
        // of waiting out the connect timeout.
        if (!File.Exists(@"\\.\pipe\" + pipe)) return null;
        using var stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
        // Waits up to 2000 ms; the TimeoutException is caught in Keys, which then moves on to the
        // next agent.
        stream.Connect(2000);
        var msg = new List<byte>();
        WriteString(msg, request);
        stream.Write(msg.ToArray());
        stream.Flush();
        var len = new byte[4];
        stream.ReadExactly(len);
        // A length of 0x80000000 or more turns negative in the cast and fails the size <= 0 test,
        // and anything over 0x40000 (262144 bytes) is refused too.
        int size = (int)BinaryPrimitives.ReadUInt32BigEndian(len);
        if (size <= 0 || size > 0x40000) return null;
        var answer = new byte[size];
        stream.ReadExactly(answer);
        return answer;
    }

    /// One identity the agent can sign for.
    private sealed class AgentKey : IPrivateKeySource
    {
        public AgentKey(Transport agent, byte[] blob, string comment)
        {
            Comment = comment;
            // The key type inside the public blob decides which algorithm names are offered. RSA
            // keys offer SHA-512 first, then SHA-256, each sending its own flag.
            HostKeyAlgorithms = KeyType(blob) switch
            {
                "ssh-rsa" => new[]
                {
                    (HostAlgorithm)new AgentAlgorithm("rsa-sha2-512", blob, RsaSha512, agent),
                    new AgentAlgorithm("rsa-sha2-256", blob, RsaSha256, agent),
                },
                "ssh-rsa-cert-v01@openssh.com" => new[]
                {
                    (HostAlgorithm)new AgentAlgorithm("rsa-sha2-512-cert-v01@openssh.com", blob, RsaSha512, agent),
                    new AgentAlgorithm("rsa-sha2-256-cert-v01@openssh.com", blob, RsaSha256, agent),
                },
                // One name serves ed25519, the ecdsa curves and the certificates of them.
                var name => new[]
                {
                    (HostAlgorithm)new AgentAlgorithm(name, blob, 0, agent),
                },
            };
        }

        public string Comment { get; }
        public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }
    }

    /// The signing side: the agent holds the private half, so only data goes out.
    private sealed class AgentAlgorithm : HostAlgorithm
    {
        /// <summary>
        /// The public key blob, used as this algorithm's public data and sent in every sign request
        /// so the agent knows which of its keys to use.
        /// </summary>
        private byte[] keyBlob;
        private uint signFlags;
        private Transport transport;

        public AgentAlgorithm(string name, byte[] blob, uint flags, Transport agent) : base(name) { (keyBlob, signFlags, transport) = (blob, flags, agent); }

        public override byte[] Data => keyBlob;

        public override byte[] Sign(byte[] data)
        {
            // A sign request holds the type byte, the key blob, the data and the flags; the
            // transport adds the outer length.
            var msg = new List<byte> { SignRequest };
            WriteString(msg, keyBlob);
            WriteString(msg, data);
            WriteUInt(msg, signFlags);
            var answer = transport(msg.ToArray());
            // A null reply from an agent that has gone away, or anything but a SignResponse, ends
            // the login attempt with an authentication error.
            if (answer is not { Length: > 1 } || answer[0] != SignResponse) throw new SshAuthenticationException("The SSH agent refused to sign with this key.");
            int at = 1;
            return ReadString(answer, ref at);
        }

        public override bool VerifySignature(byte[] data, byte[] signature) => throw new NotSupportedException();
    }

    /// Pageant's transport: a window-and-shared-memory affair, nothing like a named pipe.
    private static class Pageant
    {
        private const uint AgentCopyDataId = 0x804e50ba;
        private const int MaxMessage = 8192;

        public static byte[]? Exchange(byte[] request)
        {
            if (!OperatingSystem.IsWindows()) return null;
            nint window = FindWindowW("Pageant", "Pageant");
            // The request plus its four-byte length must fit in the shared block: with MaxMessage
            // at 8192, requests of up to 8188 bytes pass.
            if (window == 0 || request.Length + 4 > MaxMessage) return null;
            // The mapping name joins the managed thread id and the process id, eight hex digits
            // each, so requests from different threads or processes use different blocks.
            string name = $"PageantRequest{Environment.CurrentManagedThreadId:x8}{Environment.ProcessId:x8}";
            // A file handle of -1 asks for a mapping backed by the paging file, MaxMessage bytes
            // long.
            nint map = CreateFileMappingW(-1, 0, 0x04 /* PAGE_READWRITE */, 0, MaxMessage, name);
            if (map == 0) return null;
            try
            {
                nint view = MapViewOfFile(map, 0x000f001f /* FILE_MAP_ALL_ACCESS */, 0, 0, 0);
                if (view == 0) return null;
                try
                {
                    var msg = new List<byte>();
                    WriteString(msg, request);
                    Marshal.Copy(msg.ToArray(), 0, view, msg.Count);
                    var nameBytes = Encoding.ASCII.GetBytes(name + "\0");
                    // Pinning keeps the name's address valid while SendMessageW runs. SendMessageW
                    // returns only after the window has handled the message, so the pin can be
                    // freed right after.
                    var pin = GCHandle.Alloc(nameBytes, GCHandleType.Pinned);
                    try
                    {
                        var data = new CopyDataStruct
                        {
                            dwData = (nint)AgentCopyDataId,
                            cbData = nameBytes.Length,
                            lpData = pin.AddrOfPinnedObject(),
                        };
                        // WM_COPYDATA hands Pageant the mapping name, tagged with AgentCopyDataId;
                        // a zero result means Pageant did not answer.
                        if (SendMessageW(window, 0x004A /* WM_COPYDATA */, 0, ref data) == 0) return null;
                    }
                    finally { pin.Free(); }
                    var len = new byte[4];
                    // Pageant writes its reply over the same view with the same framing: the
                    // length at offset 0 and the body from offset 4.
                    Marshal.Copy(view, len, 0, 4);
                    int size = (int)BinaryPrimitives.ReadUInt32BigEndian(len);
                    if (size <= 0 || size + 4 > MaxMessage) return null;
                    var answer = new byte[size];
                    Marshal.Copy(view + 4, answer, 0, size);
                    return answer;
                }
                finally { UnmapViewOfFile(view); }
            }
            finally { CloseHandle(map); }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindowW(string cls, string title);

        [DllImport("user32.dll")]
        private static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, ref CopyDataStruct lParam);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint CreateFileMappingW(nint file, nint attributes, uint protect, uint sizeHigh, uint sizeLow, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint MapViewOfFile(nint map, uint access, uint offHigh, uint offLow, nuint bytes);

        [DllImport("kernel32.dll")]
        private static extern bool UnmapViewOfFile(nint view);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(nint handle);

        /// <summary>
        /// Sequential layout matches the Win32 COPYDATASTRUCT field order: a pointer-sized tag, a
        /// byte count, then a data pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CopyDataStruct
        {
            public nint dwData;
            public int cbData;
            public nint lpData;
        }
    }
}
