/*
 * SecureWebSocketChannel sends and receives two kinds of WebSocket messages: JSON envelopes
 * holding a kind and a payload, and binary tunnel frames made of a marker byte, a 16-byte tunnel
 * id and raw bytes. After EnableEncryption, SendAsync, SendTunnelDataAsync and every receive pass
 * through SessionCrypto, which seals each message with AES-GCM under a counter nonce and rejects
 * frames that arrive out of sequence. ReceiveAsync reassembles fragments up to a size cap,
 * decrypts them, tests for the binary marker and otherwise parses JSON into a ReceivedEnvelope.
 * SessionCrypto also has static helpers that compute an HMAC proof and derive the 32-byte session
 * key.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AldaRio.Shared
{
    public sealed class SecureWebSocketChannel : IAsyncDisposable
    {
        /// <summary>
        /// Leads every binary tunnel frame; serialized JSON text begins with a printable character,
        /// never byte 1, so this single byte tells the two formats apart.
        /// </summary>
        private const byte BinaryTunnelFrameMarker = 1;
        private const int ReceiveBufferSize = 16 * 1024;
        /// <summary>
        /// Fragmented messages larger than 4 MiB in total throw InvalidDataException instead of
        /// growing without bound.
        /// </summary>
        private const int MaxInboundMessageBytes = 4 * 1024 * 1024;

        private readonly WebSocket _socket;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Null until EnableEncryption is called; from then on every received message is decrypted,
        /// so a plain message arriving afterwards fails the length, nonce or tag check and throws.
        /// </summary>
        private SessionCrypto? _crypto;
        public SecureWebSocketChannel(WebSocket socket, JsonSerializerOptions? jsonOptions = null)
        {
            _socket = socket;
            _jsonOptions = jsonOptions ?? ProxyJsonContext.Options;
        }
        public void EnableEncryption(SessionCrypto crypto)
        {
            _crypto = crypto;
        }

        /// <summary>
        /// Never encrypts, even after EnableEncryption, so it suits messages sent before a session
        /// key exists.
        /// </summary>
        public async Task SendPlainAsync<T>(ProxyMessageKind kind, T payload, CancellationToken cancellationToken)
        {
            var data = Serialize(kind, payload);
            await _socket.SendAsync(data, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        }

        public async Task SendAsync<T>(ProxyMessageKind kind, T payload, CancellationToken cancellationToken)
        {
            var data = Serialize(kind, payload);
            if (_crypto is not null)
                data = _crypto.Encrypt(data);
            await _socket.SendAsync(data, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        }

        /// <summary>
        /// Frame layout is marker, tunnel id, payload; a 100-byte payload gives a 117-byte frame,
        /// sliced out of a pooled array that may be larger.
        /// </summary>
        public async Task SendTunnelDataAsync(Guid tunnelId, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
        {
            var frameLength = 1 + 16 + payload.Length;
            var rentedFrame = ArrayPool<byte>.Shared.Rent(frameLength);
            try
            {
                var frame = rentedFrame.AsMemory(0, frameLength);
                WriteTunnelDataFrame(tunnelId, payload.Span, frame.Span);

                if (_crypto is not null)
                {
                    // Encrypt returns a new array, so the rented buffer can go back to the pool in
                    // finally without corrupting the send.
                    var encrypted = _crypto.Encrypt(frame.Span);
                    await _socket.SendAsync(encrypted, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
                    return;
                }

                await _socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
            }
            finally
            {
                // Clearing keeps tunnel bytes from lingering in the shared pool.
                ArrayPool<byte>.Shared.Return(rentedFrame, clearArray: true);
            }
        }

        public async Task<ReceivedEnvelope?> ReceiveAsync(CancellationToken cancellationToken)
        {
            byte[]? data = await ReceiveBytesAsync(cancellationToken);
            // Null means the peer sent a close message.
            if (data is null) return null;
            if (_crypto is not null)
                data = _crypto.Decrypt(data);

            // The marker is tested after decryption because it sits inside the plaintext.
            if (TryParseTunnelData(data, out var tunnelId, out var payload))
                return ReceivedEnvelope.FromBinaryTunnelData(new TunnelBinaryFrame(tunnelId, payload));

            // A missing kind or payload property throws KeyNotFoundException, and an unknown kind
            // name makes Enum.Parse throw.
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            var kindText = root.GetProperty("kind").GetString();
            var kind = Enum.Parse<ProxyMessageKind>(kindText!, ignoreCase: true);
            // Cloned because the JsonDocument is disposed when this method returns.
            var payloadElement = root.GetProperty("payload").Clone();
            return ReceivedEnvelope.FromJson(kind, payloadElement);
        }

        public async Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
        {
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await _socket.CloseAsync(closeStatus, statusDescription, cancellationToken);
            }
        }
        private byte[] Serialize<T>(ProxyMessageKind kind, T payload)
        {
            var envelope = new ProtocolEnvelope(kind, payload!);
            return JsonSerializer.SerializeToUtf8Bytes(envelope, _jsonOptions);
        }

        /// <summary>
        /// The id is written in Guid's own byte order, which TryParseTunnelData reads back with the
        /// matching Guid constructor.
        /// </summary>
        private static void WriteTunnelDataFrame(Guid tunnelId, ReadOnlySpan<byte> payload, Span<byte> frame)
        {
            if (frame.Length < (1 + 16 + payload.Length))
            {
                throw new ArgumentException("Tunnel frame buffer is too small.", nameof(frame));
            }

            frame[0] = BinaryTunnelFrameMarker;
            if (!tunnelId.TryWriteBytes(frame.Slice(1, 16)))
            {
                throw new InvalidOperationException("Unable to write tunnel id into the binary frame.");
            }

            payload.CopyTo(frame.Slice(1 + 16));
        }

        private static bool TryParseTunnelData(ReadOnlySpan<byte> data, out Guid tunnelId, out byte[] payload)
        {
            // Any message of at least 17 bytes starting with byte 1 counts as tunnel data; exactly
            // 17 bytes yields an empty payload.
            if (data.Length >= 17 && data[0] == BinaryTunnelFrameMarker)
            {
                tunnelId = new Guid(data.Slice(1, 16));
                payload = data.Slice(17).ToArray();
                return true;
            }

            tunnelId = Guid.Empty;
            payload = Array.Empty<byte>();
            return false;
        }

        /// <summary>
        /// A message that arrives as a single fragment is copied straight from the pooled buffer;
        /// otherwise fragments accumulate in a MemoryStream, e.g. a 40 KiB message arrives as 16,
        /// 16 and 8 KiB and is returned as one array.
        /// </summary>
        private async Task<byte[]?> ReceiveBytesAsync(CancellationToken cancellationToken)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(ReceiveBufferSize);
            MemoryStream? ms = null;
            try
            {
                while (true)
                {
                    var result = await _socket.ReceiveAsync(buffer.AsMemory(0, ReceiveBufferSize), cancellationToken);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;

                    if (ms is null && result.EndOfMessage)
                        return result.Count == 0 ? Array.Empty<byte>() : buffer.AsSpan(0, result.Count).ToArray();

                    ms ??= new MemoryStream(Math.Max(ReceiveBufferSize, result.Count));
                    // The cap is checked before writing, so the stream never holds more than 4
                    // MiB.
                    if (ms.Length + result.Count > MaxInboundMessageBytes)
                        throw new InvalidDataException($"Inbound WebSocket message exceeded {MaxInboundMessageBytes} bytes.");
                    ms.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                        return ms.ToArray();
                }
            }
            finally
            {
                ms?.Dispose();
                ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
            }
        }

        /// <summary>
        /// Disposes the crypto first, then tries a normal close, ignoring socket and cancellation
        /// errors so that disposal always reaches _socket.Dispose.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _crypto?.Dispose();
            try
            {
                if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "dispose", CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
            catch (OperationCanceledException)
            {
            }

            _socket.Dispose();
        }
    }

    public sealed record TunnelBinaryFrame(Guid TunnelId, byte[] Payload);

    /// <summary>
    /// Holds either a JSON payload or a binary tunnel frame, never both, depending on which factory
    /// built it.
    /// </summary>
    public sealed class ReceivedEnvelope
    {
        private ReceivedEnvelope(ProxyMessageKind kind, JsonElement? payload, TunnelBinaryFrame? binaryTunnelData)
        {
            Kind = kind;
            Payload = payload;
            BinaryTunnelData = binaryTunnelData;
        }

        public ProxyMessageKind Kind { get; }
        public JsonElement? Payload { get; }
        public TunnelBinaryFrame? BinaryTunnelData { get; }

        public static ReceivedEnvelope FromJson(ProxyMessageKind kind, JsonElement payload)
            => new(kind, payload, null);

        public static ReceivedEnvelope FromBinaryTunnelData(TunnelBinaryFrame frame)
            => new(ProxyMessageKind.TunnelData, null, frame);

        public bool TryGetBinaryTunnelData(out TunnelBinaryFrame frame)
        {
            if (BinaryTunnelData is not null)
            {
                frame = BinaryTunnelData;
                return true;
            }

            frame = null!;
            return false;
        }

        /// <summary>
        /// Throws for binary envelopes and for a JSON null payload, and always uses
        /// ProxyJsonContext.Options rather than any options passed to the channel.
        /// </summary>
        public T Deserialize<T>()
        {
            if (Payload is not { } payload)
            {
                throw new InvalidOperationException($"Envelope {Kind} does not contain JSON payload.");
            }

            var value = JsonSerializer.Deserialize<T>(payload, ProxyJsonContext.Options);
            if (value is null)
            {
                throw new InvalidOperationException($"Unable to deserialize {typeof(T).Name}.");
            }

            return value;
        }
    }

    public sealed class SessionCrypto : IDisposable
    {
        private readonly AesGcm _aes;
        private readonly byte _sendDirection;
        /// <summary>
        /// The send counter is incremented before use, so the first sealed frame carries counter 1;
        /// the receive counter holds the last accepted counter.
        /// </summary>
        private long _sendCounter;
        private long _receiveCounter;

        // Each side seals with its own nonce prefix (client 0, server 1), so the two directions never share a nonce.
        public SessionCrypto(byte[] key, bool isServer = false)
        {
            _aes = new AesGcm(key, 16);
            _sendDirection = isServer ? (byte)1 : (byte)0;
        }

        public byte[] Encrypt(ReadOnlySpan<byte> plain)
        {
            // Output layout is 12-byte nonce, 16-byte tag, then ciphertext, so 100 plain bytes
            // become 128.
            var output = new byte[12 + 16 + plain.Length];
            var nonce = output.AsSpan(0, 12);
            var tag = output.AsSpan(12, 16);
            var cipher = output.AsSpan(28);
            // Interlocked gives concurrent senders distinct counters, and the lock serializes use
            // of the shared AesGcm instance.
            WriteNonce(Interlocked.Increment(ref _sendCounter), _sendDirection, nonce);
            lock (_aes)
                _aes.Encrypt(nonce, plain, cipher, tag);
            return output;
        }

        public byte[] Decrypt(ReadOnlySpan<byte> frame)
        {
            if (frame.Length < 28)
                throw new InvalidOperationException("Encrypted frame is too short.");
            Span<byte> expectedNonce = stackalloc byte[12];
            // Only the next counter from the opposite direction is accepted, so a gap, repeat or
            // reorder throws before any decryption is attempted.
            WriteNonce(Interlocked.Read(ref _receiveCounter) + 1, (byte)(1 - _sendDirection), expectedNonce);
            if (!frame[..12].SequenceEqual(expectedNonce))
                throw new CryptographicException("Encrypted frame is out of order or replayed.");
            var plain = new byte[frame.Length - 28];
            lock (_aes)
                _aes.Decrypt(frame[..12], frame[28..], frame[12..28], plain);
            // Advanced only after AesGcm has verified the tag, so a rejected frame does not use up
            // the expected counter.
            Interlocked.Increment(ref _receiveCounter);
            return plain;
        }

        /// <summary>
        /// Nonce layout is a direction byte, three zero bytes, then the counter in big-endian
        /// order; counter 1 from the server gives 01, ten zero bytes, 01.
        /// </summary>
        private static void WriteNonce(long counter, byte direction, Span<byte> nonce)
        {
            nonce.Clear();
            nonce[0] = direction;
            if (!BitConverter.TryWriteBytes(nonce[4..], counter))
                throw new InvalidOperationException("Unable to write AES-GCM nonce.");
            if (BitConverter.IsLittleEndian)
                nonce[4..].Reverse();
        }

        /// <summary>
        /// HMAC-SHA256 keyed by the access key over nonce, public key and optional extra bytes in
        /// that order; the 32-byte hash becomes a 44-character Base64 string.
        /// </summary>
        public static string CreateProof(byte[] accessKey, byte[] nonce, byte[] publicKey, byte[]? extra = null)
        {
            using var hmac = new HMACSHA256(accessKey);
            hmac.TransformBlock(nonce, 0, nonce.Length, null, 0);
            hmac.TransformBlock(publicKey, 0, publicKey.Length, null, 0);
            if (extra is not null)
            {
                hmac.TransformBlock(extra, 0, extra.Length, null, 0);
            }
            hmac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Convert.ToBase64String(hmac.Hash!);
        }

        /// <summary>
        /// Salt is an HMAC of the client nonce followed by the server nonce, so both peers must
        /// pass them in that order to arrive at the same 32-byte AES key.
        /// </summary>
        public static byte[] DeriveKey(byte[] sharedSecret, byte[] accessKey, byte[] clientNonce, byte[] serverNonce)
        {
            using var saltHmac = new HMACSHA256(accessKey);
            var salt = saltHmac.ComputeHash(clientNonce.Concat(serverNonce).ToArray());
            return HkdfSha256(sharedSecret, salt, Encoding.UTF8.GetBytes("AldaRio-v1"), 32);
        }

        /// <summary>
        /// Extract keys an HMAC with the salt over the input secret; expand chains blocks, each an
        /// HMAC of the previous block, the info and a counter byte starting at 1, so a 32-byte
        /// request needs exactly one block.
        /// </summary>
        private static byte[] HkdfSha256(byte[] ikm, byte[] salt, byte[] info, int length)
        {
            using var extractHmac = new HMACSHA256(salt);
            using var expandHmac = new HMACSHA256(extractHmac.ComputeHash(ikm));
            var output = new byte[length];
            var previous = Array.Empty<byte>();
            var offset = 0;
            byte counter = 1;
            while (offset < length)
            {
                var input = new byte[previous.Length + info.Length + 1];
                Buffer.BlockCopy(previous, 0, input, 0, previous.Length);
                Buffer.BlockCopy(info, 0, input, previous.Length, info.Length);
                input[^1] = counter++;
                previous = expandHmac.ComputeHash(input);
                var count = Math.Min(previous.Length, length - offset);
                Buffer.BlockCopy(previous, 0, output, offset, count);
                offset += count;
            }
            return output;
        }

        public void Dispose() => _aes.Dispose();
    }
}
