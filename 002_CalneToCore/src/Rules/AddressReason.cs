namespace CalneTo.Core.Rules;

/// <summary>The two reasons a shipped row can name for a known tool's address.</summary>
public enum AddressReason : byte { TorRelay = 1, EncryptedDns = 2 }
