namespace CalneTo.Core.Community.People;

/// <summary>What a member is reporting in a photo — the same causes the server keeps.</summary>
public enum PhotoReportReason { Sexual, NotPerson, Hateful, Other }
