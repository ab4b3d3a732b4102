/*
 * Plain data shapes for bookings, routes, aircraft choice, ferry and transit moves, leases and
 * reservations, filled from and sent to a server through System.Text.Json. A few read-only
 * computed properties turn raw fields into labels, status text and colours for WPF lists and combo
 * boxes, and several classes override ToString with those labels so controls that show ToString
 * display the same text. Most wrapper classes hold an Items list that starts empty, so a payload
 * without that key leaves an empty list rather than null. BookingInfo picks its label from
 * whichever optional group is filled, checking ferry fields first.
 */
namespace aldeZa.Models;

/// <summary>
/// Total is a separate value from Items and nothing here keeps the two in step, so it is not the
/// same as Items.Count.
/// </summary>
public class PaginatedResponse<T>
{
    public List<T> Items { get; set; } = [];
    public int Total { get; set; }
}

public class AircraftTypeInfo
{
    public int Id { get; set; }
    public string IcaoCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";

    /// <summary>
    /// Shows type code and name together, e.g. "A320 — Airbus A320".
    /// </summary>
    public override string ToString() => $"{IcaoCode} — {Name}";
}

public class RouteInfo
{
    public int Id { get; set; }
    public string FlightNumber { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string DepartureName { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public string ArrivalName { get; set; } = "";
    public string? FlightRules { get; set; }
    public decimal DistanceNm { get; set; }
    public int BlockTimeMinutes { get; set; }
    public int? CruiseAltitudeFt { get; set; }
    public string? RouteText { get; set; }
    public string? DepartureTime { get; set; }
    public string? ArrivalTime { get; set; }
    public string DaysOfWeek { get; set; } = "";
    public bool IsActive { get; set; }
    public string? Notes { get; set; }
    public List<AircraftTypeInfo> AircraftTypes { get; set; } = [];

    // Booking eligibility
    public bool BookingEligible { get; set; } = true;
    /// <summary>
    /// Sits beside BookingEligible, which defaults to true so a payload without that key leaves the
    /// route bookable; this reason has no default and stays null when absent.
    /// </summary>
    public string? BookingBlockReason { get; set; }
    public int AvailableCount { get; set; }
}

/// <summary>
/// One booking in a single flat shape that covers route, free-flight, event-leg and ferry bookings;
/// the nullable ids and the ferry fields show which kind it is.
/// </summary>
public class BookingInfo
{
    public int Id { get; set; }
    public int PilotId { get; set; }
    public int? RouteId { get; set; }
    public int? AircraftId { get; set; }
    public int? EventId { get; set; }
    public int? EventLegId { get; set; }
    public bool IsFreeFlight { get; set; }
    public string? FlightNumber { get; set; }
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public string? FlightRules { get; set; }
    public string? DepartureName { get; set; }
    public string? ArrivalName { get; set; }
    public decimal? DistanceNm { get; set; }
    public string? AircraftReg { get; set; }
    public string? AircraftName { get; set; }
    public string? AircraftTypeIcao { get; set; }
    public string? AircraftTypeName { get; set; }
    public bool AircraftIsVirtual { get; set; }
    public string? EventName { get; set; }
    public string? EventType { get; set; }
    public int? LegNumber { get; set; }
    public string? EventLegNotes { get; set; }
    public string Status { get; set; } = "";
    public string? BookedAt { get; set; }
    public string? UpdatedAt { get; set; }
    public string? ExpiresAt { get; set; }
    public List<AircraftTypeInfo> AllowedAircraftTypes { get; set; } = [];

    // Ferry fields
    public int? FerryFlightId { get; set; }
    public string? FerryType { get; set; }
    /// <summary>
    /// An integer flag rather than a bool: DisplayLabel treats only the value 1 as a maintenance
    /// ferry, and null counts as 0 through GetValueOrDefault.
    /// </summary>
    public int? IsMaintenanceFerry { get; set; }
    public string? FerryMaintenanceType { get; set; }
    public int? FerryPayPct { get; set; }
    /// <summary>
    /// A ferry id of 0 or below counts the same as null, so IsFerry is false for both.
    /// </summary>
    public bool IsFerry => FerryFlightId.HasValue && FerryFlightId.Value > 0;

    /// <summary>Display label for the booking list.
    /// Regular: the flight number. Free flight: "Free Flight". Event: "VFR Night L1".</summary>
    public string DisplayLabel
    {
        get
        {
            // Ferry fields win over everything else: with FerryFlightId 7, LIRF to LIMC and
            // IsMaintenanceFerry 1 the label is "Ferry LIRF→LIMC 🔧" even when a flight number is
            // also set.
            if (IsFerry)
                return "Ferry " + DepartureIcao + "→" + ArrivalIcao + (IsMaintenanceFerry.GetValueOrDefault() == 1 ? " 🔧" : "");
            // An empty flight number falls through like null; an event without a leg number gives
            // just the event name, and "Free Flight" appears only when EventName is null as well.
            if (!string.IsNullOrEmpty(FlightNumber)) return FlightNumber;
            if (EventName != null && LegNumber.HasValue) return $"{EventName} L{LegNumber}";
            return EventName ?? "Free Flight";
        }
    }

    /// <summary>
    /// Status is lower-cased before matching, so "Booked" and "BOOKED" map alike; any other value
    /// is shown upper-cased as it stands, and a null or empty status gives an empty badge.
    /// </summary>
    public string StatusBadge => (Status ?? "").ToLowerInvariant() switch
    {
        "active" => "IN VOLO",
        "booked" => "PRENOTATO",
        "completed" => "COMPLETATO",
        "cancelled" => "ANNULLATO",
        _ => (Status ?? "").ToUpperInvariant()
    };

    /// <summary>
    /// Uses the same lower-cased match as StatusBadge, so label and colour always pick the same
    /// case; statuses outside the four known ones get the default colour.
    /// </summary>
    public string StatusBadgeColor => (Status ?? "").ToLowerInvariant() switch
    {
        "active" => "#A6E3A1",    // green
        "booked" => "#89B4FA",    // blue
        "completed" => "#94E2D5", // teal
        "cancelled" => "#F38BA8", // red
        _ => "#9399B2"
    };

    /// <summary>
    /// Parsed fresh on every read from StatusBadgeColor with WPF's BrushConverter; every string
    /// that can reach it is one of the five #RRGGBB literals above, which the null-forgiving
    /// operator relies on. JsonIgnore keeps it out of serialization in both directions.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.Brush StatusBadgeBrush =>
        (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
            .ConvertFromString(StatusBadgeColor)!;
}

/// <summary>
/// Carries both a route id and free-flight ICAO codes as optional fields; which of them are filled
/// is left to the caller.
/// </summary>
public class CreateBookingRequest
{
    public int? RouteId { get; set; }
    public int? AircraftId { get; set; }
    public bool IsFreeFlight { get; set; }
    public string? DepartureIcao { get; set; }
    public string? ArrivalIcao { get; set; }
}

// Ferry flight models

public class FerryFlightInfo
{
    public int Id { get; set; }
    public int AircraftId { get; set; }
    public string Registration { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string AircraftTypeName { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public decimal DistanceNm { get; set; }
    public int EstimatedMinutes { get; set; }
    /// <summary>
    /// Defaults to "auto" when the payload has no type.
    /// </summary>
    public string Type { get; set; } = "auto";
    public int IsMaintenanceFerry { get; set; }
    public string? MaintenanceType { get; set; }
    public string? Deadline { get; set; }
    public string? CreatedAt { get; set; }
    /// <summary>Pay promotion percentage from server (100 = normal, 150 = +50%).</summary>
    public int PayMultiplierPct { get; set; } = 100;

    /// <summary>
    /// Only the value 1 counts, so 0, 2 or any other number gives the plain label.
    /// </summary>
    public bool IsMaintenance => IsMaintenanceFerry == 1;
    /// <summary>
    /// For a maintenance ferry of I-ABCD, a C172, with MaintenanceType "A" this gives "🔧 I-ABCD
    /// (C172) — Check A"; a null MaintenanceType leaves nothing after "Check".
    /// </summary>
    public string DisplayLabel => IsMaintenance
        ? $"🔧 {Registration} ({AircraftIcao}) — Check {MaintenanceType}"
        : $"✈ {Registration} ({AircraftIcao})";
    public string RouteLabel => $"{DepartureIcao} → {ArrivalIcao}";
    /// <summary>
    /// Empty for 100 or less, so only a boost above normal pay is shown: 150 gives "150% paga".
    /// </summary>
    public string PayLabel => PayMultiplierPct > 100 ? $"{PayMultiplierPct}% paga" : "";
}

public class FerryListResponse
{
    public bool FfEnabled { get; set; }
    public List<FerryFlightInfo> Items { get; set; } = [];
}

/// <summary>
/// Returns the new booking's id and, optionally, the full booking object as well.
/// </summary>
public class FerryBookResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int BookingId { get; set; }
    public BookingInfo? Booking { get; set; }
}

public class TransitInfo
{
    public string FromIcao { get; set; } = "";
    public string ToIcao { get; set; } = "";
    public string? Eta { get; set; }
    public int RemainingSec { get; set; }
    public bool IsReturn { get; set; }
}

public class TransitResponse
{
    public bool InTransit { get; set; }
    public TransitInfo? Transit { get; set; }
}

/// <summary>
/// Carries two separate success flags, Success and Ok, each bound from its own key.
/// </summary>
public class TransferResponse
{
    public bool Success { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public float DistanceNm { get; set; }
    public int EtaMinutes { get; set; }
    public string? Eta { get; set; }
    public float Cost { get; set; }
}

// Airport + aircraft selection models

public class AirportWithAircraftInfo
{
    public string Icao { get; set; } = "";
    public string? AirportName { get; set; }
    public string? AircraftList { get; set; }
    public string? TypeCodes { get; set; }
    public int AircraftCount { get; set; }
    /// <summary>Display label for combo/autocomplete: "{Icao} {Name} — {N} aerei ({TypeCodes})" or "{Icao} — {N} aerei ({TypeCodes})".</summary>
    public string DisplayLabel => !string.IsNullOrEmpty(AirportName)
        ? $"{Icao} {AirportName} — {AircraftCount} aerei ({TypeCodes})"
        : $"{Icao} — {AircraftCount} aerei ({TypeCodes})";
    /// <summary>
    /// Returns DisplayLabel so autocomplete and combo text match the label; a null TypeCodes prints
    /// empty parentheses, e.g. "LIRF — 3 aerei ()".
    /// </summary>
    public override string ToString() => DisplayLabel;
}

public class AirportAircraftListResponse
{
    public List<AirportWithAircraftInfo> Items { get; set; } = [];
}

public class AircraftAtAirportInfo
{
    public int Id { get; set; }
    public string Registration { get; set; } = "";
    public string TypeIcao { get; set; } = "";
    public string TypeName { get; set; } = "";
    /// <summary>
    /// Defaults to 100 when absent; labels round it with F0, so 87.6 shows as "88%".
    /// </summary>
    public float ConditionPct { get; set; } = 100f;
    /// <summary>
    /// Bound to the fixed key is_my_reservation whatever naming policy the serializer uses.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("is_my_reservation")]
    public bool IsMyReservation { get; set; }

    /// <summary>"[BADGE] REG — TypeIcao (TypeName) [Condition%] [· note]" — shown in aircraft selector.</summary>
    public string DisplayLabel
    {
        get
        {
            // Lease is checked before reservation, so an aircraft flagged both ways shows only the
            // lease badge; IsMyLease is never set by deserialization and stays false until a
            // caller sets it.
            if (IsMyLease)
                return $"💰 {Registration} — {TypeIcao} ({TypeName}) [{ConditionPct:F0}%] · LEASE A TE";
            if (IsMyReservation)
                return $"⭐ {Registration} — {TypeIcao} ({TypeName}) [{ConditionPct:F0}%] · RISERVATO A TE";
            return $"{Registration} — {TypeIcao} ({TypeName}) [{ConditionPct:F0}%]";
        }
    }
    public override string ToString() => DisplayLabel;

    /// <summary>True if this aircraft is leased to the pilot (not serialized). Maps to "💰 LEASE A TE" badge.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsMyLease { get; set; }
}

public class AircraftAtAirportListResponse
{
    public List<AircraftAtAirportInfo> Items { get; set; } = [];
}

/// <summary>The pilot's aircraft reservations.</summary>
public class MyReservationsResponse
{
    public List<MyReservationItem> Reservations { get; set; } = [];
}

public class MyReservationItem
{
    public int Id { get; set; }
    public int AircraftId { get; set; }
    public string AircraftReg { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string Status { get; set; } = "";        // "active" | "extended"
    public string RateType { get; set; } = "";      // "daily" | "weekly" | "monthly"
    public string ExpiresAt { get; set; } = "";
}

public class MyLeasesResponse
{
    public List<MyLeaseItem> Leases { get; set; } = [];
}

public class MyLeaseItem
{
    public int Id { get; set; }
    public int AircraftId { get; set; }
    public string AircraftReg { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string Status { get; set; } = "";        // "active" | "extended"
    public string RateType { get; set; } = "";      // "daily" | "weekly" | "monthly"
    public string Formula { get; set; } = "";       // "fee" | "rental"
    public double VaCommissionPct { get; set; }
    public string ExpiresAt { get; set; } = "";
}

/// <summary>Candidate aircraft for a booking.</summary>
public class CandidateAircraftResponse
{
    /// <summary>
    /// Reuses AircraftAtAirportInfo for its items, so candidates carry the same badges and labels
    /// as the aircraft selector.
    /// </summary>
    public bool IsVirtual { get; set; }
    public string Departure { get; set; } = "";
    public List<AircraftAtAirportInfo> Items { get; set; } = [];
}

// Ferry request models

public class FerryRequestResponse
{
    public bool Success { get; set; }
    public int FerryId { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Nullable here, so a response without a cost leaves null rather than 0.
    /// </summary>
    public float? Cost { get; set; }
    public string? Eta { get; set; }
}

public class FerryEstimateResponse
{
    public string FromIcao { get; set; } = "";
    public string ToIcao { get; set; } = "";
    public float DistanceNm { get; set; }
    public int EstMinutes { get; set; }
    public string Mode { get; set; } = "";
    public float Cost { get; set; }
    public float Balance { get; set; }
    /// <summary>
    /// Affordability arrives ready-made from the server; nothing here compares Cost with Balance.
    /// </summary>
    public bool CanAfford { get; set; }
    public string? Error { get; set; }
}


public class CancelTransitResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public string FromIcao { get; set; } = "";
    public string ToIcao { get; set; } = "";
    public int ReturnMinutes { get; set; }
}

public class CancelFerryResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public float Refund { get; set; }
    public int ReturnMinutes { get; set; }
    public int ProgressPct { get; set; }
}

public class MyFerryRequestItem
{
    public int Id { get; set; }
    public string Type { get; set; } = "";           // 'auto' | 'transit'
    public string TypeLabel { get; set; } = "";      // 'Ferry' | 'Transit'
    public string Status { get; set; } = "";         // available, assigned, moving
    public string Registration { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string FromIcao { get; set; } = "";
    public string ToIcao { get; set; } = "";
    public float DistanceNm { get; set; }
    public int EstimatedMinutes { get; set; }
    public float Cost { get; set; }
    public string? Eta { get; set; }
    public int RemainingSec { get; set; }
    public string? Deadline { get; set; }
    public bool IsReturn { get; set; }
    public bool Cancellable { get; set; }

    /// <summary>
    /// JsonIgnore on these computed members keeps them out of serialized output and stops the
    /// deserializer from looking for them.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayLabel => $"{TypeLabel} {Registration} ({AircraftIcao})";

    [System.Text.Json.Serialization.JsonIgnore]
    public string RouteLabel => $"{FromIcao} → {ToIcao}";

    [System.Text.Json.Serialization.JsonIgnore]
    public string StatusLabel => IsReturn ? "Rientro" : Status switch
    {
        "available" => "In attesa",
        "assigned" => "Assegnato",
        "moving" => "In corso",
        _ => Status
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public string EtaLabel
    {
        get
        {
            // Whole hours come from TotalHours and minutes from the Minutes part: 5400 s gives
            // "~1h 30min", 2700 s gives "~45min" and 90000 s gives "~25h 0min". At 0 or less it
            // falls back to Deadline, then to "—".
            if (RemainingSec > 0)
            {
                var ts = TimeSpan.FromSeconds(RemainingSec);
                return ts.TotalHours >= 1 ? $"~{(int)ts.TotalHours}h {ts.Minutes}min" : $"~{ts.Minutes}min";
            }
            return Deadline ?? "—";
        }
    }
}

public class MyFerryRequestsResponse
{
    public List<MyFerryRequestItem> Items { get; set; } = [];
}

public class TransferEstimateResponse
{
    public string FromIcao { get; set; } = "";
    public string ToIcao { get; set; } = "";
    public float DistanceNm { get; set; }
    public int TimeMin { get; set; }
    /// <summary>
    /// As with FerryEstimateResponse, CanAfford comes from the server and is not worked out from
    /// InstantCost and Balance here.
    /// </summary>
    public float InstantCost { get; set; }
    public float Balance { get; set; }
    public bool CanAfford { get; set; }
    public string? Error { get; set; }
}
