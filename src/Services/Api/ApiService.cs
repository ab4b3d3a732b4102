using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using aldeZa.Models;

namespace aldeZa.Services.Api;

/// <summary>
/// Terminal API client for the fenreRix Portal. All cloud communication goes through here:
/// auth, bookings, routes, PIREPs with the recorded GPS track, live position updates,
/// event banners, airport coordinates, fleet reservations, leases and ferry flights.
/// </summary>
public class ApiService : IDisposable
{
    private const string ApiPrefix = "/wp-json/fenrerix/v1";
    private const int MaxRetries = 3;

    /// <summary>Basis-URL des Servers, gesetzt beim Login.</summary>
    public string BaseUrl => _baseUrl;

    public bool IsAuthenticated => !string.IsNullOrEmpty(_accessToken);

    public bool IsOnline => _isOnline;
    public int? PilotId { get; private set; }

    /// <summary>Rules/minima the server answered the LAST login/refresh with.</summary>
    public RulesConfig? LastRules { get; private set; }
    public int OfflineQueueCount => _offlineQueue.Count;

    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _jsonOpts;
    private readonly ConcurrentQueue<Func<Task>> _offlineQueue = new();
    private readonly System.Threading.Timer _queueTimer;
    private int _flushing;
    private bool _isOnline = true;

    private string _baseUrl = "";
    private string _accessToken = "";
    private string _refreshToken = "";
    private DateTime _tokenExpiresAt = DateTime.MinValue;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public ApiService()
    {
        // Certificate Pinning: Only trust public key of our domain
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = ValidateServerCertificate
        };

        _http = new HttpClient(handler)
        {
            // Kein client-weites Limit: jeder Call setzt sein eigenes (RequestTimeout, PIREP 60 s),
            // sonst stalled der sequenziell laufende Startup unendlich wenn die erste
            // API-Anfrage nie antwortet.
            Timeout = Timeout.InfiniteTimeSpan
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("fenreRix-Client/1.0");

        _jsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            // Zahlen/Floats als String akzeptieren (Distanz "35,63" vs 35.63, NaN …) —
            // sonst scheitert das strikte double an "35,53" ("The JSON value could not be converted").
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
            // Bool-Felder tolerant (0/1, "1", "true", null) — sonst scheitert der
            // gesamte Login mit "could not be converted to Boolean" bei PHP-loose-typed Werten.
            Converters = { new aldeZa.Helpers.FlexBoolConverter() }
        };

