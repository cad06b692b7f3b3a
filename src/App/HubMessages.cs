namespace App;

// The messages the crew sends to the hub's clients, serialized as JSON objects with these names.
public sealed record KeyValueMessage<TType, TValue>(TType type, TValue value);
/// <summary>
/// The lower-case parameter names become lower-case property names, which sets the field names in
/// the JSON. The generic parameters let each message pick its own value types.
/// </summary>
public sealed record BoolMessage<TType, TValue>(TType type, TValue value);
public sealed record ProcedureMessage<TType, TPage>(TType type, TPage page);
public sealed record IntMessage<TType, TValue>(TType type, TValue value);
public sealed record TimeoutMessage<TType, TSeconds>(TType type, TSeconds seconds);
public sealed record QuadMessage<TType, TItem, TJson, TText>(TType type, TItem item, TJson json, TText asText);
public sealed record TripleMessage<TType, TKind, TPayload>(TType type, TKind kind, TPayload payload);
public sealed record NineFieldRecord<TType, TLat, TLon, TAlt, THeading, TSpeed, TFuelLeft, TFuelRight, TPayload>(
    TType type, TLat lat, TLon lon, TAlt alt, THeading heading, TSpeed speed, TFuelLeft fuelLeft, TFuelRight fuelRight, TPayload payload);
/// <summary>
/// The only record here with capitalized member names.
/// </summary>
public sealed record IndexedValue<TIndex, TValue>(TIndex Index, TValue Value);
public sealed record StatusPayload<TApp, TVersion, TPort, TEnabled, TStopped, TSimulator, TTabletPort, TStatus>(
    TApp app, TVersion version, TPort port, TEnabled enabled, TStopped stopped, TSimulator simulator, TTabletPort tabletPort, TStatus status);
