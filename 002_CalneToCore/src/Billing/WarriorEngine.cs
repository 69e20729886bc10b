/*
 * Labels for the warrior screens: portal refusals, buy and manage results, the plans page's phase
 * and note, and where membership is managed.
 */
namespace CalneTo.Core.Billing;

public enum PortalRefusal { NothingToManage, Support, Unavailable, Offline, SignIn }

public enum BuyKind { CheckoutOpened, Ignored, SignInFirst, AlreadyWarrior, Paused, Offline, Failed }

public enum ManageKind { Opened, Elsewhere, Support, SignIn, Failed }

public enum PlansPageKind { Checking, CheckFailed, Plans, Waiting, Paused, Thanks, Status, SignIn }

public enum PlansNote { None, Failed, Offline, Already, Overdue }

public enum ManagedAt { AppStore, GooglePlay, Portal, Support, Nothing }
