/*
 * Streams fixed-size binary audio frames over a WebSocket and passes each received frame, tagged
 * with a sender identifier, to a callback. Callers connect, then run the read and write loops
 * while QueueFrame supplies base64 frames, or an empty string for mute, from other threads.
 * QueueFrame and the write loop share a bounded queue, a mute flag and a one-slot semaphore under
 * one lock. When either loop ends, Stop cancels the shared token and aborts the socket so the
 * other loop ends too.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;

namespace Alvito {
  sealed class VoiceStreamClient : IDisposable {
    const string Protocol = "alrevan-voice-v2";
    const int FrameBytes = 640;
    const int MaxQueue = 4;
    /// <summary>
    /// A zero-length marker compared by reference, so only the empty-string path in QueueFrame
    /// produces it.
    /// </summary>
    static readonly byte[] Mute = new byte[0];
    readonly ClientWebSocket socket = new ClientWebSocket();
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// QueueFrame releases it only when its count is zero, so its maximum of one is never exceeded.
    /// </summary>
    readonly SemaphoreSlim available = new SemaphoreSlim(0, 1);
    readonly Queue<byte[]> sendQueue = new Queue<byte[]>();
    readonly object gate = new object();
    bool stopping;
    bool mutePending;
    internal readonly string Id;

    internal VoiceStreamClient(string id) {
      Id = id;
      socket.Options.AddSubProtocol(Protocol);
      socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
    }
    internal async Task Connect(Uri endpoint, string token, string room) {
      socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
      socket.Options.SetRequestHeader("X-Alrevan-Room", room);
      socket.Options.SetRequestHeader("X-Alrevan-Voice", Id);
      using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        await socket.ConnectAsync(endpoint, timeout.Token);
      }
      if (socket.SubProtocol != Protocol) throw new WebSocketException("Voice protocol negotiation failed.");
    }
    internal void QueueFrame(string samples) {
      byte[] packet;
      if (samples == "") packet = Mute;
      else if (samples == null || samples.Length != 856) return;
      else {
        // 856 is the base64 length of 640 bytes (214 groups of 4 characters); bad base64 or any
        // other decoded length drops the frame silently.
        try { packet = Convert.FromBase64String(samples); } catch (FormatException) { return; }
        if (packet.Length != FrameBytes) return;
      }
      lock (gate) {
        if (stopping) return;
        // Mute discards pending audio so it goes out next; otherwise a fifth queued frame evicts
        // the oldest.
        if (packet == Mute) { sendQueue.Clear(); mutePending = true; }
        else { if (sendQueue.Count >= MaxQueue) sendQueue.Dequeue(); sendQueue.Enqueue(packet); }
        if (available.CurrentCount == 0) available.Release();
      }
    }
    internal async Task Run(Action<string,string> receive) {
      Task reading = Read(receive);
      Task writing = Write();
      // The first loop to finish or fail stops the client, and the other loop's resulting
      // cancellation or socket exceptions are swallowed.
      await Task.WhenAny(reading, writing);
      Stop();
      try { await Task.WhenAll(reading, writing); } catch (OperationCanceledException) { } catch (WebSocketException) { }
    }
    async Task Read(Action<string,string> receive) {
      byte[] packet = new byte[1 + 64 + 3200];
      int packetCount = 0, identifierBytes;
      WebSocketReceiveResult result;
      while (!stop.IsCancellationRequested) {
        result = await socket.ReceiveAsync(new ArraySegment<byte>(packet, packetCount, packet.Length - packetCount), stop.Token);
        if (result.MessageType != WebSocketMessageType.Binary) return;
        packetCount += result.Count;
        if (!result.EndOfMessage) {
          // A partial message that fills the buffer or delivers nothing ends the loop.
          if (packetCount >= packet.Length || result.Count == 0) return;
          continue;
        }
        // Byte 0 is the identifier length (1 to 64), then the ASCII identifier, then the frame; a
        // 646-byte message with byte 0 equal to 5 leaves 640 frame bytes.
        if (packetCount <= 1 || packet[0] == 0 || packet[0] > 64) return;
        identifierBytes = 1 + packet[0];
        int frameBytes = packetCount - identifierBytes;
        if (frameBytes != FrameBytes && frameBytes != 3200) return;
        receive(Encoding.ASCII.GetString(packet, 1, packet[0]), Convert.ToBase64String(packet, identifierBytes, frameBytes));
        packetCount = 0;
      }
    }
    async Task Write() {
      while (!stop.IsCancellationRequested) {
        byte[] outgoing = null;
        lock (gate) {
          // A pending mute is sent before any queued frame.
          if (mutePending) { mutePending = false; outgoing = Mute; }
          else if (sendQueue.Count > 0) outgoing = sendQueue.Dequeue();
        }
        // Stop cancels this wait with OperationCanceledException.
        if (outgoing == null) { await available.WaitAsync(stop.Token); continue; }
        await socket.SendAsync(new ArraySegment<byte>(outgoing), WebSocketMessageType.Binary, true, stop.Token);
      }
    }
    internal void Stop() {
      lock (gate) {
        // Repeat calls return early, and QueueFrame ignores frames from now on.
        if (stopping) return;
        stopping = true;
        sendQueue.Clear();
      }
      stop.Cancel();
      socket.Abort();
    }
    public void Dispose() { Stop(); socket.Dispose(); available.Dispose(); stop.Dispose(); }
  }
}
