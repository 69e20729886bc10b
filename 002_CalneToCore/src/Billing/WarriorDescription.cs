/*
 * Billing labels: plan periods, phone stores, checkout refusal kinds and a member's standing.
 */
using System.Text.Json;

namespace CalneTo.Core.Billing;

public enum Period { Yearly, Monthly, Lifetime }

public enum PhoneStore { GooglePlay, AppStore }

public enum CheckoutRefusalKind { SignIn, Already, Paused, BadPlan, Unavailable, Offline }

public enum StandingKind { Checking, Unreadable, Free, Warrior }
