namespace CalneTo.Core.Garden;

/// <summary>How today's ways of doing this plant are shown on one pot — the seed's own state still wins,
/// but a Today way outranks the growing / bloom treatment, and a Falling way the last of it.</summary>
public enum PotMark { Now, Best, New }

/// <summary>How far the garden has got with reading its state.</summary>
public enum GardenState { Loading, Checking, Fresh, Offline, ServerError }
