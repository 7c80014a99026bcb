/*
 * Keeps one live connection to a server and runs request/reply traffic over it. ConnectAsync and
 * each reconnect attempt go through OpenConnectionAsync, which replaces the connection, starts a
 * background receive loop and sends the handshake request. SendRequestAsync puts a completion into
 * pendingRequests under a new id. The receive loop completes it from the matching reply, a timer
 * fails it, or, when the current connection's loop ends, it is failed along with the rest and the
 * reconnect pump starts. Reconnects wait per backoffDelays, reopen, and try to resume with
 * ResumeToken. State, event and connection callbacks go through Post to the optional
 * SynchronizationContext.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Accounts;
using App.Text;

namespace Audio {
    /// <summary>
    /// Connection state moves to Connecting while connecting, Connected once open, Reconnecting
    /// while reconnecting and Disconnected when closed or failed. Callbacks are held in plain delegate fields, registered through
    /// the Add and Remove methods.
    /// </summary>
    public sealed class RealtimeClient : global::System.IAsyncDisposable {
        public const string UserAgent = "solronia-desktop/0.3.2";
        
        /// <summary>
        /// Called once per open attempt, so every connect or reconnect gets a fresh endpoint
        /// object.
        /// </summary>
        private readonly global::System.Func<IRemoteEndpoint> connectionFactory;
        
        /// <summary>
        /// When null, Post runs callbacks inline on whatever thread raised them, often the receive
        /// loop's thread.
        /// </summary>
        private readonly global::System.Threading.SynchronizationContext syncContext;
        
        /// <summary>
        /// The endpoint in use. The receive loop compares its own endpoint against this field to
        /// tell whether it still owns the connection.
        /// </summary>
        private IRemoteEndpoint connection;
        
        /// <summary>
        /// Cancelled whenever a new connection opens or the client closes, which stops the previous
        /// receive loop.
        /// </summary>
        private global::System.Threading.CancellationTokenSource receiveCts;
        
        /// <summary>
        /// Outstanding requests keyed by request id. An entry is completed by whichever party
        /// removes it first: the receive loop, the timeout callback, or the drop cleanup.
        /// </summary>
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> pendingRequests = new ConcurrentDictionary<long, TaskCompletionSource<JsonObject>>();
        
        /// <summary>
        /// Incremented with Interlocked before use, so the first id sent is 1.
        /// </summary>
        private long lastRequestId;
        
        /// <summary>
        /// Set by CloseAsync and cleared by ConnectAsync. While set, reconnect loops stop and a
        /// dropped connection goes to Disconnected.
        /// </summary>
        private bool closed;
        
        private global::System.Uri endpoint;
        
        private readonly ConnectionProfile options;
        
        private string accessToken;
        
        private string resumeToken;
        
        private global::System.Text.Json.Nodes.JsonObject resumeState;
        
        private ConnectionState state;
        
        private global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> messageReceived;
        
        private global::System.Action<ConnectionState> stateChanged;
        
        private global::System.Action<bool> connectionChanged;
        
        private global::System.Action<global::System.Exception> errorRaised;
        
        /// <summary>
        /// 0 or 1 guard, swapped with Interlocked, so that only one reconnect pump runs at a time.
        /// </summary>
        private int pumpRunning;
        
        /// <summary>
        /// Set to 1 by a dropped connection's receive loop. It is cleared right before each reopen
        /// attempt, so a value of 1 afterwards means the new connection dropped again.
        /// </summary>
        private int reconnectPending;
        
        /// <summary>
        /// When false, a dropped connection goes straight to Disconnected instead of reconnecting.
        /// </summary>
        private bool shouldReconnect = true;
        
        /// <summary>
        /// Measured from the moment a request finishes sending, not from the call.
        /// </summary>
        private global::System.TimeSpan requestTimeout = global::System.TimeSpan.FromSeconds(20);
        
        /// <summary>
        /// Milliseconds to wait before each reconnect attempt. The last entry repeats for every
        /// later attempt, so the array needs at least one entry.
        /// </summary>
        private int[] backoffDelays = new int[] {
                1000,
                2000,
                4000,
                8000,
                15000,
                30000};
        
        /// <summary>
        /// Counts how many times the reconnect pump actually started a reconnect run; calls that
        /// find a pump already running are not counted.
        /// </summary>
        public int PumpEntries;
        
        /// <summary>
        /// The factory defaults to a WebSocketClient per connection, and a null ctx makes callbacks
        /// run inline.
        /// </summary>
        public RealtimeClient(global::System.Uri host, ConnectionProfile profile, string token, global::System.Func<IRemoteEndpoint> factory = null, global::System.Threading.SynchronizationContext ctx = null) {
            this.SetEndpoint(host);
            this.options = profile;
            this.SetAccessToken(token);
            this.connectionFactory = factory ?? (() => new WebSocketClient());
            this.syncContext = ctx;
        }
        
        public global::System.Uri GetEndpoint() {
            return this.endpoint;
        }
        
        public void SetEndpoint(global::System.Uri value) {
            this.endpoint = value;
        }
        
        public ConnectionProfile GetOptions() {
            return this.options;
        }
        
        public string GetAccessToken() {
            return this.accessToken;
        }
        
        public void SetAccessToken(string value) {
            this.accessToken = value;
        }
        
        public string ResumeToken {
            get {
                return this.resumeToken;
            }
            set {
                this.resumeToken = value;
            }
        }
        
        public global::System.Text.Json.Nodes.JsonObject ResumeState {
            get {
                return this.resumeState;
            }
            set {
                this.resumeState = value;
            }
        }
        
        public ConnectionState GetState() {
            return this.state;
        }
        
        private void SetState(ConnectionState value) {
            this.state = value;
        }
        
        public bool GetShouldReconnect() {
            return this.shouldReconnect;
        }
        
        public void SetShouldReconnect(bool value) {
            this.shouldReconnect = value;
        }
        
        public global::System.TimeSpan GetRequestTimeout() {
            return this.requestTimeout;
        }
        
        public void SetRequestTimeout(global::System.TimeSpan value) {
            this.requestTimeout = value;
        }
        
        public int[] GetBackoffDelays() {
            return this.backoffDelays;
        }
        
        public void SetBackoffDelays(int[] value) {
            this.backoffDelays = value;
        }
        
        /// <summary>
        /// Lock-free add: combines with a snapshot and retries if CompareExchange finds another
        /// thread changed the field in between. The same pattern is used by every Add and Remove
        /// method below.
        /// </summary>
        public void AddMessageReceived(global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> value) {
            global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> oldHandler;
            global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> currentHandler = this.messageReceived;
            do {
                oldHandler = currentHandler;
                global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> newHandler = ((global::System.Action<string, global::System.Text.Json.Nodes.JsonObject>)(global::System.Delegate.Combine(oldHandler, value)));
                currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.messageReceived, newHandler, oldHandler);
            }
            while ((currentHandler != oldHandler));
        }
        
        /// <summary>
        /// Delegate.Remove returns the list unchanged when the handler is absent, so removing an
        /// unknown handler is harmless.
        /// </summary>
        public void RemoveMessageReceived(global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> value) {
            global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> oldHandler;
            global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> currentHandler = this.messageReceived;
            do {
                oldHandler = currentHandler;
                global::System.Action<string, global::System.Text.Json.Nodes.JsonObject> newHandler = ((global::System.Action<string, global::System.Text.Json.Nodes.JsonObject>)(global::System.Delegate.Remove(oldHandler, value)));
                currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.messageReceived, newHandler, oldHandler);
            }
            while ((currentHandler != oldHandler));
        }
        
        public void AddStateChanged(global::System.Action<ConnectionState> value) {
            global::System.Action<ConnectionState> oldHandler;
            global::System.Action<ConnectionState> currentHandler = this.stateChanged;
            do {
                oldHandler = currentHandler;
                global::System.Action<ConnectionState> newHandler = ((global::System.Action<ConnectionState>)(global::System.Delegate.Combine(oldHandler, value)));
                currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.stateChanged, newHandler, oldHandler);
            }
            while ((currentHandler != oldHandler));
        }
        
        public void RemoveStateChanged(global::System.Action<ConnectionState> value) {
            global::System.Action<ConnectionState> oldHandler;
            global::System.Action<ConnectionState> currentHandler = this.stateChanged;
            do {
                oldHandler = currentHandler;
                global::System.Action<ConnectionState> newHandler = ((global::System.Action<ConnectionState>)(global::System.Delegate.Remove(oldHandler, value)));
                currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.stateChanged, newHandler, oldHandler);
            }
            while ((currentHandler != oldHandler));
        }
        
        public void AddConnectionChanged(global::System.Action<bool> value) {
            global::System.Action<bool> oldHandler;
            global::System.Action<bool> currentHandler = this.connectionChanged;
            do {
                oldHandler = currentHandler;
                global::System.Action<bool> newHandler = ((global::System.Action<bool>)(global::System.Delegate.Combine(oldHandler, value)));
                currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.connectionChanged, newHandler, oldHandler);
            }
            while ((currentHandler != oldHandler));
        }
        
        public void RemoveConnectionChanged(global::System.Action<bool> value) {
            global::System.Action<bool> oldHandler;
            global::System.Action<bool> currentHandler = this.connectionChanged;
            do {
                oldHandler = currentHandler;
                global::System.Action<bool> newHandler = ((global::System.Action<bool>)(global::System.Delegate.Remove(oldHandler, value)));
                currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.connectionChanged, newHandler, oldHandler);
            }
            while ((currentHandler != oldHandler));
        }
        
        /// <summary>
        /// Queues the action on the sync context if there is one, otherwise runs it now. Either
        /// way, an exception from a handler is passed to errorRaised instead of reaching the caller
        /// or the receive loop.
        /// </summary>
        private void Post(global::System.Action action) {
            if ((this.syncContext == null)) {
                try {
                    action();
                }
                catch (global::System.Exception ex) {
                    // errorRaised is invoked directly, not through Post.
                    this.errorRaised?.Invoke(ex);
                }
            }
            else {
                this.syncContext.Post(delegate (object _) {
                        try {
                            action();
                        }
                        catch (global::System.Exception ex) {
                            this.errorRaised?.Invoke(ex);
                        }
                    }, null);
            }
        }
        
        public void AddError(global::System.Action<global::System.Exception> value) {
            global::System.Action<global::System.Exception> oldHandler;
            global::System.Action<global::System.Exception> currentHandler = this.errorRaised;
            do {
                oldHandler = currentHandler;
                global::System.Action<global::System.Exception> newHandler = ((global::System.Action<global::System.Exception>)(global::System.Delegate.Combine(oldHandler, value)));
                currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.errorRaised, newHandler, oldHandler);
            }
            while ((currentHandler != oldHandler));
        }
        
        public void RemoveError(global::System.Action<global::System.Exception> value) {
            global::System.Action<global::System.Exception> oldHandler;
            global::System.Action<global::System.Exception> currentHandler = this.errorRaised;
            do {
                oldHandler = currentHandler;
                global::System.Action<global::System.Exception> newHandler = ((global::System.Action<global::System.Exception>)(global::System.Delegate.Remove(oldHandler, value)));
                currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.errorRaised, newHandler, oldHandler);
            }
            while ((currentHandler != oldHandler));
        }
        
        /// <summary>
        /// Repeated transitions to the same state are ignored, so listeners see only real changes.
        /// next is captured so a queued callback reports this transition even if the state moves on
        /// before it runs.
        /// </summary>
        private void ChangeState(ConnectionState next) {
            if ((this.GetState() == next)) {
                return;
            }
            this.SetState(next);
            this.Post(delegate () {
                    this.stateChanged?.Invoke(next);
                });
        }
        
        /// <summary>
        /// Clearing closed first re-enables reconnects after an earlier CloseAsync. A failed open
        /// leaves the client in Disconnected and rethrows the original error.
        /// </summary>
        public async global::System.Threading.Tasks.Task ConnectAsync(global::System.Threading.CancellationToken cancellationToken = default) {
            this.closed = false;
            this.ChangeState(ConnectionState.Connecting);
            try {
                await this.OpenConnectionAsync(cancellationToken);
            }
            catch {
                this.ChangeState(ConnectionState.Disconnected);
                throw ;
            }
            this.ChangeState(ConnectionState.Connected);
        }
        
        /// <summary>
        /// Steps must stay in this order. The old endpoint is disposed and its loop cancelled
        /// before the new one opens. The new endpoint is stored before the loop starts, so the loop
        /// sees itself as current. The loop runs before the handshake, because the handshake reply
        /// is delivered through that loop.
        /// </summary>
        private async global::System.Threading.Tasks.Task OpenConnectionAsync(global::System.Threading.CancellationToken cancellationToken) {
            if ((this.connection != null)) {
                await this.connection.DisposeAsync();
                this.connection = null;
            }
            this.receiveCts?.Cancel();
            IRemoteEndpoint next = this.connectionFactory();
            // The connection field is set only after this call succeeds, so a failure here leaves
            // it null rather than pointing at a half-open endpoint; the endpoint is disposed.
            try {
                await next.ConnectAsync(this.GetEndpoint(), cancellationToken);
            }
            catch (global::System.Exception) {
                await next.DisposeAsync();
                throw;
            }
            this.connection = next;
            this.receiveCts = new global::System.Threading.CancellationTokenSource();
            // Started without awaiting, because the loop runs for the life of the connection.
            global::System.Threading.Tasks.Task.Run(() => this.ReceiveLoopAsync(next, this.receiveCts.Token));
            try {
                await this.HandshakeAsync();
            }
            catch (global::System.Exception) {
                // Clears the field only if no other open has replaced it meanwhile, then disposes
                // the endpoint and rethrows so the caller sees the handshake failure.
                if ((this.connection == next)) {
                    this.connection = null;
                }
                try {
                    await next.DisposeAsync();
                }
                catch (global::System.Exception ) {
                }
                throw;
            }
        }
        
        /// <summary>
        /// Builds the profile from identifier, label and attributes, then sends the access token
        /// and profile as the first request. Each attribute list is cut to its first 16 values; for
        /// example, a list of 20 sends 16. An error reply throws ApiException, which makes
        /// OpenConnectionAsync discard the connection.
        /// </summary>
        private async global::System.Threading.Tasks.Task HandshakeAsync() {
            JsonObject attributes = new JsonObject();
            foreach (KeyValuePair<string, List<string>> entry in this.GetOptions().GetAttributes()) {
                JsonArray values = new JsonArray();
                foreach (string value in entry.Value.Take(16)) {
                    values.Add(value);
                }
                attributes[entry.Key] = values;
            }
            JsonObject profile = JsonNodeExtensions.CreateObject(new (string, JsonNode)[] {
                    (StringTable.CachedText14(), this.GetOptions().GetIdentifier()),
                    (StringTable.CachedText101(), this.GetOptions().GetLabel()),
                    (StringTable.CachedText697(), attributes),
                });
            // Passes no cancellation token, so only the request timeout bounds the handshake.
            await this.SendRequestAsync(StringTable.CachedText693(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[] {
                    (StringTable.CachedText694(), 1),
                    (StringTable.CachedText695(), StringTable.CachedText96()),
                    (StringTable.CachedText623(), this.GetAccessToken()),
                    (StringTable.CachedText696(), profile),
                }), default(global::System.Threading.CancellationToken));
        }
        
        /// <summary>
        /// closed is set before anything is torn down, so a receive loop that ends because of this
        /// close does not start a reconnect, and any running reconnect loop exits at its next
        /// check.
        /// </summary>
        public async global::System.Threading.Tasks.Task CloseAsync() {
            this.closed = true;
            this.receiveCts?.Cancel();
            if ((this.connection != null)) {
                await this.connection.DisposeAsync();
                this.connection = null;
            }
            this.ChangeState(ConnectionState.Disconnected);
        }
        
        /// <summary>
        /// Reads text frames until the endpoint returns null, the token is cancelled or a read
        /// throws. Replies are matched to pending requests by id; other frames whose type has the
        /// event prefix are posted as events. Frames that fail to parse are skipped.
        /// </summary>
        private async global::System.Threading.Tasks.Task ReceiveLoopAsync(IRemoteEndpoint source, global::System.Threading.CancellationToken token) {
            try {
                while (!token.IsCancellationRequested) {
                    string text = await source.ReadTextAsync(token);
                    if ((text == null)) {
                        break;
                    }
                    global::System.Text.Json.Nodes.JsonObject message = MessageCodec.Parse(text);
                    if ((message == null)) {
                        continue;
                    }
                    string type = JsonNodeExtensions.GetString(message, StringTable.CachedText413(), StringTable.CachedText3());
                    // Only the two reply types are matched by id. A reply with no id or no
                    // matching entry, such as one already timed out, falls through to the event
                    // check and is otherwise dropped.
                    if (((type == StringTable.CachedText614())
                                || (type == StringTable.CachedText698()))) {
                        if (JsonNodeExtensions.HasValue(message, StringTable.CachedText699())
                                    && this.pendingRequests.TryRemove(JsonNodeExtensions.GetLong(message, StringTable.CachedText699(), 0L), out TaskCompletionSource<JsonObject> pending)) {
                            pending.TrySetResult(message);
                            continue;
                        }
                    }
                    if (type.StartsWith(StringTable.CachedText700())) {
                        // The event name is the type with its first three characters removed, and
                        // missing event data is replaced by an empty object so handlers never get
                        // null.
                        string eventName = type.Substring(3, (type.Length - 3));
                        global::System.Text.Json.Nodes.JsonObject eventData = JsonNodeExtensions.GetObject(message, StringTable.CachedText414()) ?? new JsonObject();
                        if ((eventName == StringTable.CachedText701())) {
                            // This event invalidates the saved resume token, so the next reconnect
                            // opens a fresh session instead of resuming.
                            this.ResumeToken = null;
                        }
                        this.Post(delegate () {
                                this.messageReceived?.Invoke(eventName, eventData);
                            });
                    }
                }
            }
            catch (global::System.OperationCanceledException ) {
            }
            catch (global::System.Exception ) {
            }
            // A loop for an endpoint that is no longer current (replaced by a newer open, or
            // cleared by CloseAsync) stops here, so it neither fails the new connection's requests
            // nor starts a reconnect.
            if ((source != this.connection)) {
                return;
            }
            // Every request still waiting on this connection is failed at once instead of waiting
            // for its timeout. TryRemove keeps this from racing a timeout that completes the same
            // entry.
            foreach (KeyValuePair<long, TaskCompletionSource<JsonObject>> entry in this.pendingRequests) {
                if (this.pendingRequests.TryRemove(entry.Key, out TaskCompletionSource<JsonObject> pending)) {
                    pending.TrySetException(new ApiException(StringTable.CachedText422(), null, null));
                }
            }
            if (this.closed) {
                this.ChangeState(ConnectionState.Disconnected);
                return;
            }
            if (this.GetShouldReconnect()) {
                // The flag is set before the pump starts, so a pump that is already running sees
                // it and loops once more instead of missing this drop.
                global::System.Threading.Volatile.Write(ref this.reconnectPending, 1);
                global::System.Threading.Tasks.Task.Run(() => this.RunReconnectPumpAsync());
            }
            else {
                this.ChangeState(ConnectionState.Disconnected);
            }
        }
        
        /// <summary>
        /// If another pump already holds pumpRunning, this call returns and leaves the work to it.
        /// The while condition catches a drop that happens after ReconnectAsync returns but before
        /// the guard is released.
        /// </summary>
        private async global::System.Threading.Tasks.Task RunReconnectPumpAsync() {
            do {
                if ((global::System.Threading.Interlocked.Exchange(ref this.pumpRunning, 1) == 1)) {
                    return;
                }
                global::System.Threading.Interlocked.Increment(ref this.PumpEntries);
                try {
                    await this.ReconnectAsync();
                }
                finally {
                    global::System.Threading.Volatile.Write(ref this.pumpRunning, 0);
                }
            }
            while ((!(this.closed) 
                        && (global::System.Threading.Volatile.Read(ref this.reconnectPending) != 0)));
        }
        
        /// <summary>
        /// Attempt n waits backoffDelays[min(n, length-1)]. With the default array, attempts 0 to 5
        /// wait 1, 2, 4, 8, 15 and 30 seconds, and attempt 7 uses index 5, so 30 seconds. Any
        /// exception from an attempt falls to the empty catch and leads to the next attempt.
        /// </summary>
        private async global::System.Threading.Tasks.Task ReconnectAsync() {
            this.ChangeState(ConnectionState.Reconnecting);
            for (int attempt = 0; !(this.closed); attempt++) {
                int delayMs = this.GetBackoffDelays()[global::System.Math.Min(attempt, (this.GetBackoffDelays().Length - 1))];
                await global::System.Threading.Tasks.Task.Delay(delayMs);
                // Checked again after the delay, because CloseAsync may have run while this loop
                // was waiting.
                if ((this.closed)) {
                    return;
                }
                try {
                    global::System.Threading.Volatile.Write(ref this.reconnectPending, 0);
                    await this.OpenConnectionAsync(global::System.Threading.CancellationToken.None);
                    bool resumed = false;
                    // Captured before the resume request, because the error branch below can null
                    // the token while the connectionChanged callback still has to fire.
                    bool hadResumeToken = (this.ResumeToken != null);
                    if ((this.ResumeToken != null)) {
                        try {
                            global::System.Text.Json.Nodes.JsonObject result = await this.SendRequestAsync(StringTable.CachedText626(), JsonNodeExtensions.CreateObject(new (string, JsonNode)[] {
                                    (StringTable.CachedText81(), this.ResumeToken),
                                }), default(global::System.Threading.CancellationToken));
                            this.ResumeState = JsonNodeExtensions.GetObject(result, StringTable.CachedText82());
                            resumed = true;
                        }
                        catch (ApiException ex) when (((ex.Code == StringTable.CachedText607())
                                    || ((ex.Code == StringTable.CachedText627())
                                    || (ex.Code == StringTable.CachedText628())))) {
                            this.ResumeToken = null;
                        }
                    }
                    // Set to 1 again here means the new connection dropped during the resume step,
                    // so the loop starts the next attempt instead of reporting success.
                    if ((global::System.Threading.Volatile.Read(ref this.reconnectPending) == 1)) {
                        continue;
                    }
                    this.ChangeState(ConnectionState.Connected);
                    // connectionChanged fires only when a resume was tried. It carries true if the
                    // session resumed and false if the token was rejected.
                    if (hadResumeToken) {
                        this.Post(delegate () {
                                this.connectionChanged?.Invoke(resumed);
                            });
                    }
                    return;
                }
                catch (global::System.Exception ) {
                }
            }
        }
        
        /// <summary>
        /// Polls every 100 ms until the state is Connected, the deadline passes or the client closes. A
        /// zero timeout checks only the current state. A 1-second timeout with no connection
        /// returns false after about ten polls.
        /// </summary>
        public async global::System.Threading.Tasks.Task<bool> WaitForConnectedAsync(global::System.TimeSpan timeout) {
            global::System.DateTime deadline = global::System.DateTime.UtcNow + timeout;
            while (((this.GetState() != ConnectionState.Connected)
                        && ((global::System.DateTime.UtcNow < deadline)
                        && !(this.closed)))) {
                await global::System.Threading.Tasks.Task.Delay(100);
            }
            return (this.GetState() == ConnectionState.Connected);
        }
        
        public async global::System.Threading.Tasks.Task<global::System.Text.Json.Nodes.JsonObject> SendRequestAsync(string method, global::System.Text.Json.Nodes.JsonObject data = null, global::System.Threading.CancellationToken cancellationToken = default) {
            // Fails at once with the same error used for a dropped connection when nothing is
            // connected.
            IRemoteEndpoint target = (this.connection 
                        ?? throw new ApiException(StringTable.CachedText422(), null, null));
            long requestId = global::System.Threading.Interlocked.Increment(ref this.lastRequestId);
            // Asynchronous continuations keep the awaiting caller from running inline inside
            // TrySetResult on the receive loop's thread, which would stall reading.
            TaskCompletionSource<JsonObject> completion = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so a reply that arrives before the send returns still
            // finds its entry.
            this.pendingRequests[requestId] = completion;
            try {
                await target.SendAsync(MessageCodec.Encode(method, ((int)(requestId)), data), cancellationToken);
            }
            catch (global::System.Exception ) {
                // A failed send removes the entry and is reported as the dropped-connection error,
                // not as the underlying exception.
                this.pendingRequests.TryRemove(requestId, out TaskCompletionSource<JsonObject> _);
                throw new ApiException(StringTable.CachedText422(), null, null);
            }
            global::System.Threading.CancellationTokenSource timeoutCts = new global::System.Threading.CancellationTokenSource(this.GetRequestTimeout());
            try {
                // On timeout, the callback fails the request only if it can still remove the
                // entry. If the reply already took it, the callback does nothing.
                global::System.Threading.CancellationTokenRegistration registration = timeoutCts.Token.Register(delegate () {
                        if (this.pendingRequests.TryRemove(requestId, out TaskCompletionSource<JsonObject> pending)) {
                            pending.TrySetException(new ApiException(StringTable.CachedText692(), null, null));
                        }
                    });
                try {
                    global::System.Text.Json.Nodes.JsonObject response = await completion.Task;
                    // A reply of the success type returns its data, or an empty object if the data
                    // is missing. Any other reply is turned into an ApiException built from the
                    // reply's message, code and data fields.
                    if ((JsonNodeExtensions.GetString(response, StringTable.CachedText413(), StringTable.CachedText3()) == StringTable.CachedText614())) {
                        return JsonNodeExtensions.GetObject(response, StringTable.CachedText414()) ?? new JsonObject();
                    }
                    throw new ApiException(JsonNodeExtensions.GetString(response, StringTable.CachedText85(), StringTable.CachedText613()), JsonNodeExtensions.GetString(response, StringTable.CachedText477(), StringTable.CachedText3()), JsonNodeExtensions.GetObject(response, StringTable.CachedText414()));
                }
                finally {
                    registration.Dispose();
                }
            }
            finally {
                timeoutCts.Dispose();
            }
        }
        
        /// <summary>
        /// Disposes the endpoint but leaves the field and closed untouched. If its receive loop
        /// then ends, the loop still treats that endpoint as current and takes the drop path,
        /// including a reconnect when enabled.
        /// </summary>
        public async global::System.Threading.Tasks.Task ReleaseConnectionAsync() {
            IRemoteEndpoint current = this.connection;
            if ((current != null)) {
                await current.DisposeAsync();
            }
        }
        
        /// <summary>
        /// Disposing is the same as CloseAsync, so it stops reconnects and ends in Disconnected.
        /// </summary>
        public global::System.Threading.Tasks.ValueTask DisposeAsync() {
            return new global::System.Threading.Tasks.ValueTask(this.CloseAsync());
        }
    }
}
