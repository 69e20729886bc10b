using System.Text.Json;

namespace CalneTo.Core.Community.Threads;

/// <summary>How a community's threads are ordered — matching the slugs the route speaks.</summary>
public enum ThreadSort { Active, New, TopWeek }

/// <summary>Which threads a feed gathers.</summary>
public enum ThreadFeed { ForYou, All, Joined }
