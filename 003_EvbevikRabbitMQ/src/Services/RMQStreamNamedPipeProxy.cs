/*
 * Runs a helper executable as a child process and talks to it over a named pipe whose name is
 * passed on its command line. The proxy is the pipe server: StartProcess launches the child and
 * blocks until it connects, then SendRequest writes a request and the Read methods read replies.
 * Every message in either direction is a 4-byte length followed by that many bytes of UTF-8 JSON.
 * Shutdown closes the pipe and kills the child.
 */
using Evbevik.Common;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Evbevik.RabbitMQ.Services;

public class RMQStreamNamedPipeProxy : IDisposable {
   /// <summary>
   /// Guards start and shutdown of the process and pipe; reads and writes take no lock.
   /// </summary>
   private readonly object lockObject = new();
   private Process? process;
   private NamedPipeServerStream? pipeServer;
   private string pipeName;
   private bool disposed;

   public bool IsConnected => pipeServer?.IsConnected == true;

   public RMQStreamNamedPipeProxy() {
      // A fresh GUID per instance gives each proxy its own pipe, so several proxies can run at
      // once.
      pipeName = $"RMQStream_{Guid.NewGuid():N}";
   }

   public void StartProcess() {
      // Next to the program: Mono looks for a bare name only in the current folder and the PATH.
      string fileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evbevik.RabbitMQ.Stream.exe");

      lock (lockObject) {
         // A second call while the child is running is a no-op.
         if (process != null && !process.HasExited) {
            return;
         }

         try {
            process = new Process {
               StartInfo = new ProcessStartInfo {
                  FileName = fileName,
                  Arguments = pipeName,
                  UseShellExecute = false,
                  CreateNoWindow = true,
                  RedirectStandardOutput = true,
                  RedirectStandardError = true,
               },
            };

            // Both redirected outputs are drained into trace lines; reading them keeps the child
            // from blocking on a full output buffer.
            process.OutputDataReceived += (sender, e) => {
               if (e.Data != null) {
                  Trace.WriteLine("[OUT] " + e.Data);
               }
            };
            process.ErrorDataReceived += (sender, e) => {
               if (e.Data != null) {
                  Trace.WriteLine("[ERR] " + e.Data);
               }
            };

            if (!process.Start()) {
               throw new ApplicationException("Stream process did not start");
            }

            // Start async reading of all output to drain and trace-log the pipes
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Blocks, still under the lock, until the child connects to the pipe.
            ConnectToPipe();
         } catch (Exception ex) {
            // Any failure while starting or connecting is rethrown as InvalidOperationException
            // with the cause inside.
            throw new InvalidOperationException($"Failed to start stream process: {ex.Message}", ex);
         }
      }
   }

   private void ConnectToPipe() {
      if (pipeServer?.IsConnected == true) {
         return;
      }

      pipeServer?.Dispose();
      // Allows one instance of this pipe name, so only one client can connect.
      pipeServer = new NamedPipeServerStream(pipeName,
          PipeDirection.InOut,
          1,
          PipeTransmissionMode.Byte,
          PipeOptions.Asynchronous);

      // Wait for connection
      pipeServer.WaitForConnection();
   }

   /// <summary>
   /// Fails fast unless the child is connected.
   /// </summary>
   public async Task SendRequest(StreamReadRequest request) {
      if (!IsConnected) {
         throw new InvalidOperationException("Not connected to stream process");
      }

      string jsonRequest = JsonSerializer.Serialize(request);
      await SendRequestAsync(jsonRequest);
   }

   /// <summary>
   /// Each call consumes exactly one framed reply; pipe and deserialization failures come back
   /// wrapped in InvalidOperationException.
   /// </summary>
   public async Task<StreamReadResponse> ReadNextMessageAsync() {
      try {
         string jsonResponse = await ReadResponseAsync();
         return JsonSerializer.Deserialize<StreamReadResponse>(jsonResponse);
      } catch (Exception ex) {
         throw new InvalidOperationException($"Failed to read messages from stream: {ex.Message}", ex);
      }
   }

   /// <summary>
   /// Reads the same kind of framed reply as ReadNextMessageAsync, so the caller must call it where
   /// the offsets reply is due.
   /// </summary>
   public async Task<StreamOffsets> ReadStreamOffsetsAsync() {
      try {
         string jsonResponse = await ReadResponseAsync();
         return JsonSerializer.Deserialize<StreamOffsets>(jsonResponse);
      } catch (Exception ex) {
         throw new InvalidOperationException($"Failed to read stream offsets from stream: {ex.Message}", ex);
      }
   }

