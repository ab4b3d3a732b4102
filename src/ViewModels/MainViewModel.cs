/*
 * Backs the main window by exposing the signed-in pilot's profile, the simulator connection status
 * and a once-per-second telemetry snapshot as observable properties. The constructor hooks the
 * connection event, starts simulator auto-detection and the telemetry timer, and begins the
 * profile load without awaiting it. Connection events are marshalled onto the UI dispatcher, while
 * the timer already ticks there. Logout stops the timer and auto-detection, logs out of the API
 * and then raises LogoutRequested for the owner to act on.
 */
using aldeZa.Models;
using aldeZa.Services.Api;
using aldeZa.Services.Simulator;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Threading;

namespace aldeZa.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private readonly ApiService _api;
        private readonly SimulatorConnectionManager _sim;
        private readonly DispatcherTimer _telemetryTimer;

        // Pilot info
        [ObservableProperty] private string _pilotId = "";
        /// <summary>
        /// Placeholder until LoadPilotInfoAsync fills it in, or replaced with an error text if that
        /// load fails.
        /// </summary>
        [ObservableProperty] private string _pilotName = "Loading…";
        [ObservableProperty] private string _rankName = "—";
        [ObservableProperty] private string _hubIcao = "—";
        [ObservableProperty] private int _totalFlights;
        [ObservableProperty] private double _totalHours;

        // Sim status
        [ObservableProperty] private string _simStatus = "No Sim";
        /// <summary>
        /// Starts in the disconnected state, and OnSimConnectionChanged switches it between this
        /// color and the connected one.
        /// </summary>
        [ObservableProperty] private string _simStatusColor = "#F38BA8";
        [ObservableProperty] private string _connectedSim = "";

        // Live telemetry (for info panel)
        [ObservableProperty] private double _latitude;
        [ObservableProperty] private double _longitude;
        [ObservableProperty] private double _altitudeFt;
        [ObservableProperty] private double _altitudeAglFt;
        [ObservableProperty] private double _indicatedAirspeed;
        [ObservableProperty] private double _groundSpeed;
        [ObservableProperty] private double _verticalSpeed;
        [ObservableProperty] private double _heading;
        [ObservableProperty] private bool _onGround = true;
        [ObservableProperty] private bool _enginesRunning;
        [ObservableProperty] private int _gearPosition;
        [ObservableProperty] private double _simRate = 1.0;

        /// <summary>
        /// Raised at the end of Logout, after the timer, auto-detection and API session have been
        /// stopped.
        /// </summary>
        public event Action? LogoutRequested;

        public MainViewModel(ApiService api, SimulatorConnectionManager sim)
        {
            _api = api;
            _sim = sim;

            _sim.ConnectionChanged += OnSimConnectionChanged;
            // Auto-connect to simulator on login
            _sim.StartAutoDetect();

            // Poll sim at a lower rate for info panel (every 1 second)
            _telemetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _telemetryTimer.Tick += OnTelemetryTick;
            _telemetryTimer.Start();

            // Not awaited, so construction returns at once, and any failure is caught inside the
            // method.
            LoadPilotInfoAsync();
        }

        [RelayCommand]
        private void ReconnectSim()
        {
            // Drops the current link, and the interim status stays until a later ConnectionChanged
            // event overwrites it.
            _sim.Disconnect();
            SimStatus = "Reconnecting…";
            SimStatusColor = "#F9E2AF";
        }

        [RelayCommand]
        private void Logout()
        {
            // Stopping the timer first keeps OnTelemetryTick from polling the simulator during
            // teardown.
            _telemetryTimer.Stop();
            _sim.StopAutoDetect();
            _api.Logout();
            LogoutRequested?.Invoke();
        }

        private async Task LoadPilotInfoAsync()
        {
            try
            {
                // Any exception from the request or the profile mapping lands in the catch below,
                // and the fields not yet assigned keep their prior values.
                var profile = await _api.GetMeAsync();
                PilotId = profile.PilotId;
                PilotName = profile.DisplayName;
                RankName = profile.RankName;
                HubIcao = profile.HubIcao;
                TotalFlights = profile.TotalFlights;
                TotalHours = profile.TotalHours;
            }
            catch { PilotName = "Error loading pilot"; }
        }

        private void OnSimConnectionChanged(bool connected, SimulatorType simType)
        {
            // Runs the updates on the UI dispatcher because the event's thread isn't fixed here,
            // and nothing is updated when there is no current Application.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (connected)
                {
                    SimStatus = simType.ToString();
                    SimStatusColor = "#A6E3A1";
                    ConnectedSim = simType.ToString();
                }
                else
                {
                    SimStatus = "No Sim";
                    SimStatusColor = "#F38BA8";
                    ConnectedSim = "";
                }
            });
        }

        private void OnTelemetryTick(object? sender, EventArgs e)
        {
            var data = _sim.Poll();
            // A tick with no sample leaves every telemetry property at its last value.
            if (data == null) return;

            Latitude = data.Latitude;
            Longitude = data.Longitude;
            AltitudeFt = data.AltitudeFt;
            AltitudeAglFt = data.AltitudeAglFt;
            IndicatedAirspeed = data.IndicatedAirspeedKts;
            GroundSpeed = data.GroundSpeedKts;
            VerticalSpeed = data.VerticalSpeedFpm;
            Heading = data.HeadingMagnetic;
            OnGround = data.OnGround;
            EnginesRunning = data.AnyEngineRunning;
            GearPosition = data.GearPosition;
            SimRate = data.SimRate;
        }
    }
}
