/*
 * Main window code-behind that takes its API, simulator, flight and checklist services from the
 * application container and binds them to the UI. FlightManager events (phase, log entries,
 * landing, violations, state, simulator link, deferred PIREPs) are relayed onto the window's
 * dispatcher before any control is touched. A WebView2 map is loaded from an embedded HTML page,
 * and `_mapReady` records when that page has finished loading. Login details can be remembered in
 * a per-user file under local application data, where the password is protected with Windows DPAPI
 * for the current user.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Serilog;
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.Services.Api;
using aldeZa.Services.Flight;
using aldeZa.Services.Simulator;
using EventInfo = aldeZa.Models.EventInfo;

namespace aldeZa.Views;

public partial class MainWindow : Window
{
    private readonly ApiService _api;
    private readonly SimulatorConnectionManager _sim;
    private readonly FlightManager _flight;
    private readonly ChecklistService _checklist;
    /// <summary>
    /// Ticks every second and calls OnTick once the constructor attaches it.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// One-shot timer: its Tick handler stops it and hides the violation banner, so an alert stays
    /// visible about five seconds after each start.
    /// </summary>
    private readonly DispatcherTimer _violationTimer;
    /// <summary>
    /// One-shot timer that stops itself on Tick and forces a flight-state save only while tracking,
    /// so a scratchpad edit made outside tracking is not persisted.
    /// </summary>
    private readonly DispatcherTimer _atcScratchpadSaveTimer;
    private List<BookingInfo> _bookings = [];
    private BookingInfo? _selectedBooking;
    private SimBriefOfp? _currentOfp;
    /// <summary>
    /// Defaults the pf weight display to kilograms.
    /// </summary>
    private bool _pfUseKg = true;
    private DateTime _trackingStart;
    private bool _mapReady;
    private int _lastTrackCount;
    private double _cachedTrackDistanceNm;
    private int _lastDistTrackCount;
    private bool _hasLastRenderedTrackPoint;
    private double _lastRenderedTrackLat;
    private double _lastRenderedTrackLon;
    private bool _mapTrackUpdateInProgress;
    private ChecklistState? _clState;
    /// <summary>
    /// Starts as "Dashboard", so there is always a panel name to fall back to.
    /// </summary>
    private string _panelBeforeSettings = "Dashboard";
    private string? _lastDetectedAircraftTitle;
    private List<BannerItem> _bannerItems = new();
    private int _bannerIndex;
    private DispatcherTimer? _bannerCycleTimer;
    private DispatcherTimer? _updateCheckTimer;
    private int _liveMapRefreshCounter;
    private bool _liveMapRefreshInProgress;
    private bool _arrivalCoordLookupInProgress;
    private string? _arrivalCoordLookupIcao;
    private bool _departureCoordLookupInProgress;
    private string? _departureCoordLookupIcao;
    private double? _departureLat;
    private double? _departureLon;
    private string? _departureLookupIcao;
    private readonly HashSet<string> _airportCoordLookupFailed = new();
    private bool _sidebarExpanded;
    private string _activeNavTag = "Dashboard";
    private string? _pilotLastAirport;
    private bool _pilotInTransit;
    private string _transitFromIcao = "";
    private string _transitToIcao = "";
    private DispatcherTimer? _transitTimer;
    private int? _arrivalAirportElevationFt;

    /// <summary>True quando il picker flotta è stato attivato dall'utente.</summary>
    private bool _pfPickerActive;

    /// <summary>Traccia se il picker mostra velivoli virtuali (non acquistabili) o reali.</summary>
    private bool _pfPickerIsVirtual;

    private List<AircraftAtAirportInfo> _ffFleetAll = [];
    private List<AircraftAtAirportInfo> _pfFleetAll = [];

    private bool _suppressAtcScratchpadSync;

    private int _logbookPage = 1;
    private int _logbookTotal;
    /// <summary>
    /// Fixed page size, so page n covers entries (n-1)*20+1 to n*20; a total of 45 gives three
    /// pages.
    /// </summary>
    private const int LogbookPerPage = 20;
    private DispatcherTimer? _metarTimer;
    private int _routeSearchPage = 1;
    private int _routeSearchTotal;
    private const int RouteSearchPerPage = 20;
    private EventInfo? _selectedEvent;
    private EventInfo? _selectedTour;
    private FerryFlightInfo? _selectedFerry;
    private List<EventInfo> _events = [];
    private List<EventInfo> _tours = [];
    private List<FerryFlightInfo> _ferries = [];
    private int _transitRemainingSec;
    private System.Threading.CancellationTokenSource? _transferEstimateCts;

    public MainWindow()
    {
        InitializeComponent();
        // GetRequiredService throws if a service is not registered, so the window cannot be built
        // without all four services.
        _api = App.Services.GetRequiredService<ApiService>();
        _sim = App.Services.GetRequiredService<SimulatorConnectionManager>();
        _flight = App.Services.GetRequiredService<FlightManager>();
        _checklist = App.Services.GetRequiredService<ChecklistService>();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        // The version label is filled here, before any login, so it shows as soon as the window
        // opens.
        LblVersion.Text = "v" + UpdateService.CurrentVersion;

        _violationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _violationTimer.Tick += (_, _) =>
        {
            _violationTimer.Stop();
            ViolationBanner.Visibility = Visibility.Collapsed;
        };

        _atcScratchpadSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _atcScratchpadSaveTimer.Tick += (_, _) =>
        {
            _atcScratchpadSaveTimer.Stop();
            if (_flight.State == FlightState.Tracking)
                _flight.ForceStateSave();
        };

        Closing += MainWindow_Closing;
        HookAtcScratchpadPersistence();

        // Subscribe to flight events
        _flight.PhaseChanged += phase => Dispatcher.Invoke(() => FltPhase.Text = phase.ToString());
        _flight.EventOccurred += evt => Dispatcher.Invoke(() => AddEventToLog(evt));
        // F0 drops the decimals: a rate of 152.6 is shown as "153 fpm", followed by the rating
        // text from LandingRateCalculator.
        _flight.LandingDetected += rate => Dispatcher.Invoke(() =>
            LblStatus.Text = $"LANDING: {rate:F0} fpm — {LandingRateCalculator.RateLanding(rate)}");

        // Real-time violation alerts
        _flight.ViolationOccurred += (type, details) => Dispatcher.Invoke(() => ShowViolationAlert(type, details));

        _flight.StateChanged += state => Dispatcher.Invoke(() =>
        {
            // Only the Completed state opens the summary; other state changes leave the UI as it
            // is.
            if (state == FlightState.Completed) ShowSummary();
        });

        _flight.SimTrackingConnectionChanged += connected => Dispatcher.Invoke(() =>
        {
            if (connected)
            {
                SimDisconnectBanner.Visibility = Visibility.Collapsed;
                LblStatus.Text = "Simulatore riconnesso — tracking ripreso";
            }
            else
            {
                SimDisconnectBanner.Visibility = Visibility.Visible;
                LblStatus.Text = "Simulatore disconnesso — in attesa di riconnessione…";
            }
        });

        _flight.DeferredPirepSubmitted += info => Dispatcher.Invoke(() =>
        {
            LblStatus.Text = "PIREP differito inviato: " + info;
            // Refreshes the pending-PIREP banner once a deferred report has been sent.
            UpdatePendingPirepBanner();
        });

        // The async void call is not awaited, so the constructor returns before the map exists,
        // and `_mapReady` stays false until the page load completes.
        InitializeMap();
        LoadSavedCredentials();
    }

    private async void InitializeMap()
    {
        try
        {
            var cacheFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenreRix", "webview2");
            // A null browser folder uses the installed WebView2 runtime; the cache folder keeps
            // the browser profile under local application data.
            var env = await CoreWebView2Environment.CreateAsync(null, cacheFolder);
            await MapWebView.EnsureCoreWebView2Async(env);
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("aldeZa.Resources.flightmap.html");
            // If the embedded page is missing, nothing is navigated, NavigationCompleted never
            // fires and the map stays not ready.
            if (stream != null)
            {
                using var reader = new System.IO.StreamReader(stream);
                var html = await reader.ReadToEndAsync();
                MapWebView.NavigateToString(html);
            }
            MapWebView.NavigationCompleted += (_, _) =>
            {
                // Set on any completed navigation, whether or not it succeeded.
                _mapReady = true;
            };
        }
        catch (Exception ex)
        {
            // Any failure while creating the environment or loading the page is only logged, and
            // the window carries on without a map.
            Log.Warning(ex, "WebView2 map initialization failed");
        }
    }

    private void LoadSavedCredentials()
    {
        var path = System.IO.Path.Combine(
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenreRix"),
            "credentials.dat");
        // No file means no remembered login, and the fields keep their defaults.
        if (!System.IO.File.Exists(path)) return;
        try
        {
            var lines = System.IO.File.ReadAllLines(path);
            // The file must hold at least three lines: server, username and the encoded password;
            // a shorter file is ignored.
            if (lines.Length >= 3)
            {
                TxtServer.Text = lines[0];
                TxtUsername.Text = lines[1];
                try
                {
                    var encrypted = Convert.FromBase64String(lines[2]);
                    var decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                        encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    TxtPassword.Password = System.Text.Encoding.UTF8.GetString(decrypted);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // Older file holding the password as plain base64.
                    TxtPassword.Password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lines[2]));
                }
                // Reached only after a password was recovered, so the box reflects a complete
                // restore. If the plain base64 fallback also fails, the outer catch stops here
                // with server and username already filled and the box left unticked.
                ChkRememberLogin.IsChecked = true;
            }
        }
        catch { }
    }

    private void SaveCredentials()
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenreRix");
        // Creating an existing directory does nothing, so this is repeated safely on every save.
        System.IO.Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(dir, "credentials.dat");
        if (ChkRememberLogin.IsChecked == true)
        {
            var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(TxtPassword.Password), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Server and username are trimmed but the password is stored exactly as typed. The
            // line order must match what LoadSavedCredentials reads.
            System.IO.File.WriteAllLines(path, [TxtServer.Text.Trim(), TxtUsername.Text.Trim(),
                Convert.ToBase64String(encrypted)]);
        }
        else if (System.IO.File.Exists(path))
        {
            // Unticking "remember" deletes any stored login, so it is not restored at the next
            // start.
            System.IO.File.Delete(path);
        }
    }

    private void LoginField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in a login field goes through the same path as clicking the login button, passing
        // the key event as its arguments.
        if (e.Key == System.Windows.Input.Key.Enter) BtnLogin_Click(sender, e);
    }
}