   private async Task SendRequestAsync(string request) {
      var requestAsBytes = Encoding.UTF8.GetBytes(request);
      // BitConverter uses the machine's byte order, so the prefix is little-endian on x86 and x64:
      // a 300-byte request is preceded by 2C 01 00 00.
      var lengthBytes = BitConverter.GetBytes(requestAsBytes.Length);
      await pipeServer!.WriteAsync(lengthBytes, 0, 4);
      await pipeServer.WriteAsync(requestAsBytes, 0, requestAsBytes.Length);
      await pipeServer.FlushAsync();
   }

   private async Task<string> ReadResponseAsync() {
      if (!IsConnected) {
         throw new InvalidOperationException("Not connected to stream process");
      }

      // Read response length (4 bytes)
      var lengthBuffer = new byte[4];
      int bytesRead = 0;
      // ReadAsync may return fewer bytes than asked, so both prefix and body are read in a loop;
      // zero bytes means the child closed the pipe.
      while (bytesRead < 4) {
         int read = await pipeServer!.ReadAsync(lengthBuffer, bytesRead, 4 - bytesRead);
         if (read == 0) {
            throw new InvalidOperationException("Pipe disconnected");
         }
         bytesRead += read;
      }
      int responseLength = BitConverter.ToInt32(lengthBuffer, 0);

      // Rejects zero, negative and over-10 MB lengths before allocating the buffer.
      if (responseLength <= 0 || responseLength > 10 * 1024 * 1024) { // 10MB max
         throw new InvalidOperationException($"Invalid response length: {responseLength}");
      }

      // Read response data
      var responseBuffer = new byte[responseLength];
      bytesRead = 0;
      while (bytesRead < responseLength) {
         int read = await pipeServer!.ReadAsync(responseBuffer, bytesRead, responseLength - bytesRead);
         if (read == 0) {
            throw new InvalidOperationException("Pipe disconnected");
         }
         bytesRead += read;
      }

      return Encoding.UTF8.GetString(responseBuffer);
   }

   /// <summary>
   /// Closes the pipe first, then kills the child and waits up to a second for it; errors in either
   /// step are swallowed so one failing step does not stop the other.
   /// </summary>
   public void Shutdown() {
      lock (lockObject) {
         try {
            pipeServer?.Close();
            pipeServer?.Dispose();
            pipeServer = null;
         } catch { }

         try {
            if (process != null && !process.HasExited) {
               process.Kill();
               process.WaitForExit(1000);
            }
         } catch { } finally {
            process?.Dispose();
            process = null;
         }
      }
   }

   /// <summary>
   /// Shuts down only once; later calls do nothing.
   /// </summary>
   public void Dispose() {
      if (!disposed) {
         Shutdown();
         disposed = true;
      }
   }
}

/// <summary>
/// Settings for the helper's stream read; defaults apply to any field left unset, and 5552 is
/// RabbitMQ's default stream port.
/// </summary>
public class StreamReadRequest {
   public string Server { get; set; } = "localhost";
   public int Port { get; set; } = 5552;
   public string Username { get; set; } = "guest";
   public string Password { get; set; } = "guest";
   public bool UseTls { get; set; }
   public string VirtualHost { get; set; } = "/";
   public string StreamName { get; set; }
   public ulong Offset { get; set; }
   public StreamOffsetType OffsetType { get; set; }
   public DateTime? TimestampOffset { get; set; }
}

/// <summary>
/// Reply carrying one message; a null Message is treated as the end of the stream.
/// </summary>
public class StreamReadResponse {
   public bool Success { get; set; }
   public string Error { get; set; }
   public StreamMessage Message { get; set; }
}

public class StreamMessage {
   public ulong Offset { get; set; }
   public DateTime Timestamp { get; set; }
   public byte[] Body { get; set; }

   public string MessageId { get; set; }
   public string UserId { get; set; }
   public string To { get; set; }
   public string Subject { get; set; }
   public string ReplyTo { get; set; }
   public string CorrelationId { get; set; }
   public string ContentType { get; set; }
   public string ContentEncoding { get; set; }
   public DateTime AbsoluteExpiryTime { get; set; }
   public DateTime CreationTime { get; set; }
   public string GroupId { get; set; }
   public uint GroupSequence { get; set; }
   public string ReplyToGroupId { get; set; }
   public int Size { get; set; }
   public string SourceExchange { get; set; }
   public string RoutingKey { get; set; }
   public byte Priority { get; set; }
   public byte DeliveryMode { get; set; }

   // Application Properties (AMQP 0.9.1 Headers) using System.Text.Json types
   public System.Collections.Generic.Dictionary<string, System.Text.Json.Nodes.JsonNode> ApplicationProperties { get; set; }
}

/// <summary>
/// First reply after a request; Success false with a null Error stands for an empty stream.
/// </summary>
public class StreamOffsets {
   public bool Success { get; set; }
   public string Error { get; set; }
   public ulong FirstOffset { get; set; }
   public ulong LastOffset { get; set; }
}