        // Flush offline queue every 30s
        _queueTimer = new System.Threading.Timer(FlushQueueCallback, null,
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Validates that the server certificate chain roots into one of our pinned
    /// trust anchors.
    /// </summary>
    private static bool ValidateServerCertificate(
        HttpRequestMessage request,
        X509Certificate2? cert,
        X509Chain? chain,
        SslPolicyErrors sslErrors)
    {
        // Gepinnter Host ohne gueltiges TLS = harter Fehler. KEIN Fallback auf
        // Chain-Pruefung: mit hinzugefuegter Root wuerde die jedes beliebige
        // Zertifikat akzeptieren (Audit-Befund), der Pin waere dann nutzlos.
        if (sslErrors != SslPolicyErrors.None)
        {
            Serilog.Log.Warning("SSL validation failed: {Errors} for {Host}", sslErrors, request.RequestUri?.Host);
            return false;
        }

        if (chain == null || cert == null) return false;

        // Walk chain: last element is the root CA
        if (chain.ChainElements.Count > 0)
        {
            var root = chain.ChainElements[^1].Certificate;
            var rootThumbprint = root.GetCertHashString(HashAlgorithmName.SHA256);

            if (TrustedRootThumbprints.Contains(rootThumbprint, StringComparer.OrdinalIgnoreCase))
                return true;
        }

        Serilog.Log.Warning("Certificate pinning failed for {Host}: no trusted root in chain", request.RequestUri?.Host);
        return false;
    }
    // ─── Auth ──────────────────────────────────────────────

    public async Task<AuthResponse> LoginAsync(string serverUrl, string username, string password)
    {
        // The check is case-insensitive, and only https URLs are accepted, so every call goes
        // through the pinning callback.
        if (!serverUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Server URL must use HTTPS.");

        // The trailing slash is trimmed so that Url() does not produce a double slash before
        // ApiPrefix.
        _baseUrl = serverUrl.TrimEnd('/');

        var res = await PostAsync<AuthResponse>("/auth/login", new { username, password }, auth: false);
        _accessToken = res.AccessToken;
        _refreshToken = res.RefreshToken;
        // Expiry is taken from the local clock at response time, so network latency makes the
        // stored expiry slightly late rather than early.
        _tokenExpiresAt = DateTime.UtcNow.AddSeconds(res.ExpiresIn);
        PilotId = res.Pilot?.Id;
        // The token goes into the shared default headers, so every later request, including queued
        // ones, uses the current token.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        _isOnline = true;

        Serilog.Log.Information("Logged in (pilot_id={PilotId})", PilotId);
        LastRules = res.Rules;
        return res;
    }

    /// <summary>
    /// Silently refresh the access token using the stored refresh token.
    /// Returns true on success, false if refresh token is invalid/expired.
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        // After Logout, or before any login, this returns false without contacting the server.
        if (string.IsNullOrEmpty(_refreshToken)) return false;
        try
        {
            var res = await PostAsync<AuthResponse>("/auth/refresh", new { refresh_token = _refreshToken }, auth: false);
            _accessToken = res.AccessToken;
            // The old refresh token is kept when the server does not rotate it.
            if (!string.IsNullOrEmpty(res.RefreshToken)) _refreshToken = res.RefreshToken;
            _tokenExpiresAt = DateTime.UtcNow.AddSeconds(res.ExpiresIn);
            // Rules are kept from the previous login when the refresh response omits them.
            if (res.Rules != null) LastRules = res.Rules;
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            Serilog.Log.Debug("Token refreshed");
            return true;
        }
        catch (Exception ex)
        {
            // Every failure, including network errors, reports false. Callers cannot tell a
            // rejected token from an outage.
            Serilog.Log.Error(ex, "Token refresh failed");
            return false;
        }
    }

    public void Logout()
    {
        _accessToken = "";
        _refreshToken = "";
        _tokenExpiresAt = DateTime.MinValue;
        PilotId = null;
        // The base URL, LastRules and the offline queue survive logout. Queued posts are held back
        // because IsAuthenticated turns false, and are sent only if the same pilot logs in again.
        _http.DefaultRequestHeaders.Authorization = null;
    }

    public async Task<PilotProfile> GetMeAsync() =>
        await GetAsync<PilotProfile>("/auth/me");

    public async Task<List<RouteInfo>> GetRoutesAsync() =>
        (await GetAsync<PaginatedResponse<RouteInfo>>("/routes")).Items;

    public async Task<PaginatedResponse<RouteInfo>> SearchRoutesAsync(
        string? search = null,
        string? depIcao = null,
        string? arrIcao = null,
        int page = 1,
        int perPage = 20,
        bool eligible = false,
        bool minAvailable = false)
    {
        // Paging parameters are always sent. Optional filters are escaped and added only when
        // non-blank, and the flags only when true.
        var parts = new List<string> { $"per_page={perPage}", $"page={page}" };
        if (!string.IsNullOrWhiteSpace(search)) parts.Add("search=" + Uri.EscapeDataString(search));
        if (!string.IsNullOrWhiteSpace(depIcao)) parts.Add("departure_icao=" + Uri.EscapeDataString(depIcao));
        if (!string.IsNullOrWhiteSpace(arrIcao)) parts.Add("arrival_icao=" + Uri.EscapeDataString(arrIcao));
        if (eligible) parts.Add("eligible=1");
        if (minAvailable) parts.Add("min_available=1");
        return await GetAsync<PaginatedResponse<RouteInfo>>("/routes?" + string.Join("&", parts));
    }

    public async Task<List<BookingInfo>> GetBookingsAsync() =>
        (await GetAsync<PaginatedResponse<BookingInfo>>("/bookings")).Items;

    public async Task<BookingInfo> CreateBookingAsync(CreateBookingRequest req) =>
        await PostAsync<BookingInfo>("/bookings", req);

    /// <summary>
    /// Apron-Order: Flotte der Route (Abflug) mit Parkposition + Live-Tankstand,
    /// passende zuerst. Basis fuer Startposition (Parent + follower sortieren) und
    /// den Tanken-vor-Send-Button.
    /// </summary>
    public async Task<AircraftAtAirportListResponse> GetAvailableAircraftForRouteAsync(int routeId) =>
        await GetAsync<AircraftAtAirportListResponse>($"/routes/{routeId}/available-aircraft");

    /// <summary>
    /// Flotte EINES Flughafens per ICAO-Code (ohne Route/Passagiere).
    /// Quelle fuer das Tankstand-Update ("Aktualisieren").
    /// </summary>
    public async Task<AircraftAtAirportListResponse> GetFleetAtAirportAsync(string icao) =>
        await GetAsync<AircraftAtAirportListResponse>("/fleet/at-airport?icao=" + Uri.EscapeDataString(icao));

    /// <summary>
    /// Storniert eine eigene Buchung.
    /// </summary>
    public async Task CancelBookingAsync(int bookingId) =>
        await PostAsync<object>($"/bookings/{bookingId}/cancel", new { });

    /// <summary>
    /// Verfuegbare Jets fuer einen gebuchten Flug (Route egal): Abflug + alle Reservierungs-
    /// Airports des Kunden. Basis fuer den Tail-Wechsel-Knopf.
    /// </summary>
    public async Task<CandidateAircraftResponse> GetCandidateAircraftForBookingAsync(int bookingId) =>
        await GetAsync<CandidateAircraftResponse>($"/bookings/{bookingId}/candidate-aircraft");

    /// <summary>
    /// Jet nachtraeglich an eine Buchung haengen/tauschen.
    /// </summary>
    public async Task<BookingInfo> AssignAircraftToBookingAsync(int bookingId, int aircraftId) =>
        await PostAsync<BookingInfo>($"/bookings/{bookingId}/aircraft", new { aircraft_id = aircraftId });

    /// <summary>
    /// Aircraft IDs reserved by this pilot (claim-but-skip).
    /// </summary>
    public async Task<HashSet<int>> GetMyReservedAircraftIdsAsync()
    {
        try
        {
            var r = await GetAsync<MyReservationsResponse>("/reservations");
            // Errors and an absent list both give an empty set, so callers cannot tell "none
            // reserved" from "lookup failed".
            if (r?.Reservations == null) return new HashSet<int>();
            return r.Reservations.Select(x => x.AircraftId).ToHashSet();
        }
        catch
        {
            return new HashSet<int>();
        }
    }

    /// <summary>
    /// Gepachtete Flieger (Self-Service).
    /// </summary>
    public async Task<List<MyLeaseItem>> GetMyLeasesAsync()
    {
        // The same rule applies here: failure and "no leases" both give an empty list.
        try { return (await GetAsync<MyLeasesResponse>("/leases"))?.Leases ?? new List<MyLeaseItem>(); }
        catch { return new List<MyLeaseItem>(); }
    }

    public async Task<HashSet<int>> GetMyLeasedAircraftIdsAsync() =>
        (await GetMyLeasesAsync()).Select(l => l.AircraftId).ToHashSet();

    // ─── Ferry Flights ──────────────────────────────────────

    /// <summary>
    /// Offene Nicht-Pax-Ueberfuehrungen, nach Standort.
    /// </summary>
    public async Task<FerryListResponse> GetFerriesAsync(string? fromIcao = null)
    {
        // Without an ICAO the server receives no filter.
        var ep = "/ferry";
        if (!string.IsNullOrWhiteSpace(fromIcao))
            ep += "?from_icao=" + Uri.EscapeDataString(fromIcao);
        return await GetAsync<FerryListResponse>(ep);
    }

    /// <summary>
    /// Offenen Ueberfuehrungsflug als eigenen Flug uebernehmen.
    /// </summary>
    public async Task<FerryBookResponse> BookFerryAsync(int ferryId) =>
        await PostAsync<FerryBookResponse>($"/ferry/{ferryId}/book", new { });

    /// <summary>
    /// Transit-Entscheidung: gesperrter Jet stationiert → weiterschicken oder
    /// 'Bleiben & Einchecken'.
    /// </summary>
    public async Task<TransitResponse> GetTransitAsync() =>
        await GetAsync<TransitResponse>("/ferry/transit");

    /// <summary>
    /// Pilot-Transfer zu einem anderen Standort.
    /// </summary>
    public async Task<TransferResponse> TransferPilotAsync(string toIcao, string mode = "realtime") =>
        await PostAsync<TransferResponse>("/ferry/transfer", new { to_icao = toIcao, mode });

    /// <summary>
    /// Standorte mit Jet-Zahl — fuer die Ferry-Sicht.
    /// </summary>
    public async Task<AirportAircraftListResponse> GetAirportsWithAircraftAsync() =>
        await GetAsync<AirportAircraftListResponse>("/ferry/airports");

    /// <summary>
    /// Jets an einem Standort — fuer den Startort-Dropdown beim Ueberstellungs-Wunsch.
    /// </summary>
    public async Task<AircraftAtAirportListResponse> GetAircraftAtAirportAsync(string icao) =>
        await GetAsync<AircraftAtAirportListResponse>("/ferry/airports/" + Uri.EscapeDataString(icao) + "/aircraft");

    /// <summary>Jet zur Ueberstellung anbieten; to_icao='' = intern.</summary>
    public async Task<FerryRequestResponse> CreateFerryRequestAsync(int aircraftId, string? toIcao = null, string mode = "request") =>
        await PostAsync<FerryRequestResponse>("/ferry/request", new { aircraft_id = aircraftId, to_icao = toIcao ?? "", mode });

    /// <summary>Leerposition-Schaetzung VOR dem Anlegen.</summary>
    public async Task<FerryEstimateResponse> EstimateFerryAsync(int aircraftId, string toIcao, string mode) =>
        await PostAsync<FerryEstimateResponse>("/ferry/estimate", new { aircraft_id = aircraftId, to_icao = toIcao ?? "", mode });

    /// <summary>Transit auf dem gesperrten Jet abbrechen.</summary>
    public async Task<CancelTransitResponse> CancelTransitAsync() =>
        await PostAsync<CancelTransitResponse>("/ferry/transit/cancel", new { });

    /// <summary>Eigene (noch gebuchte) Ueberfuehrung abbrechen.</summary>
    public async Task<CancelFerryResponse> CancelFerryAsync(int ferryId) =>
        await PostAsync<CancelFerryResponse>($"/ferry/{ferryId}/cancel", new { });

    /// <summary>Ausstehende Ueberstellungswuensche des Piloten.</summary>
    public async Task<MyFerryRequestsResponse> GetMyFerryRequestsAsync() =>
        await GetAsync<MyFerryRequestsResponse>("/ferry/my-requests");

    /// <summary>Leerposition-Schaetzung fuer den Pilot-Wechsel zu einem anderen Standort.</summary>
    public async Task<TransferEstimateResponse> EstimateTransferAsync(string toIcao) =>
        await PostAsync<TransferEstimateResponse>("/ferry/transfer/estimate", new { to_icao = toIcao });

    // ─── Live positions (Air count / Map Tracking) ──────────

    /// <summary>POST /live/start</summary>
    public async Task<LiveFlightResponse> LiveStartAsync(LiveStartRequest req) =>
        await PostAsync<LiveFlightResponse>("/live/start", req);

    /// <summary>
    /// POST /live/update — every ~5s (Live-Map; kein Flugbuch). Mit Retry;
    /// Fehler werden im Ergebnis zurueckgegeben statt geworfen.
    /// </summary>
    public async Task<LiveUpdateOutcome> LiveUpdateAsync(LiveUpdateRequest req)
    {
        try
        {
            // A timeout of null means the 15 s RequestTimeout applies to each attempt.
            var r = await PostWithRetryAsync<LiveUpdateResponse>("/live/update", req, timeout: null);
            _isOnline = true;
            return new LiveUpdateOutcome(r.Updated, null);
        }
        catch (Exception ex)
        {
            // Any failure marks the service offline until the next successful live update or
            // login.
            _isOnline = false;
            // Nothing is enqueued here. The failure is only returned in the outcome.
            Serilog.Log.Warning("Live update failed — queued for retry");
            return new LiveUpdateOutcome(false, ex);
        }
    }

    /// <summary>POST /live/end</summary>
    public async Task LiveEndAsync()
    {
        try
        {
            await PostAsync<object>("/live/end", new { });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Live end failed — non-critical");
            // Non-critical — pilot is going to end flight anyway
        }
    }

    /// <summary>
    /// GET /live/flights — pilots flying right now (Live-Map).
    /// </summary>
    public async Task<List<LiveMapPilot>> GetLiveFlightsAsync() =>
        await GetAsync<List<LiveMapPilot>>("/live/flights");

    // ─── Airports ────────────────────────────────────────────
    /// <summary>GET /airports/{icao} — null when unknown or invalid.</summary>
    public async Task<AirportCoordinatesResponse?> GetAirportCoordinatesAsync(string icao)
    {
        if (string.IsNullOrWhiteSpace(icao)) return null;
        var code = icao.Trim().ToUpperInvariant();
        // Codes shorter than 3 or longer than 7 characters are rejected locally without a request.
        if (code.Length < 3 || code.Length > 7) return null;
        try
        {
            return await GetAsync<AirportCoordinatesResponse>("/airports/" + Uri.EscapeDataString(code));
        }
        catch
        {
            return null;
        }
    }

    // ─── PIREP / Flight Log ────────────────────────────────

    public async Task<PirepResponse> SubmitPirepAsync(PirepSubmission pirep)
    {
        // The key is set on the submission object itself. Retries below, and any later
        // resubmission of the same object, reuse it rather than minting a new one.
        if (string.IsNullOrEmpty(pirep.IdempotencyKey))
            pirep.IdempotencyKey = Guid.NewGuid().ToString("N");

        // Debug: log payload size
        var bodyJson = System.Text.Json.JsonSerializer.Serialize(pirep, _jsonOpts);
        Serilog.Log.Information("SubmitPirep: payload={Size} bytes, track_log={TL}, events={Ev}, idem={Key}",
            bodyJson.Length,
            pirep.TrackLog?.Count ?? 0,
            pirep.Events?.Count ?? 0,
            pirep.IdempotencyKey);

        // PIREPs get 60 s per attempt. Requests that pass no timeout get the 15 s RequestTimeout.
        return await PostWithRetryAsync<PirepResponse>("/pireps", pirep, timeout: TimeSpan.FromSeconds(60));
    }

    public async Task<PaginatedResponse<PirepListItem>> GetMyPirepsAsync(int page = 1, int perPage = 20) =>
        await GetAsync<PaginatedResponse<PirepListItem>>($"/pireps/my?page={page}&per_page={perPage}");

    public async Task<PirepDetail> GetPirepDetailAsync(int id) =>
        await GetAsync<PirepDetail>($"/pireps/{id}");

    public async Task<List<PirepTrackEntry>> GetPirepTrackAsync(int id) =>
        await GetAsync<List<PirepTrackEntry>>($"/pireps/{id}/track");

    public async Task<List<PirepEventEntry>> GetPirepEventsAsync(int id) =>
        await GetAsync<List<PirepEventEntry>>($"/pireps/{id}/events");

    // ─── Event Banners ──────────────────────────────────────

    /// <summary>Active event banners to display on the home screen. Empty array if none.</summary>
    public async Task<List<BannerItem>> GetEventBannersAsync() =>
        await GetAsync<List<BannerItem>>("/events/banners");

    /// <summary>
    /// List all events (paginated).
    /// </summary>
    public async Task<PaginatedResponse<EventInfo>> GetEventsAsync(int page = 1, int perPage = 50) =>
        await GetAsync<PaginatedResponse<EventInfo>>($"/events?page={page}&per_page={perPage}");

    public async Task<EventInfo> GetEventAsync(int eventId) =>
        await GetAsync<EventInfo>($"/events/{eventId}");

    public async Task RegisterForEventAsync(int eventId) =>
        await PostAsync<object>($"/events/{eventId}/register", new { });

    public async Task UnregisterFromEventAsync(int eventId) =>
        await DeleteAsync($"/events/{eventId}/register");

    public async Task<EventRegistrationInfo?> GetMyEventRegistrationAsync(int eventId)
    {
        // Returns null on error (e.g. 404 — no registration exists)
        try
        {
            return await GetAsync<EventRegistrationInfo>($"/events/{eventId}/my-registration");
        }
        catch
        {
            // Any error is treated as "not registered", not only a 404.
            return null;
        }
    }

    public async Task<BookLegResponse> BookEventLegAsync(int eventId, int legNumber) =>
        await PostAsync<BookLegResponse>($"/events/{eventId}/legs/{legNumber}/book", new { });

    // ─── Client Version ────────────────────────────────────

    public async Task<ClientVersionInfo?> CheckClientVersionAsync()
    {
        try
        {
            // This uses the client directly, with no token check and no auth handling, so it also
            // works before login.
            using var cts = new CancellationTokenSource(RequestTimeout);
            using var resp = await _http.GetAsync(Url("/client/version"), cts.Token);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<ClientVersionInfo>(json, _jsonOpts);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Version check failed");
            return null;
        }
    }

    // ─── Offline Queue & Internals ────────────────────────

    private Task PostWithRetryAsync(string endpoint, object body) =>
        PostWithRetryAsync<object>(endpoint, body, null);

    /// <summary>
    /// Wie PostAsync, aber mit Backoff-Retry bei kurzfristigen Fehlern (5xx, Timeout,
    /// Netzwerk). Client-Fehler (4xx) werden NICHT wiederholt.
    /// </summary>
    private async Task<T> PostWithRetryAsync<T>(string endpoint, object body, TimeSpan? timeout = null) where T : new()
    {
        int delay = 1000;
        // There are three guarded attempts with waits of 1 s and then 2 s, followed by a final
        // unguarded call whose exception reaches the caller. For example, a 503 on every try gives
        // four posts in total and about 3 s of delay.
        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                return await PostAsync<T>(endpoint, body, timeout: timeout);
            }
            catch (HttpRequestException ex) when (attempt < MaxRetries && IsClientError(ex))
            {
                throw; // 4xx: retry hilft nie (Token weg, Validierung …) → sofort durchreichen
            }
            catch (Exception ex) when (attempt < MaxRetries)
            {
                Serilog.Log.Warning("API {Endpoint} attempt {Attempt} failed: {Msg}", endpoint, attempt, ex.Message);
                await Task.Delay(delay);
                delay *= 2;
            }
        }
        return await PostAsync<T>(endpoint, body, timeout: timeout);
    }

    /// <summary>4xx = Server-seitig endgueltig abgelehnt → Retry ist sinnlos/falsch.</summary>
    private static bool IsClientError(HttpRequestException ex)
    {
        // A missing status code means the request never got an HTTP answer, for example a network
        // failure or a timeout. Those count as transient and may be retried.
        if (ex.StatusCode is not { } c) return false;
        var n = (int)c;
        return n >= 400 && n < 500;
    }

    public void EnqueuePost(string endpoint, object body)
    {
        // Limit queue to 50 items to prevent memory issues during prolonged outages
        lock (_offlineQueue)
            while (_offlineQueue.Count >= 50)
                _offlineQueue.TryDequeue(out _);

        // Capture body as JSON string to enforce immutability — prevents race conditions
        // if the original object is mutated later
        var jsonSnapshot = System.Text.Json.JsonSerializer.Serialize(body, _jsonOpts);
        var pilotId = PilotId;
        _offlineQueue.Enqueue(async () =>
        {
            // Another pilot's post is dropped, never sent under the token of the one logged in now.
            if (PilotId != pilotId) return;
            // Queued posts carry no signature headers, unlike posts that go through PostAsync.
            var content = new StringContent(jsonSnapshot, Encoding.UTF8, "application/json");
            await EnsureTokenAsync();
            using var cts = new CancellationTokenSource(RequestTimeout);
            using var resp = await _http.PostAsync(Url(endpoint), content, cts.Token);
            resp.EnsureSuccessStatusCode();
        });
    }

    /// <summary>
    /// This is async void because the timer callback must return void. Exceptions outside the inner
    /// catch are not observed by any caller.
    /// </summary>
    private async void FlushQueueCallback(object? state)
    {
        // Nothing is flushed while logged out, because queued posts need a bearer token.
        if (_offlineQueue.IsEmpty || !IsAuthenticated) return;
        // CompareExchange lets only one timer tick flush at a time. A tick that overlaps a slow
        // flush returns without touching the queue.
        if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0) return; // already flushing
        try
        {
            var flushed = 0;
            // Peek, run, then dequeue keeps a failed entry at the head for the next tick and keeps
            // the original order. An entry the server refuses for good (4xx) is dropped; any other
            // failure stops the loop. Only the entry that ran is dequeued, even if EnqueuePost
            // dropped it at capacity meanwhile.
            while (_offlineQueue.TryPeek(out var retry))
            {
                try
                {
                    await retry();
                    DequeueIfHead(retry);
                    flushed++;
                }
                catch (HttpRequestException ex) when (IsClientError(ex))
                {
                    DequeueIfHead(retry);
                }
                catch
                {
                    break; // stop on first failure — server probably still down
                }
            }
            if (flushed > 0)
                Serilog.Log.Information("Flushed {Count} queued API requests", flushed);
        }
        finally
        {
            Interlocked.Exchange(ref _flushing, 0);
        }
    }

    private void DequeueIfHead(Func<Task> entry)
    {
        lock (_offlineQueue)
            if (_offlineQueue.TryPeek(out var head) && head == entry)
                _offlineQueue.TryDequeue(out _);
    }

    private async Task EnsureTokenAsync()
    {
        // Refresh starts five minutes before the recorded expiry, so a token that is still valid
        // but close to expiring is renewed first. With no access token (before login or after
        // Logout) no refresh is tried at all.
        if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow > _tokenExpiresAt.AddMinutes(-5))
        {
            await _refreshLock.WaitAsync();
            try
            {
                // Double-check after acquiring lock
                if (DateTime.UtcNow > _tokenExpiresAt.AddMinutes(-5))
                    await RefreshTokenAsync();
            }
            finally
            {
                _refreshLock.Release();
            }
        }
    }

    private string Url(string endpoint) => _baseUrl + ApiPrefix + endpoint;

    /// <summary>
    /// Standard-Timeout fuer alle Requests ohne eigenes Limit.
    /// </summary>
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Gepinnte Wurzelzertifikate (SHA-256-Thumbprint). Haelt TLS-
    /// Interception/MITM ab.</summary>
    private static readonly string[] TrustedRootThumbprints =
    [
        "96BCEC06264976F37460779ACF28C5A7CFE8A3C0AAE11A8FFCEE05C0BDDF08C6",
        "0687260331A72403D909F105E69BCF0D32E1BD2493FFC6D9206D11BCD6770739",
    ];

    /// <summary>
    /// Ergebnis von LiveUpdateAsync: Updated = vom Server angenommen; Error bei Fehlschlag.
    /// </summary>
    public record LiveUpdateOutcome(bool Updated, Exception? Error);

    private async Task<T> GetAsync<T>(string endpoint) where T : new()
    {
        await EnsureTokenAsync();
        using var cts = new CancellationTokenSource(RequestTimeout);
        using var resp = await _http.GetAsync(Url(endpoint), cts.Token);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            // The server's "message" or "error" text becomes the exception message, and the status
            // code is kept so IsClientError can classify it.
            throw new HttpRequestException(ExtractServerMessage(body) ?? $"HTTP {(int)resp.StatusCode}",
                null, resp.StatusCode);
        }
        var json = await resp.Content.ReadAsStringAsync();
        // A literal null response becomes a default T. List endpoints then return empty lists
        // rather than null.
        return JsonSerializer.Deserialize<T>(json, _jsonOpts) ?? new T();
    }

    private async Task<T> PostAsync<T>(string endpoint, object body, bool auth = true, TimeSpan? timeout = null) where T : new()
    {
        if (auth) await EnsureTokenAsync();

        var json = JsonSerializer.Serialize(body, _jsonOpts);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        // Request signing — HMAC-SHA256(access_token, timestamp+body)
        if (auth && !string.IsNullOrEmpty(_accessToken))
            SignRequest(content, json);

        // Debug: log request payload size for large uploads (PIREP); body wird hier nie geloggt
        Serilog.Log.Debug("POST {Endpoint}: {Size} bytes", endpoint, json.Length);

        HttpResponseMessage resp;
        if (timeout is { } t)
        {
            // This token sets the per-call timeout in place of RequestTimeout.
            using var cts = new CancellationTokenSource(t);
            resp = await _http.PostAsync(Url(endpoint), content, cts.Token);
        }
        else
        {
            using var cts = new CancellationTokenSource(RequestTimeout);
            resp = await _http.PostAsync(Url(endpoint), content, cts.Token);
        }
        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                var errorBody = await resp.Content.ReadAsStringAsync();
                Serilog.Log.Warning("POST {Endpoint} failed ({Code}): {Body}", endpoint, (int)resp.StatusCode, errorBody);
                throw new HttpRequestException(ExtractServerMessage(errorBody) ?? $"HTTP {(int)resp.StatusCode}", null, resp.StatusCode);
            }
            var respBody = await resp.Content.ReadAsStringAsync();
            // The response body is logged only for PIREP endpoints and is cut to 2000 characters.
            // Request bodies are never logged.
            if (endpoint.Contains("/pireps"))
            {
                // Log enough so we can diagnose idempotency / cap failures in prod logs.
                Serilog.Log.Information("POST {Endpoint} response ({Len} bytes): {Body}",
                    endpoint, respBody.Length, respBody.Length > 2000 ? respBody[..2000] + "…" : respBody);
            }
            // A JSON "null" body yields a new T instead of null, so callers never receive null
            // from here.
            return JsonSerializer.Deserialize<T>(respBody, _jsonOpts) ?? new T();
        }
    }

    /// <summary>
    /// Pulls the human-readable message out of a server error body
    /// (Portal JSON: {code, message, data.status}) so client
    /// logs show e.g. "garmin-sim wird vom Server nicht akzeptiert" instead of bare 403.
    /// </summary>
    private static string? ExtractServerMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString();
            if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString();
        }
        catch { /* body war kein JSON */ }
        return null;
    }

    private void SignRequest(HttpContent content, string bodyJson)
    {
        // Timestamp in Unix-Sekunden.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // The signed message is the decimal Unix-seconds timestamp directly followed by the exact
        // JSON that is sent. For example, "1700000000" followed by {"a":1} gives
        // "1700000000{\"a\":1}". Any re-serialization would change the signature.
        var message = timestamp + bodyJson;
        // The access token is the HMAC key, so the signature changes whenever the token is
        // refreshed.
        var key = Encoding.UTF8.GetBytes(_accessToken);
        var data = Encoding.UTF8.GetBytes(message);

        var hash = HMACSHA256.HashData(key, data);
        // Lowercase-hex ohne Trenner.
        var sig = Convert.ToHexString(hash).ToLowerInvariant();

        // These headers go on the content rather than the request, so they travel with this body
        // only.
        content.Headers.TryAddWithoutValidation("X-FenreRix-Timestamp", timestamp);
        content.Headers.TryAddWithoutValidation("X-FenreRix-Signature", sig);
    }

    private async Task DeleteAsync(string endpoint)
    {
        await EnsureTokenAsync();
        using var cts = new CancellationTokenSource(RequestTimeout);
        using var resp = await _http.DeleteAsync(Url(endpoint), cts.Token);
        // Unlike GET and POST, the server's error message is not extracted here. The exception
        // carries only the status.
        resp.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // The timer is disposed first so that no flush starts against a disposed client.
        _queueTimer?.Dispose();
        _http?.Dispose();
        _refreshLock?.Dispose();
    }
}
