/*
 * Trail point kinds, a Stop enum with the same eight members in the same order, and trail icons.
 */
namespace CalneTo.Core.Journey;

public enum TrailKind { Past, Golden, Today, Future, Badge, Chest, Gate, GateDone }

public enum Stop { Past, Golden, Today, Future, Badge, Chest, Gate, GateDone }

/// <summary>Filled from 1.0.6; the code stands in until then.</summary>
public enum TrailIcon
{
    Pledge, Book, Moon, Star, Check, Sparkle, Medal, Lock, ArrowUp, ArrowDown, Flag,
}
