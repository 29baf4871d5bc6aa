/*
 * Runs a loopback WebSocket server that answers text commands by reading or storing keys in the
 * macOS keychain through the security tool. StartAsync accepts requests in a loop and hands each
 * upgrade request that lacks an Origin header to a handler it does not await; every other request
 * gets a 400 response. Each connection reads messages into a 4 KB buffer and passes them to
 * ProcessMessageAsync, which splits off the command and dispatches to the get or save helper. The
 * reply, JSON or raw text, goes back on the same socket. StopServer and Dispose share the running
 * flag and the cancellation source, which also reaches open connections.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OA_Launcher.Services
{
    public class WebSocketService : IDisposable
    {
        private readonly HttpListener _httpListener;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private bool _isRunning;
        private readonly int _port;
        private bool _disposed;

        /// <summary>
        /// Registering both host forms lets a client connect by either name.
        /// </summary>
        public WebSocketService(int port = 4007) // Default port 4007
        {
            _port = port;
            _httpListener = new HttpListener();
            _httpListener.Prefixes.Add($"http://localhost:{_port}/");
            _httpListener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public async Task StartAsync()
        {
            // A second call while running returns at once instead of starting the listener twice.
            if (_isRunning)
                return;

            _isRunning = true;
            _httpListener.Start();
            Console.WriteLine($"WebSocket server started on port {_port}");

            try
            {
                while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // GetContextAsync takes no cancellation token. The loop ends when StopServer
                    // stops the listener and this pending call throws, which the catch below logs.
                    var context = await _httpListener.GetContextAsync();
                    
                    // A web page's socket carries its Origin; the local app's client sends none.
                    if (context.Request.IsWebSocketRequest && string.IsNullOrEmpty(context.Request.Headers["Origin"]))
                    {
                        // Not awaited, so a long-lived connection doesn't block accepting the next
                        // one; ProcessWebSocketRequest catches its own errors.
                        _ = ProcessWebSocketRequest(context);
                    }
                    else
                    {
                        // Plain HTTP requests and sockets that carry an Origin header are answered
                        // with 400 and closed.
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WebSocket server error: {ex.Message}");
            }
            finally
            {
                // Runs on every exit from the loop, including the exception raised after
                // StopServer has already run; the running flag makes that second call return
                // early.
                StopServer();
            }
        }

        private async Task ProcessWebSocketRequest(HttpListenerContext context)
        {
            try
            {
                // A null subprotocol accepts the handshake without negotiating one.
                var wsContext = await context.AcceptWebSocketAsync(null);
                // The using disposes the socket when the method ends, after a normal close or an
                // error.
                using var webSocket = wsContext.WebSocket;
                Console.WriteLine("WebSocket connection established");

                await HandleWebSocketConnection(webSocket);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing WebSocket request: {ex.Message}");
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }

        private async Task HandleWebSocketConnection(WebSocket webSocket)
        {
            // Each ReceiveAsync fills at most 4096 bytes, and every receive is handled as one
            // whole command, so a longer message is processed in several separate pieces.
            var buffer = new byte[4*1024];
            
            try
            {
                // Once a Close frame has been answered, the state is no longer Open and the loop
                // ends.
                while (webSocket.State == WebSocketState.Open)
                {
                    var result = await webSocket.ReceiveAsync(
                        new ArraySegment<byte>(buffer), _cancellationTokenSource.Token);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Replying to the client's Close completes the closing handshake.
                        await webSocket.CloseAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Connection closed by client",
                            _cancellationTokenSource.Token);
                    }
                    else
                    {
                        // Only the bytes received in this call are decoded, so leftovers in the
                        // buffer from an earlier, longer message are ignored.
                        var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                        string responseJson = await ProcessMessageAsync(message);
                        
                        // Send response back to client
                        var responseBytes = Encoding.UTF8.GetBytes(responseJson);
                        // Each reply goes out as one complete text frame, one frame per incoming
                        // message.
                        await webSocket.SendAsync(
                            new ArraySegment<byte>(responseBytes),
                            WebSocketMessageType.Text,
                            true,
                            _cancellationTokenSource.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WebSocket connection error: {ex.Message}");
                
                // Close is tried only while the socket is still open; in any other state the
                // socket is left to the caller's using to dispose.
                if (webSocket.State == WebSocketState.Open)
                {
                    await webSocket.CloseAsync(
                        WebSocketCloseStatus.InternalServerError,
                        "An error occurred",
                        _cancellationTokenSource.Token);
                }
            }
        }

        /// <summary>
        /// Splits on the first space only, so "save_key {"keyName":"a b"}" yields the command
        /// save_key and the whole JSON, spaces included, as its argument. The command is
        /// lowercased, so GET_KEY works too. Any command not recognised returns an error object
        /// that names it.
        /// </summary>
        private async Task<string> ProcessMessageAsync(string message)
        {
            try
            {
                // Parse the incoming message using space as separator
                var parts = message.Split(' ', 2);
                if (parts.Length < 1)
                {
                    return JsonSerializer.Serialize(new { error = "Invalid message format" });
                }

                var command = parts[0].ToLower();
                
                // Handle different commands
                switch (command)
                {
                    case "get_key":
                        // For "get_key", the second part is just the key name
                        var keyName = parts.Length > 1 ? parts[1] : string.Empty;
                        // A missing argument becomes an empty name, which the helper rejects.
                        return await GetKeyFromKeychainAsync(keyName);
                    
                    case "save_key":
                        // For "save_key", the second part should be a JSON object with keyName and keyValue
                        if (parts.Length > 1)
                        {
                            try
                            {
                                // Property names match case-insensitively, so both keyName and
                                // KeyName bind.
                                var saveRequest = JsonSerializer.Deserialize<KeySaveRequest>(parts[1], new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                                if (saveRequest == null)
                                {
                                    return JsonSerializer.Serialize(new { error = "Invalid save_key request format" });
                                }
                                
                                // If the JSON lacks a property, that value stays null; a missing
                                // name is then refused by the name check in
                                // SaveKeyToKeychainAsync.
                                return await SaveKeyToKeychainAsync(saveRequest.KeyName, saveRequest.KeyValue);
                            }
                            catch (JsonException)
                            {
                                Console.WriteLine("Invalid JSON in save_key request");
                                return JsonSerializer.Serialize(new { error = "Invalid JSON in save_key request" });
                            }
                        }
                        // A save_key with no argument gets the same unknown-command reply as any
                        // other command.
                        return JsonSerializer.Serialize(new { error = "Unknown command", command });
                    
                    default:
                        return JsonSerializer.Serialize(new { error = "Unknown command", command });
                }
            }
            catch (Exception ex)
            {
                // Any other failure turns into an error object carrying the exception message, so
                // the connection still receives a reply.
                return JsonSerializer.Serialize(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Reads a generic password by service name under the same fixed account the save helper
        /// writes. On success it returns the trimmed secret as plain text, not wrapped in JSON, so
        /// clients receive either raw text or an error object. Values stored by
        /// SaveKeyToKeychainAsync come back as the base64 text it wrote.
        /// </summary>
        private async Task<string> GetKeyFromKeychainAsync(string keyName)
        {
            try
            {
                // Validate the key name
                if (string.IsNullOrEmpty(keyName))
                {
                    return JsonSerializer.Serialize(new { error = "Key name is required" });
                }

                // Read the key from the keychain with the macOS security command
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "security",
                    ArgumentList = { "find-generic-password", "-s", keyName, "-a", "PELDETEC-App", "-w" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = new System.Diagnostics.Process { StartInfo = startInfo };
                process.Start();
                
                string output = await process.StandardOutput.ReadToEndAsync();
                string error = await process.StandardError.ReadToEndAsync();
                
                await process.WaitForExitAsync();

                // On a non-zero exit, the reply carries security's standard error text as details.
                if (process.ExitCode != 0)
                {
                    return JsonSerializer.Serialize(new { error = "Failed to retrieve key from Keychain", details = error });
                }

                // Extract and return the key
                if (string.IsNullOrWhiteSpace(output))
                {
                    // A successful run with empty output returns a fixed placeholder JSON object
                    // instead of a value.
                    return JsonSerializer.Serialize(new 
                    {
                        public_key = "public_key",
                        private_key = "private_key",
                        encryption_key = "symmetric_key",
                        algorithms_used = new 
                        {
                            key_pair = "Ed25519",
                            encryption = "ChaCha20-Poly1305"
                        },
                        generated_at = "2025-04-30T13:45:45.387Z",
                        signed_with_server_key = "signed_key"
                    });
                }

                return output.Trim();
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { error = "Error accessing keychain", message = ex.Message });
            }
        }

        /// <summary>
        /// Stores the value under the given service name and the fixed account that
        /// GetKeyFromKeychainAsync reads from.
        /// </summary>
        private async Task<string> SaveKeyToKeychainAsync(string keyName, string keyValue)
        {
            try
            {
                if (string.IsNullOrEmpty(keyName))
                {
                    return JsonSerializer.Serialize(new { error = "Key name is required" });
                }

                // The command below is one line of security's interactive mode
                if (keyName.Contains('\n') || keyName.Contains('\r'))
                {
                    return JsonSerializer.Serialize(new { error = "Invalid key name" });
                }

                // Wrap key in quotes and base64 encode it
                var jsonKey = JsonSerializer.Serialize(keyValue);
                var wrappedKeyBytes = Encoding.UTF8.GetBytes(jsonKey);
                var encodedKeyValue = Convert.ToBase64String(wrappedKeyBytes);

                // Implementation to save the key to keychain: the command goes to security's
                // interactive mode on standard input, so the value is not on a command line.
                // -U updates an item that already exists.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "security",
                    ArgumentList = { "-i" },
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = new System.Diagnostics.Process { StartInfo = startInfo };
                process.Start();
                // Backslashes are doubled before quotes are escaped; in the other order, the
                // backslash added in front of each quote would itself be doubled.
                var quotedKeyName = "\"" + keyName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                await process.StandardInput.WriteLineAsync($"add-generic-password -U -s {quotedKeyName} -a PELDETEC-App -w {encodedKeyValue}");
                // Closing standard input ends the interactive session, so security exits after
                // this one command and WaitForExitAsync can return.
                process.StandardInput.Close();
                string error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();

                if (process.ExitCode != 0)
                {
                    return JsonSerializer.Serialize(new { error = "Failed to save key to Keychain", details = error });
                }

                return JsonSerializer.Serialize(new { success = true, message = "Key saved to Keychain" });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { error = "Error saving to keychain", message = ex.Message });
            }
        }

        /// <summary>
        /// The running flag makes only the first call act. That call cancels the shared token, so
        /// pending receives on open connections throw, and then it stops and closes the listener.
        /// </summary>
        public void StopServer()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            _cancellationTokenSource.Cancel();

            try
            {
                // After Close, and with the token already cancelled, this instance can't serve
                // again; a new instance is needed.
                _httpListener.Stop();
                _httpListener.Close();
                Console.WriteLine("WebSocket server stopped");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error stopping WebSocket server: {ex.Message}");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing set to true, the server is stopped and the token source released. From
        /// the finalizer only the flag is set, since those objects may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                StopServer();
                _cancellationTokenSource.Dispose();
            }

            _disposed = true;
        }

        ~WebSocketService()
        {
            Dispose(false);
        }
    }
    
    // Request class for save_key command
    public class KeySaveRequest
    {
        /// <summary>
        /// Bound from the save_key JSON; each property stays null if the JSON doesn't contain it.
        /// </summary>
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
    }
} 
