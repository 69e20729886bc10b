/*
 * Labels for the extension link's state, host requests, and incoming message kinds.
 */
namespace CalneTo.Core.Extension;

public enum DoorKind { Open, Settling, Shut }

public enum HostRequestKind { Adopt, Add, Open, Log }

public enum IncomingKind { Hello, Beat, Blocked, Bye, Adopt, Add, Open, Usage }
